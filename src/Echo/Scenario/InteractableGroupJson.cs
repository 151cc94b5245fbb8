/*
 * Serializable interactable group with a numeric id, a model identifier and a content string.
 */
using System;

namespace Echo.Scenario
{
    [Serializable]
    public struct InteractableGroupJson
    {
        public int id;
        public string modelIdentifier;
        public string groupContent;
    }
}
