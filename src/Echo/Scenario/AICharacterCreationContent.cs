using System;
using System.Collections.Generic;

namespace Echo.Scenario
{
    [Serializable]
    public struct AICharacterCreationContent
    {
        /// <summary>The node's anchored position as "x,y".</summary>
        public string nodePosition;
        public List<AICharacterBackstoryVersion> backstoryVersions;

        public AICharacterCreationContent DeepCopy()
        {
            return new AICharacterCreationContent
            {
                nodePosition = nodePosition,
                backstoryVersions = backstoryVersions.GetEmptyOrDuplicateList()
            };
        }
    }
}
