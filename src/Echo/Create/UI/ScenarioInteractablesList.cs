using System.Collections.Generic;
using Echo.Scenario;
using UnityEngine;

namespace Echo.Create.UI
{
    /// <summary>
    /// Base of the lists that show the interactables of a scenario as tiles. Keeps the tile entries it has made.
    /// </summary>
    public abstract class ScenarioInteractablesList : MonoBehaviour
    {
        protected readonly List<InteractableTileEntry> _entries = new List<InteractableTileEntry>();

        /// <summary>
        /// The entry of an interactable. One not in the entries yet is made from the loaded interactable and its
        /// image, and kept; null when no such interactable is loaded.
        /// </summary>
        protected static InteractableTileEntry FindEntryByIdentifier(List<InteractableTileEntry> entries, string interactableIdentifier)
        {
            InteractableTileEntry entry = entries.Find(e => e.data.interactableIdentifier == interactableIdentifier);
            if (entry != null)
            {
                return entry;
            }

            InteractableData data = EchoCreate.interactables.GetInteractableByIdentifier(interactableIdentifier);
            if (!data.IsValid())
            {
                return null;
            }

            entry = new InteractableTileEntry
            {
                data = data,
                scenarioData = data,
                thumbnail = EchoCreate.images.GetTexture(data.interactableContent.imageFileName)
            };
            entries.Add(entry);
            return entry;
        }
    }
}
