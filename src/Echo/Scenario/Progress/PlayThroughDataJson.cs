namespace Echo.Scenario.Progress
{
    /// <summary>
    /// Completion data structure that is sent to the back-end, but partially serialized in JSON already.
    /// </summary>
    public struct PlayThroughDataJson
    {
        /// <summary>
        /// Use this form when the content JSON already exists, so it isn't serialized again into a
        /// struct.
        /// </summary>
        public string playThroughDate;
        public string playerIdentifier;
        public string playThroughIdentifier;
        /// <summary>
        /// The actual playthrough data that is available is formatted in JSON already. No Deserialization can take place.
        /// </summary>
        public string playThroughContent;
    }
}
