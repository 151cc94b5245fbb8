using System;

namespace Echo.Scenario
{
    /// <summary>
    /// How the editor sets up one parameter of an interactable: its progress type (ParameterProgressType) and whether
    /// its start and end values are typed in or chosen from wildcards.
    /// </summary>
    [Serializable]
    public struct ParameterCreationData
    {
        public string title;
        public int progressType;
        public ParameterWildcardConfiguration wildcardConfiguration;
    }
}
