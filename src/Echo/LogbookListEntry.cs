/*
 * This is one logbook tile. SetEntryData copies an entry's date, scenario title and duration into
 * the text fields that are assigned. The selection state switches between a default panel and a
 * selected panel. MailSessionData raises EmailButtonClicked with this tile, and the tile list
 * forwards that to its own listeners.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Echo
{
    public class LogbookListEntry : MonoBehaviour
    {
        [Header("Toggle Components")]
        public Toggle toggle;

        [Header("Selection Components")]
        [SerializeField]
        private GameObject _defaultPanel;
        [SerializeField]
        private GameObject _selectedPanel;

        [Header("Entry Components")]
        [SerializeField]
        private TMP_Text _logbookEntryDate;
        [SerializeField]
        private TMP_Text _logbookEntryScenario;
        [SerializeField]
        private TMP_Text _logbookEntryDuration;

        [Header("Logbook Entry Data")]
        public LogbookEntry logbookEntryData;

        public event Action<LogbookListEntry> EmailButtonClicked;

        /// <summary>
        /// Shows the day first and the time in 24-hour form, unlike the sortable format the date is
        /// parsed from.
        /// </summary>
        private const string DISPLAY_DATE_FORMAT = "dd-MM-yyyy HH:mm";

        public void SetEntryData(LogbookEntry entryData)
        {
            logbookEntryData = entryData;

            // Each text field is optional; unassigned ones are skipped, while the entry data is
            // still stored.
            if (_logbookEntryDate != null)
            {
                _logbookEntryDate.text = logbookEntryData.date.ToString(DISPLAY_DATE_FORMAT);
            }

            if (_logbookEntryScenario != null)
            {
                _logbookEntryScenario.text = logbookEntryData.scenario;
            }

            if (_logbookEntryDuration != null)
            {
                _logbookEntryDuration.text = logbookEntryData.duration;
            }
        }

        public void SelectEntry(bool isSelected)
        {
            SetSelectedState(isSelected);
        }

        public void SetSelectedState(bool value)
        {
            // Exactly one of the two panels is active for a given value.
            _defaultPanel.SetActive(!value);
            _selectedPanel.SetActive(value);
        }

        public void MailSessionData()
        {
            // With no subscribers, nothing happens.
            EmailButtonClicked?.Invoke(this);
        }
    }
}
