/*
 * Holds the group id and highlight rectangle for a new interactable. It is valid only when
 * highlightRect is non-empty, whatever the group id.
 */
using System;

namespace Echo.Scenario
{
    [Serializable]
    public struct InteractableCreateContent
    {
        public int groupId;
        public string highlightRect;

        public bool IsValid() => !string.IsNullOrEmpty(highlightRect);
    }
}
