// Stand-in for com.openai.unity's threads API: threads, their messages and runs live in the account's memory.
// A run answers the thread's last user message (see OpenAIAccount.cs); with a stream handler it raises
// thread.run.created, thread.message.created, one thread.message.delta per word, thread.message.completed and thread.run.completed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Utilities.WebRequestRest.Interfaces;

namespace OpenAI.Threads
{
    public sealed class ThreadsEndpoint : OpenAIBaseEndpoint
    {
        private const string Url = "https://api.openai.com/v1/threads";

        internal ThreadsEndpoint(string apiKey) : base(apiKey)
        {
        }

        public async Task<ThreadResponse> CreateThreadAsync(CreateThreadRequest request = null, CancellationToken cancellationToken = default)
        {
            OpenAIAccount account = await ReachAsync(cancellationToken);
            var thread = new ThreadResponse(OpenAIAccount.NewId("thread"));
            lock (account.gate)
            {
                var messages = new List<MessageResponse>();
                foreach (Message message in request?.Messages ?? Enumerable.Empty<Message>())
                {
                    messages.Add(new MessageResponse(thread.Id, message.Role, message.Content, null, null));
                }

                account.threads.Add(thread.Id, messages);
            }

            return thread;
        }

        public async Task<ThreadResponse> RetrieveThreadAsync(string threadId, CancellationToken cancellationToken = default)
        {
            OpenAIAccount account = await ReachAsync(cancellationToken);
            lock (account.gate)
            {
                Messages(account, threadId, "GET");
                return new ThreadResponse(threadId);
            }
        }

        public async Task<bool> DeleteThreadAsync(string threadId, CancellationToken cancellationToken = default)
        {
            OpenAIAccount account = await ReachAsync(cancellationToken);
            lock (account.gate)
            {
                Messages(account, threadId, "DELETE");
                return account.threads.Remove(threadId);
            }
        }

        public async Task<MessageResponse> CreateMessageAsync(string threadId, Message message, CancellationToken cancellationToken = default)
        {
            OpenAIAccount account = await ReachAsync(cancellationToken);
            lock (account.gate)
            {
                var response = new MessageResponse(threadId, message.Role, message.Content, null, null);
                Messages(account, threadId, "POST").Add(response);
                return response;
            }
        }

        /// <summary>The thread's messages, newest first (those of one run when a run id is given).</summary>
        public async Task<ListResponse<MessageResponse>> ListMessagesAsync(string threadId, string runId = null, CancellationToken cancellationToken = default)
        {
            OpenAIAccount account = await ReachAsync(cancellationToken);
            lock (account.gate)
            {
                List<MessageResponse> messages = Messages(account, threadId, "GET");
                return new ListResponse<MessageResponse>(messages.Where(m => runId == null || m.RunId == runId).Reverse().ToList());
            }
        }

        public async Task<RunResponse> CreateRunAsync(string threadId, CreateRunRequest request = null, Func<IServerSentEvent, Task> streamEventHandler = null, CancellationToken cancellationToken = default)
        {
            OpenAIAccount account = await ReachAsync(cancellationToken);
            RunResponse run;
            string question;
            lock (account.gate)
            {
                List<MessageResponse> messages = Messages(account, threadId, "POST");
                if (request == null || !account.assistants.ContainsKey(request.AssistantId ?? string.Empty))
                {
                    throw OpenAIAccount.NotFound("POST", $"{Url}/{threadId}/runs", $"assistant with id '{request?.AssistantId}'");
                }

                run = new RunResponse(OpenAIAccount.NewId("run"), threadId, request.AssistantId);
                account.runs.Add(run.Id, run);
                question = messages.LastOrDefault(m => m.Role == Role.User)?.PrintContent();
            }

            var reply = new MessageResponse(threadId, Role.Assistant, string.Empty, request.AssistantId, run.Id);
            if (streamEventHandler != null)
            {
                await streamEventHandler(run);
                await Task.Yield();
                await streamEventHandler(reply);
                foreach (string delta in OpenAIAccount.Deltas(OpenAIAccount.Reply(question)))
                {
                    await Task.Yield();
                    cancellationToken.ThrowIfCancellationRequested();
                    reply.Append(delta);
                    await streamEventHandler(reply);
                }

                await Task.Yield();
            }
            else
            {
                reply.Append(OpenAIAccount.Reply(question));
            }

            lock (account.gate)
            {
                Messages(account, threadId, "POST").Add(reply);
                reply.Complete();
                run.Complete();
            }

            if (streamEventHandler != null)
            {
                await streamEventHandler(reply);
                await streamEventHandler(run);
            }

            return run;
        }

        internal static List<MessageResponse> Messages(OpenAIAccount account, string threadId, string method)
        {
            if (threadId != null && account.threads.TryGetValue(threadId, out List<MessageResponse> messages))
            {
                return messages;
            }

            throw OpenAIAccount.NotFound(method, $"{Url}/{threadId}", $"thread with id '{threadId}'");
        }
    }

    public static class ThreadExtensions
    {
        /// <summary>Waits until the run is no longer queued or in progress.</summary>
        public static async Task<RunResponse> WaitForStatusChangeAsync(this RunResponse run, int? pollingInterval = null, int? timeout = null, CancellationToken cancellationToken = default)
        {
            while (run.Status == RunStatus.Queued || run.Status == RunStatus.InProgress)
            {
                await Task.Yield();
                cancellationToken.ThrowIfCancellationRequested();
            }

            return run;
        }
    }
}
