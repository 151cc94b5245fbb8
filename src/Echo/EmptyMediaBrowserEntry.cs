using TMPro;
using UnityEngine;
using UnityEngine.Localization;

namespace Echo
{
    /// <summary>
    /// An empty row of the media list of the wizard's knowledge page; the first one tells when there is no media yet.
    /// </summary>
    public class EmptyMediaBrowserEntry : MonoBehaviour
    {
        [SerializeField] private TMP_Text _entryText;
        [SerializeField] private LocalizedString _noMediaText;

        /// <param name="mediaCount">The number of media entries in the list.</param>
        /// <param name="index">The index of this entry among the empty entries.</param>
        public void SetStyleFromListIndex(int mediaCount, int index)
        {
            LocalizationUtility.SetLocalizedString(_entryText, mediaCount == 0 && index == 0 ? _noMediaText : null);
        }
    }
}
