using UnityEngine;
using UnityEngine.UI;

namespace Echo.Create.UI
{
    /// <summary>
    /// Switches the icon of a button between its variants, e.g. for simulation and conversational scenarios.
    /// </summary>
    public class ButtonIcon : MonoBehaviour
    {
        [SerializeField] private Image _icon;
        [SerializeField] private Sprite[] _sprites;

        public void SetIcon(int index)
        {
            _icon.sprite = _sprites[index];
        }
    }
}
