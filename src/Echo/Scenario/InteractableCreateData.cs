/*
 * Pairs an interactable identifier with its creation content. It is valid only when the identifier
 * is non-empty and the content passes its own check.
 */
using System;

namespace Echo.Scenario
{
    [Serializable]
    public struct InteractableCreateData
    {
        public string interactableIdentifier;
        public InteractableCreateContent interactableContent;

        public bool IsValid() => !string.IsNullOrEmpty(interactableIdentifier) && interactableContent.IsValid();
    }
}
