// Stand-in for the OpenAI service behind com.openai.unity: one in-memory account per API key holding assistants, threads, messages, runs and files.
// A language model can't be had, so the reply of a run or chat completion is derived from its input:
// it is "You said: " followed by the latest input (the last user message, or a submitted tool output), with a full
// stop added when it has no end-of-sentence mark, streamed a word at a time. The stand-in's model never calls tools.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Utilities.WebRequestRest;

namespace OpenAI
{
    internal sealed class OpenAIAccount
    {
        private static readonly Dictionary<string, OpenAIAccount> _accounts = new Dictionary<string, OpenAIAccount>();

        internal readonly object gate = new object();
        internal readonly Dictionary<string, Assistants.AssistantResponse> assistants = new Dictionary<string, Assistants.AssistantResponse>();
        internal readonly Dictionary<string, List<Threads.MessageResponse>> threads = new Dictionary<string, List<Threads.MessageResponse>>();
        internal readonly Dictionary<string, Threads.RunResponse> runs = new Dictionary<string, Threads.RunResponse>();
        internal readonly List<Files.FileResponse> files = new List<Files.FileResponse>();

        private OpenAIAccount(string apiKey)
        {
            ApiKey = apiKey;
        }

        internal string ApiKey { get; }

        /// <summary>The account of an API key; a call without a key is refused as the service would (401).</summary>
        internal static OpenAIAccount For(string apiKey)
        {
            if (string.IsNullOrEmpty(apiKey))
            {
                throw Error("POST", "https://api.openai.com/v1", 401, "You didn't provide an API key.");
            }

            lock (_accounts)
            {
                if (!_accounts.TryGetValue(apiKey, out OpenAIAccount account))
                {
                    account = new OpenAIAccount(apiKey);
                    _accounts.Add(apiKey, account);
                }

                return account;
            }
        }

        internal static string NewId(string prefix) => prefix + "_" + Guid.NewGuid().ToString("N").Substring(0, 24);

        internal static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>The reply to a user message (see the top of this file).</summary>
        internal static string Reply(string userMessage)
        {
            string text = (userMessage ?? string.Empty).Trim();
            return "You said: " + text + (text.Length > 0 && ".!?".IndexOf(text[text.Length - 1]) >= 0 ? string.Empty : ".");
        }

        /// <summary>The reply cut into the deltas a stream delivers: each word with the space before it.</summary>
        internal static IEnumerable<string> Deltas(string reply)
        {
            foreach (Match match in Regex.Matches(reply, @"\s*\S+"))
            {
                yield return match.Value;
            }
        }

        /// <summary>
        /// Runs the thread of an assistant on an input, as the backend's streaming API does: a user message is added to
        /// the thread, then the reply; the run is completed at once. Returns the run id and the reply.
        /// </summary>
        internal (string runId, string reply) Run(string threadId, string assistantId, string input, bool isUserMessage)
        {
            lock (gate)
            {
                List<Threads.MessageResponse> messages = Threads.ThreadsEndpoint.Messages(this, threadId, "POST");
                if (assistantId == null || !assistants.ContainsKey(assistantId))
                {
                    throw NotFound("POST", $"https://api.openai.com/v1/threads/{threadId}/runs", $"assistant with id '{assistantId}'");
                }

                var run = new Threads.RunResponse(NewId("run"), threadId, assistantId);
                runs.Add(run.Id, run);
                if (isUserMessage)
                {
                    messages.Add(new Threads.MessageResponse(threadId, Role.User, input, null, null));
                }

                string reply = Reply(input);
                var message = new Threads.MessageResponse(threadId, Role.Assistant, reply, assistantId, run.Id);
                message.Complete();
                messages.Add(message);
                run.Complete();
                return (run.Id, reply);
            }
        }

        /// <summary>Adds a file to the account, as an upload through the backend does.</summary>
        internal void AddFile(string fileName, string purpose)
        {
            lock (gate)
            {
                files.RemoveAll(f => f.FileName == fileName);
                files.Add(new Files.FileResponse(fileName, purpose));
            }
        }

        internal void RemoveFile(string fileName)
        {
            lock (gate)
            {
                files.RemoveAll(f => f.FileName == fileName);
            }
        }

        internal static RestException NotFound(string method, string url, string what)
            => Error(method, url, 404, $"No {what} found.");

        internal static RestException Error(string method, string url, long code, string message)
            => new RestException(new Response(url, method, false, code, "{\"error\":{\"message\":\"" + message + "\"}}"), message);
    }
}
