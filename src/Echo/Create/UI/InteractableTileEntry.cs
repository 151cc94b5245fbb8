using Echo.Scenario;
using UnityEngine;

namespace Echo.Create.UI
{
    /// <summary>
    /// An interactable as a tile shows it: the interactable, its data within the displayed scenario and its thumbnail.
    /// </summary>
    public class InteractableTileEntry
    {
        public InteractableData data;
        public InteractableData scenarioData;
        public Texture2D thumbnail;
    }
}
