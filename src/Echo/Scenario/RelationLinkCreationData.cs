using System;

namespace Echo.Scenario
{
    /// <summary>
    /// The node of a relation link ("spider") in the scenario editor.
    /// </summary>
    [Serializable]
    public struct RelationLinkCreationData
    {
        public string spiderIdentifier;
        public RelationLinkCreationContent spiderContent;
    }
}
