using System;

namespace Echo.Scenario
{
    /// <summary>
    /// The node of an interactable in the scenario editor.
    /// </summary>
    [Serializable]
    public struct InteractableCreationData
    {
        public string interactableIdentifier;
        public InteractableCreationContent interactableContent;

        public InteractableCreationData DeepCopy()
        {
            return new InteractableCreationData
            {
                interactableIdentifier = interactableIdentifier,
                interactableContent = interactableContent.DeepCopy()
            };
        }
    }
}
