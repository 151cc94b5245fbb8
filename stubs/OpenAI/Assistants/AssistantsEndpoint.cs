// Stand-in for com.openai.unity's assistants API: assistants are created, retrieved, modified and deleted in the account's memory.
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace OpenAI.Assistants
{
    public sealed class AssistantsEndpoint : OpenAIBaseEndpoint
    {
        private const string Url = "https://api.openai.com/v1/assistants";

        internal AssistantsEndpoint(string apiKey) : base(apiKey)
        {
        }

        public async Task<AssistantResponse> CreateAssistantAsync(CreateAssistantRequest request = null, CancellationToken cancellationToken = default)
        {
            OpenAIAccount account = await ReachAsync(cancellationToken);
            var assistant = new AssistantResponse(OpenAIAccount.NewId("asst"), request ?? new CreateAssistantRequest());
            lock (account.gate)
            {
                account.assistants.Add(assistant.Id, assistant);
            }

            return assistant;
        }

        public async Task<AssistantResponse> RetrieveAssistantAsync(string assistantId, CancellationToken cancellationToken = default)
        {
            OpenAIAccount account = await ReachAsync(cancellationToken);
            lock (account.gate)
            {
                if (assistantId != null && account.assistants.TryGetValue(assistantId, out AssistantResponse assistant))
                {
                    return assistant;
                }
            }

            throw OpenAIAccount.NotFound("GET", $"{Url}/{assistantId}", $"assistant with id '{assistantId}'");
        }

        public async Task<AssistantResponse> ModifyAssistantAsync(string assistantId, CreateAssistantRequest request, CancellationToken cancellationToken = default)
        {
            OpenAIAccount account = await ReachAsync(cancellationToken);
            lock (account.gate)
            {
                if (assistantId != null && account.assistants.ContainsKey(assistantId))
                {
                    var assistant = new AssistantResponse(assistantId, request);
                    account.assistants[assistantId] = assistant;
                    return assistant;
                }
            }

            throw OpenAIAccount.NotFound("POST", $"{Url}/{assistantId}", $"assistant with id '{assistantId}'");
        }

        public async Task<bool> DeleteAssistantAsync(string assistantId, CancellationToken cancellationToken = default)
        {
            OpenAIAccount account = await ReachAsync(cancellationToken);
            lock (account.gate)
            {
                if (assistantId != null && account.assistants.Remove(assistantId))
                {
                    return true;
                }
            }

            throw OpenAIAccount.NotFound("DELETE", $"{Url}/{assistantId}", $"assistant with id '{assistantId}'");
        }
    }

    public sealed class CreateAssistantRequest
    {
        public CreateAssistantRequest(string model = null, string name = null, string description = null, string instructions = null, IEnumerable<Tool> tools = null, ToolResources toolResources = null, IReadOnlyDictionary<string, string> metadata = null)
        {
            Model = string.IsNullOrEmpty(model) ? "gpt-4o" : model;
            Name = name;
            Description = description;
            Instructions = instructions;
            Tools = tools?.ToList();
            ToolResources = toolResources;
            Metadata = metadata;
        }

        public string Name { get; }

        internal string Model { get; }

        internal string Description { get; }

        internal string Instructions { get; }

        internal IReadOnlyList<Tool> Tools { get; }

        internal ToolResources ToolResources { get; }

        internal IReadOnlyDictionary<string, string> Metadata { get; }
    }

    public sealed class AssistantResponse
    {
        [JsonConstructor]
        private AssistantResponse()
        {
        }

        internal AssistantResponse(string id, CreateAssistantRequest request)
        {
            Id = id;
            CreatedAt = OpenAIAccount.Now;
            Name = request.Name;
            Description = request.Description;
            Model = request.Model;
            Instructions = request.Instructions;
            Tools = request.Tools ?? new List<Tool>();
            ToolResources = request.ToolResources;
            Metadata = request.Metadata;
        }

        [JsonProperty("id")]
        public string Id { get; private set; }

        [JsonProperty("object")]
        private string Object { get; set; } = "assistant";

        [JsonProperty("created_at")]
        private long CreatedAt { get; set; }

        [JsonProperty("name")]
        public string Name { get; private set; }

        [JsonProperty("description")]
        private string Description { get; set; }

        [JsonProperty("model")]
        private string Model { get; set; }

        [JsonProperty("instructions")]
        public string Instructions { get; private set; }

        [JsonProperty("tools")]
        public IReadOnlyList<Tool> Tools { get; private set; }

        [JsonProperty("tool_resources")]
        public ToolResources ToolResources { get; private set; }

        [JsonProperty("metadata")]
        private IReadOnlyDictionary<string, string> Metadata { get; set; }

        [JsonProperty("response_format")]
        private string ResponseFormat { get; set; } = "auto";
    }
}
