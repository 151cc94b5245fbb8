using TMPro;
using UnityEngine;
using UnityEngine.Localization;

namespace Echo.Create.UI
{
	public class EmptyLogbookListEntry : MonoBehaviour
	{
		[Header("Entry Components")]
		[SerializeField]
		private TMP_Text _tileText;


		[SerializeField]
		private LocalizedString _nologbookentries;

        /// <summary>
        /// This function sets the style based on the count of logbook entries and index.
        /// If the count is 0 and the index is 0, it will set a specific style for an empty logbook entry. Otherwise, it will clear the text.
        /// </summary>
        /// <param name="logbookEntryCount">The number of logbook entries, used to determine the style based on if an empty list entry is being created or not (Passed from LogbookUIManager)</param>
        /// <param name="index">The index of the logbook entry, also used to determine the style based on if an empty list entry is being created or not. (Passed from LogbookUIManager)</param>
        public void SetStyleFromListIndex(int logbookEntryCount, int index)
		{
            if (logbookEntryCount == 0 && index == 0 && !_nologbookentries.IsEmpty)
			{
                LocalizationUtility.SetLocalizedString(_tileText, _nologbookentries);
            }
			else
			{
				_tileText.text = string.Empty;
			}
		}
	}
}
