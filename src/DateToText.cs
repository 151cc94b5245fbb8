/*
 * Shows the current local time, weekday and date in up to three text fields, each with its own
 * format pattern and the configured culture. On enable it fills the fields at once, then repeats
 * that every second, minute or hour depending on the update mode. On disable, all repeats on this
 * component are cancelled. A field left empty is skipped, but its string is still formatted.
 */
using UnityEngine;
using TMPro;
using System;
using System.Globalization;

public class DateToText : MonoBehaviour
{
    [SerializeField]
    private TMP_Text _time;

    [SerializeField]
    private TMP_Text _day;

    [SerializeField]
    private TMP_Text _date;

    [SerializeField]
    private string _timeFomat = "HH:mm";

    [SerializeField]
    private string _dayFomat = "ddd";

    [SerializeField]
    private string _dateFomat = "dd-MM-yy";

    [SerializeField]
    private string _culture = "nl-NL";

    [SerializeField]
    private UpdateModes updateMode = UpdateModes.Second;

    // Enum for update modes
    private enum UpdateModes
    {
        None,
        Second,
        Minute,
        Hour
    }

    private void OnEnable()
    {
        UpdateDateTime();

        switch (updateMode)
        {
            case UpdateModes.Second:
                // A zero first delay schedules another call straight away, on top of the direct
                // call above.
                InvokeRepeating(nameof(UpdateDateTime), 0f, 1f);
                break;
            case UpdateModes.Minute:
                InvokeRepeating(nameof(UpdateDateTime), 0f, 60f);
                break;
            case UpdateModes.Hour:
                InvokeRepeating(nameof(UpdateDateTime), 0f, 3600f);
                break;
            case UpdateModes.None:
                // No repeating invoke needed
                break;
        }
    }

    /// <summary>
    /// The culture is rebuilt on every call. An unknown culture name makes the CultureInfo
    /// constructor throw before any field is set.
    /// </summary>
    private void UpdateDateTime()
    {
        // Set the configured culture
        CultureInfo culture = new CultureInfo(_culture);

        // Get the current date and time
        DateTime now = DateTime.Now;

        // Format the time and date using the configured culture settings
        string timeString = now.ToString(_timeFomat, culture);

        if (_time != null)
        {
            _time.text = timeString;
        }

        string dayString = now.ToString(_dayFomat, culture);

        if (_day != null)
        {
            _day.text = dayString;
        }

        string dateString = now.ToString(_dateFomat, culture);

        if (_date != null)
        {
            _date.text = dateString;
        }
    }

    private void OnDisable()
    {
        CancelInvoke();
    }
}
