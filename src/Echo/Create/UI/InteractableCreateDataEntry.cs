using Echo.Scenario;

namespace Echo.Create.UI
{
    /// <summary>
    /// An interactable that can be placed in the scenario editor.
    /// </summary>
    public class InteractableCreateDataEntry : CreateDataEntry
    {
        public InteractableCreateData data;
        public override string Identifier => data.interactableIdentifier;
    }
}
