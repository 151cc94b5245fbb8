/*
 * This is one logbook row's display data, built from a playthrough: the date parsed in a fixed
 * format, the scenario title, and the played time formatted as a duration.
 */
using Echo.Scenario.Progress;
using System;
using System.Globalization;

namespace Echo
{
    public class LogbookEntry
    {
        public DateTime date;
        public string scenario;
        public string duration;
        public PlayThroughData data;

        public LogbookEntry(string scenarioTitle, PlayThroughData data)
        {
            // The exact format with invariant culture rejects anything else, such as fractional
            // seconds or an offset; in that case the current local time is used.
            date = (DateTime.TryParseExact(data.playThroughDate,
                                           "yyyy-MM-ddTHH:mm:ss",
                                           CultureInfo.InvariantCulture,
                                           DateTimeStyles.None,
                                           out DateTime result)) ? result : DateTime.Now;

            scenario = scenarioTitle;

            // Example: timePlayed "3725" parses with EchoApp.culture and gives "01:02:05"; "hh"
            // shows only the hours part, so 90000 seconds gives "01:00:00". Unparsable text gives
            // "Invalid Duration".
            duration = double.TryParse(data.playThroughContent.timings.timePlayed,
                                       NumberStyles.Any,
                                       EchoApp.culture,
                                       out double playTime) ? TimeSpan.FromSeconds(playTime).ToString(@"hh\:mm\:ss") : "Invalid Duration";

            this.data = data;
        }
    }
}
