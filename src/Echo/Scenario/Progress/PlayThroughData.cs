using System;

namespace Echo.Scenario.Progress
{
    /// <summary>
    /// Completion data structure that is sent to the back-end as a complete structure
    /// </summary>
    [Serializable]
    public struct PlayThroughData
    {
        /// <summary>
        /// Same fields as PlayThroughDataJson, except that the content is a nested struct.
        /// </summary>
        public string playThroughDate;
        public string playerIdentifier;
        public string playThroughIdentifier;
        public PlayThroughContent playThroughContent;
    }
}
