/*
 * Serializable interactable identifier paired with its content string, used for creation.
 */
using System;
using Echo.AI;

namespace Echo.Scenario
{
    [Serializable]
    public struct InteractableCreateDataJson
    {
        public string interactableIdentifier;
        public string interactableContent;
    }
}
