using Echo.Scenario;
using UnityEngine;

namespace Echo
{
    /// <summary>
    /// A scenario as the scenario lists show it: its data with the title and thumbnail of its model.
    /// </summary>
    public class ScenarioEntry
    {
        public ScenarioData data;
        public string modelName;
        public Texture2D thumbnail;

        /// <summary>
        /// Last update, as "dd-MM-yyyy HH:mm" in local time.
        /// </summary>
        public string date;

        /// <summary>
        /// The entry that stands for "no template" in the template list.
        /// </summary>
        public static ScenarioEntry EmptyTemplateEntry => new ScenarioEntry
        {
            modelName = string.Empty,
            date = string.Empty
        };
    }
}
