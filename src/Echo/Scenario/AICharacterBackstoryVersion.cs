using System;

namespace Echo.Scenario
{
    /// <summary>
    /// A saved backstory of an AI character: its number in the list of versions and when it was saved.
    /// </summary>
    [Serializable]
    public struct AICharacterBackstoryVersion
    {
        /// <summary>When the version was saved, as "yyyy-MM-ddTHH:mm:ss".</summary>
        public string timestamp;
        public int number;
        public string content;
    }
}
