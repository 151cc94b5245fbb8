using UnityEngine;

namespace Echo
{
    /// <summary>
    /// A conversational scenario as the scenario lists show it: the entry with the icon of its AI character.
    /// </summary>
    public class AICharacterScenarioEntry : ScenarioEntry
    {
        public Sprite avatarIcon;
    }
}
