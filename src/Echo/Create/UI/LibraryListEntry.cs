using UnityEngine;
using UnityEngine.UI;

namespace Echo.Create.UI
{
    /// <summary>
    /// A row of the library browser, sized so a full page of rows fills the browser.
    /// </summary>
    public class LibraryListEntry : MonoBehaviour
    {
        [SerializeField] private LayoutElement _layoutElement;

        public void SetTileSize(float height)
        {
            _layoutElement.preferredHeight = height;
        }
    }
}
