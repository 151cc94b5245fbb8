namespace Echo.Scenario.Progress
{
    /// <summary>
    /// Completion data structure that is sent to the back-end as a complete structure.
    /// </summary>
    public struct PlayThroughTimingData
    {
        /// <summary>
        /// Time played is stored as text, not as a number.
        /// </summary>
        public string timePlayed;
    }
}
