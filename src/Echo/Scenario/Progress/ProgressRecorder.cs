/*
 * Measures wall-clock seconds between RecordStart and RecordStop for one scenario and formats them
 * as fixed-point text using EchoApp.culture.
 */
using System;

namespace Echo.Scenario.Progress
{
    public class ProgressRecorder
    {
        public readonly string scenarioIdentifier;

        private DateTime _timeStarted;
        private DateTime _timeStopped;
        private double _timePlayed;

        private const string TIME_PLAYED_FORMAT = "F";
        
        public ProgressRecorder(string scenarioIdentifier)
        {
            this.scenarioIdentifier = scenarioIdentifier;
        }

        public void RecordStart()
        {
            _timeStarted = DateTime.Now;
        }

        public void RecordStop()
        {
            _timeStopped = DateTime.Now;

            // Example: a stop 150.5 seconds after the start gives 150.5. Before RecordStop the
            // value stays 0, and a stop without a start measures from DateTime.MinValue.
            _timePlayed = (_timeStopped - _timeStarted).TotalSeconds;
        }

        public PlayThroughTimingData GetTimingData()
        {
            PlayThroughTimingData data;
            data.timePlayed = _timePlayed.ToString(TIME_PLAYED_FORMAT, EchoApp.culture);
            return data;
        }
    }
}
