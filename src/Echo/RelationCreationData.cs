using System;

namespace Echo
{
    /// <summary>
    /// A relation line in the scenario editor: which nodes it connects and at which of their connectors (ConnectorSide).
    /// </summary>
    [Serializable]
    public struct RelationCreationData
    {
        public string relationIdentifier;
        public string parentIdentifier;
        public string childIdentifier;
        public int parentConnector;
        public int childConnector;
    }
}
