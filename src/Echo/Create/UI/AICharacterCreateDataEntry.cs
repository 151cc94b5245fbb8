using System;
using Echo.Scenario;

namespace Echo.Create.UI
{
    /// <summary>
    /// An AI character that can be placed in the scenario editor.
    /// </summary>
    public class AICharacterCreateDataEntry : CreateDataEntry
    {
        /// <summary>
        /// A new character of the default entry's type, with an identifier of its own.
        /// </summary>
        public static AICharacterCreateDataEntry FromDefault(AICharacterCreateDataEntry defaultEntry)
        {
            AICharacterCreateData newData = defaultEntry.data;
            newData.characterIdentifier = Guid.NewGuid().ToString("N");
            return new AICharacterCreateDataEntry
            {
                data = newData,
                title = defaultEntry.title,
                thumbnail = defaultEntry.thumbnail
            };
        }

        public AICharacterCreateData data;
        public override string Identifier => data.characterIdentifier;
    }
}
