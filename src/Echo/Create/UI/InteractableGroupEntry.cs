using Echo.Scenario;

namespace Echo.Create.UI
{
    /// <summary>
    /// A group of interactables (or the scenario tools) as the library browser lists it.
    /// </summary>
    public class InteractableGroupEntry
    {
        public string name;
        public bool isFolder;
        public InteractableGroup data;
    }
}
