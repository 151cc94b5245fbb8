// Stand-in for com.openai.unity's chat completions: a streamed completion answers the request's last user message
// (see OpenAIAccount.cs), one chunk per word, then a last chunk with finish reason "stop".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenAI.Models;

namespace OpenAI.Chat
{
    public sealed class ChatEndpoint : OpenAIBaseEndpoint
    {
        internal ChatEndpoint(string apiKey) : base(apiKey)
        {
        }

        public async Task<ChatResponse> StreamCompletionAsync(ChatRequest chatRequest, Func<ChatResponse, Task> resultHandler, bool streamUsage = false, CancellationToken cancellationToken = default)
        {
            await ReachAsync(cancellationToken);
            string question = chatRequest.Messages.LastOrDefault(m => m.Role == Role.User)?.Content;
            foreach (string delta in OpenAIAccount.Deltas(OpenAIAccount.Reply(question)))
            {
                await resultHandler(new ChatResponse(new Message(Role.Assistant, delta), null));
                await Task.Yield();
                cancellationToken.ThrowIfCancellationRequested();
            }

            var last = new ChatResponse(new Message(Role.Assistant, null), "stop");
            await resultHandler(last);
            return last;
        }
    }

    public sealed class ChatRequest
    {
        public ChatRequest(IEnumerable<Message> messages, Model model = null)
        {
            Messages = messages.ToList();
            Model = model ?? Model.GPT4o;
        }

        internal IReadOnlyList<Message> Messages { get; }

        internal Model Model { get; }
    }

    public sealed class Message
    {
        public Message(Role role, string content)
        {
            Role = role;
            Content = content;
        }

        public Role Role { get; }

        public string Content { get; }
    }

    public sealed class ChatResponse
    {
        internal ChatResponse(Message delta, string finishReason)
        {
            FirstChoice = new Choice(delta, finishReason);
        }

        public Choice FirstChoice { get; }
    }

    public sealed class Choice
    {
        internal Choice(Message delta, string finishReason)
        {
            Delta = delta;
            FinishReason = finishReason;
        }

        public Message Delta { get; }

        public string FinishReason { get; }
    }
}
