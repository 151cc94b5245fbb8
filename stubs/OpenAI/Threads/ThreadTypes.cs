// Stand-in for com.openai.unity's thread types: requests, thread, message and run responses; responses give their JSON as the server sends it.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Utilities.WebRequestRest.Interfaces;

namespace OpenAI.Threads
{
    public sealed class Message
    {
        public Message(string content, Role role = Role.User)
        {
            Content = content;
            Role = role;
        }

        internal string Content { get; }

        internal Role Role { get; }

        public static implicit operator Message(string content) => new Message(content);
    }

    public sealed class CreateThreadRequest
    {
        public CreateThreadRequest(IEnumerable<Message> messages = null, ToolResources toolResources = null)
        {
            Messages = messages?.ToList();
            ToolResources = toolResources;
        }

        internal IReadOnlyList<Message> Messages { get; }

        internal ToolResources ToolResources { get; }
    }

    public sealed class CreateRunRequest
    {
        public CreateRunRequest(string assistantId, double? temperature = null, IEnumerable<Tool> tools = null, string toolChoice = null)
        {
            AssistantId = assistantId;
            Temperature = temperature;
            Tools = tools?.ToList();
            ToolChoice = toolChoice;
        }

        internal string AssistantId { get; }

        internal double? Temperature { get; }

        internal IReadOnlyList<Tool> Tools { get; }

        internal string ToolChoice { get; }
    }

    public sealed class ThreadResponse
    {
        internal ThreadResponse(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    public enum RunStatus
    {
        Queued,
        InProgress,
        RequiresAction,
        Cancelling,
        Cancelled,
        Failed,
        Completed,
        Incomplete,
        Expired
    }

    public sealed class RunResponse : IServerSentEvent
    {
        private readonly long _createdAt = OpenAIAccount.Now;
        private long? _completedAt;

        internal RunResponse(string id, string threadId, string assistantId)
        {
            Id = id;
            ThreadId = threadId;
            AssistantId = assistantId;
        }

        public string Id { get; }

        internal string ThreadId { get; }

        internal string AssistantId { get; }

        public RunStatus Status { get; private set; } = RunStatus.Queued;

        /// <summary>The tool call the run waits for the output of ({"id", "name", "arguments"}), while it requires action.</summary>
        internal JObject RequiredToolCall { get; private set; }

        internal void RequireAction(JObject toolCall)
        {
            Status = RunStatus.RequiresAction;
            RequiredToolCall = toolCall;
        }

        internal void Complete()
        {
            Status = RunStatus.Completed;
            RequiredToolCall = null;
            _completedAt = OpenAIAccount.Now;
        }

        public string ToJsonString()
        {
            var json = new JObject
            {
                ["id"] = Id,
                ["object"] = "thread.run",
                ["created_at"] = _createdAt,
                ["thread_id"] = ThreadId,
                ["assistant_id"] = AssistantId,
                ["status"] = Status == RunStatus.Completed ? "completed" : "queued"
            };
            if (_completedAt.HasValue)
            {
                json["completed_at"] = _completedAt.Value;
            }

            return json.ToString(Formatting.None);
        }
    }

    public sealed class MessageResponse : IServerSentEvent
    {
        private readonly StringBuilder _text = new StringBuilder();
        private readonly long _createdAt = OpenAIAccount.Now;
        private string _delta;
        private long? _completedAt;

        internal MessageResponse(string threadId, Role role, string text, string assistantId, string runId)
        {
            Id = OpenAIAccount.NewId("msg");
            ThreadId = threadId;
            Role = role;
            AssistantId = assistantId;
            RunId = runId;
            _text.Append(text);
        }

        internal string Id { get; }

        internal string ThreadId { get; }

        internal Role Role { get; }

        internal string AssistantId { get; }

        internal string RunId { get; }

        /// <summary>The message's text content.</summary>
        public string PrintContent() => _text.ToString();

        internal void Append(string delta)
        {
            _text.Append(delta);
            _delta = delta;
        }

        internal void Complete()
        {
            _delta = null;
            _completedAt = OpenAIAccount.Now;
        }

        /// <summary>The message as a stream event carries it: the content so far, the latest delta, completed_at once complete.</summary>
        public string ToJsonString()
        {
            var json = new JObject
            {
                ["id"] = Id,
                ["object"] = "thread.message",
                ["created_at"] = _createdAt,
                ["thread_id"] = ThreadId,
                ["role"] = Role == Role.User ? "user" : "assistant",
                ["content"] = _text.Length == 0 ? new JArray() : new JArray(TextContent(_text.ToString())),
                ["assistant_id"] = AssistantId,
                ["run_id"] = RunId
            };
            if (_delta != null)
            {
                JObject delta = TextContent(_delta);
                delta["index"] = 0;
                json["delta"] = new JObject { ["content"] = new JArray(delta) };
            }

            if (_completedAt.HasValue)
            {
                json["completed_at"] = _completedAt.Value;
            }

            return json.ToString(Formatting.None);
        }

        private static JObject TextContent(string value)
            => new JObject { ["type"] = "text", ["text"] = new JObject { ["value"] = value, ["annotations"] = new JArray() } };
    }
}
