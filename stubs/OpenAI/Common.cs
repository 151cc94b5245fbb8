// Stand-in for com.openai.unity's shared types: Role, the speech Voice, Tool and Function, ToolResources and ListResponse.
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OpenAI
{
    public enum Role
    {
        System = 1,
        Assistant = 2,
        User = 3
    }

    public sealed class Voice
    {
        private Voice(string id)
        {
            Id = id;
        }

        public string Id { get; }

        public static Voice Echo { get; } = new Voice("echo");

        public static Voice Fable { get; } = new Voice("fable");

        public static Voice Onyx { get; } = new Voice("onyx");

        public static Voice Nova { get; } = new Voice("nova");

        public static Voice Shimmer { get; } = new Voice("shimmer");

        public override string ToString() => Id;
    }

    public sealed class Function
    {
        [JsonConstructor]
        public Function(string name, string description, JToken parameters)
        {
            Name = name;
            Description = description;
            Parameters = parameters;
        }

        [JsonProperty("name")]
        public string Name { get; private set; }

        [JsonProperty("description")]
        public string Description { get; private set; }

        [JsonProperty("parameters")]
        public JToken Parameters { get; private set; }
    }

    public sealed class Tool
    {
        [JsonConstructor]
        private Tool()
        {
        }

        private Tool(string type)
        {
            Type = type;
        }

        public Tool(Function function)
        {
            Type = "function";
            Function = function;
        }

        public static Tool FileSearch => new Tool("file_search");

        [JsonProperty("type")]
        public string Type { get; private set; }

        [JsonProperty("function", NullValueHandling = NullValueHandling.Ignore)]
        public Function Function { get; private set; }
    }

    public sealed class ToolResources
    {
    }

    public sealed class ListResponse<T>
    {
        internal ListResponse(IReadOnlyList<T> items)
        {
            Items = items;
        }

        public IReadOnlyList<T> Items { get; }
    }
}
