using System;

namespace Echo.Scenario
{
    [Serializable]
    public struct RelationLinkCreationContent
    {
        public string title;
        /// <summary>The node's anchored position as "x,y".</summary>
        public string nodePosition;
    }
}
