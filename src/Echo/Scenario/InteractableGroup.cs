/*
 * A named group of interactables tied to a model, plus two built-in groups with fixed negative ids
 * for scenario tools and AI characters. Validity depends on the group content alone; id and
 * modelIdentifier are not checked. Both built-in groups pass because their names are set and they
 * use no group image.
 */
using System;

namespace Echo.Scenario
{
    [Serializable]
    public struct InteractableGroup
    {
        public const int SCENARIO_TOOLS_ID = -2;
        public const string SCENARIO_TOOLS_NAME = "Scenario Tools";

        public const int AI_CHARACTERS_ID = -3;
        public const string AI_CHARACTERS_NAME = "AI Characters";

        public int id;
        public string modelIdentifier;
        public InteractableGroupContent groupContent;

        public bool IsValid() => groupContent.IsValid();

        /// <summary>
        /// Returns a new value on each read, with an empty model identifier and no group image.
        /// </summary>
        public static InteractableGroup ScenarioToolsGroup => new InteractableGroup
        {
            id = SCENARIO_TOOLS_ID,
            modelIdentifier = string.Empty,
            groupContent = new InteractableGroupContent
            {
                usesGroupImage = false,
                name = SCENARIO_TOOLS_NAME,
                imageFileName = string.Empty
            }
        };

        public static InteractableGroup AICharactersGroup => new InteractableGroup
        {
            id = AI_CHARACTERS_ID,
            modelIdentifier = string.Empty,
            groupContent = new InteractableGroupContent
            {
                usesGroupImage = false,
                name = AI_CHARACTERS_NAME,
                imageFileName = string.Empty
            }
        };
    }
}
