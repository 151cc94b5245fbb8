using TMPro;
using UnityEngine;
using UnityEngine.Localization;

namespace Echo.Create.UI
{
    /// <summary>
    /// The empty tile after the interactables of a scenario; it tells when the scenario has none.
    /// </summary>
    public class EmptyInteractableTile : MonoBehaviour
    {
        [SerializeField] private TMP_Text _tileText;
        [SerializeField] private LocalizedString _noInteractablesText;

        public void SetStyleFromListIndex(int interactableCount)
        {
            if (interactableCount == 0 && !_noInteractablesText.IsEmpty)
            {
                LocalizationUtility.SetLocalizedString(_tileText, _noInteractablesText);
            }
            else
            {
                _tileText.text = string.Empty;
            }
        }
    }
}
