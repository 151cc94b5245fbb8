/*
 * Settings for creating or modifying an assistant: the interactable data to include and whether a
 * vector store built from named files is used. Start from Empty, then chain the With methods.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Utilities.Extensions;
using Newtonsoft.Json.Converters;
using Echo.Scenario;
using OpenAI;

namespace Echo
{
    public struct CreateOrModifyAssistantOptions
    {
        public static CreateOrModifyAssistantOptions Empty => new CreateOrModifyAssistantOptions()
        {
            interactableData = System.Array.Empty<InteractableData>(),
            usesVectorStore = false,
            files = null
        };

        public InteractableData[] interactableData;
        public bool usesVectorStore;
        public string[] files;

        /// <summary>
        /// Changes this struct value and returns a copy of it. When called straight on Empty, only
        /// the returned copy holds the change, so keep the result.
        /// </summary>
        public CreateOrModifyAssistantOptions WithInteractableData(InteractableData[] data)
        {
            interactableData = data;
            return this;
        }

        public CreateOrModifyAssistantOptions WithVectorStore(params string[] fileNames)
        {
            usesVectorStore = true;
            files = fileNames;
            return this;
        }
    }
}
