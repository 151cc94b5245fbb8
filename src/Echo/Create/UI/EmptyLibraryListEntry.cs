using UnityEngine;
using UnityEngine.UI;

namespace Echo.Create.UI
{
    /// <summary>
    /// An empty row that fills the library browser up to a full page.
    /// </summary>
    public class EmptyLibraryListEntry : MonoBehaviour
    {
        [SerializeField] private LayoutElement _layoutElement;

        public void SetTileSize(float height)
        {
            _layoutElement.preferredHeight = height;
        }
    }
}
