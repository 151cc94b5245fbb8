/*
 * Holds the title, description and URL of one illustration entry.
 */
using System;

namespace Echo.Scenario
{
    [Serializable]
    public struct AICharacterIllustration
    {
        public string title;
        public string description;
        public string url;

        /// <summary>
        /// The parameters come in the order title, url, description, which differs from the field
        /// order, so positional callers pass the URL second.
        /// </summary>
        public AICharacterIllustration(string title, string url, string description)
        {
            this.title = title;
            this.url = url;
            this.description = description;
        }
    }
}
