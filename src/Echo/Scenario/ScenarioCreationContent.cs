using System;
using System.Collections.Generic;
using System.Linq;

namespace Echo.Scenario
{
    [Serializable]
    public struct ScenarioCreationContent
    {
        public List<InteractableCreationData> interactables;
        public List<AICharacterCreationData> aiCharacters;
        public List<RelationLinkCreationData> spiders;
        public List<RelationCreationData> relations;

        public ScenarioCreationContent DeepCopy()
        {
            return new ScenarioCreationContent
            {
                interactables = interactables?.Select(interactable => interactable.DeepCopy()).ToList() ?? new List<InteractableCreationData>(),
                aiCharacters = aiCharacters?.Select(character => character.DeepCopy()).ToList() ?? new List<AICharacterCreationData>(),
                spiders = spiders.GetEmptyOrDuplicateList(),
                relations = relations.GetEmptyOrDuplicateList()
            };
        }
    }
}
