/*
 * Serializable interactable description plus its combinable AI action flags.
 */
using System;
using Echo.AI;

namespace Echo.Scenario
{
    [Serializable]
    public struct InteractableMetaData
    {
        public string description;
        public AICharacterActionType aiInteraction;
    }
}
