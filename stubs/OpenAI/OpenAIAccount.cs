// Stand-in for the OpenAI service behind com.openai.unity: one in-memory account per API key holding assistants, threads, messages, runs and files.
// The backend stand-in seeds the accounts of its organisations' keys with the assistants and assistant files its data file holds.
// A language model can't be had, so the reply of a run or chat completion is derived from its input:
// it is "You said: " followed by the latest input (the last user message, or a submitted tool output), with a full
// stop added when it has no end-of-sentence mark, streamed a word at a time.
// Tool calls: a run of the backend's streaming API (Run) calls a function tool of its assistant when the user's message names
// the tool, by its name or the last word of its name ("do_presentation" or "presentation", "send_email" or "email", "search_web"
// or "web"; whole words, any case), and gives every parameter the tool requires; the first such tool of the assistant is called.
// Its arguments are taken from the message per parameter of the tool's schema: a parameter with an enum takes the first of its
// values the message holds ("bullet points"); any other takes the text after its name and a colon ("topic: heart failure") up
// to the next comma or line end, without an end-of-sentence mark; a parameter the message doesn't give is left out. That run
// requires action and completes with its reply once the tool's output is submitted (SubmitToolOutput). Runs through the SDK's
// ThreadsEndpoint.CreateRunAsync, whose callers submit no tool outputs, answer in text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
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
        /// Runs the thread of an assistant on a user message, as the backend's streaming API does: the message is added to
        /// the thread, then the reply, and the run is completed at once; or the run calls a tool named in the message (see
        /// the top of this file) and waits for its output. Returns the run id and either the reply or the tool call
        /// ({"id", "name", "arguments"}).
        /// </summary>
        internal (string runId, string reply, JObject toolCall) Run(string threadId, string assistantId, string userMessage)
        {
            lock (gate)
            {
                List<Threads.MessageResponse> messages = Threads.ThreadsEndpoint.Messages(this, threadId, "POST");
                if (assistantId == null || !assistants.TryGetValue(assistantId, out Assistants.AssistantResponse assistant))
                {
                    throw NotFound("POST", $"https://api.openai.com/v1/threads/{threadId}/runs", $"assistant with id '{assistantId}'");
                }

                var run = new Threads.RunResponse(NewId("run"), threadId, assistantId);
                runs.Add(run.Id, run);
                messages.Add(new Threads.MessageResponse(threadId, Role.User, userMessage, null, null));
                JObject toolCall = ToolCall(assistant, userMessage);
                if (toolCall != null)
                {
                    run.RequireAction(toolCall);
                    return (run.Id, null, toolCall);
                }

                return (run.Id, Complete(run, userMessage), null);
            }
        }

        /// <summary>Submits the output of the tool call a run waits for; the run completes with its reply to the output.</summary>
        internal string SubmitToolOutput(string threadId, string runId, string callId, string output)
        {
            lock (gate)
            {
                string url = $"https://api.openai.com/v1/threads/{threadId}/runs/{runId}/submit_tool_outputs";
                if (runId == null || !runs.TryGetValue(runId, out Threads.RunResponse run) || run.ThreadId != threadId)
                {
                    throw NotFound("POST", url, $"run with id '{runId}'");
                }

                if (run.Status != Threads.RunStatus.RequiresAction || (string)run.RequiredToolCall["id"] != callId)
                {
                    throw Error("POST", url, 400, $"Run {runId} does not wait for the output of tool call '{callId}'.");
                }

                return Complete(run, output);
            }
        }

        /// <summary>Seeds the account with assistants as the service gives them (JSON) and with their files.</summary>
        internal void Seed(IEnumerable<JObject> seededAssistants, IEnumerable<(string assistantId, string fileName)> seededFiles)
        {
            lock (gate)
            {
                foreach (JObject json in seededAssistants)
                {
                    var assistant = json.ToObject<Assistants.AssistantResponse>();
                    assistants[assistant.Id] = assistant;
                    files.RemoveAll(f => f.FileName.StartsWith(assistant.Id + "_", StringComparison.Ordinal));
                }

                foreach ((string assistantId, string fileName) in seededFiles)
                {
                    AddFile(assistantId + "_" + fileName, "assistants");
                }
            }
        }

        private string Complete(Threads.RunResponse run, string input)
        {
            string reply = Reply(input);
            var message = new Threads.MessageResponse(run.ThreadId, Role.Assistant, reply, run.AssistantId, run.Id);
            message.Complete();
            Threads.ThreadsEndpoint.Messages(this, run.ThreadId, "POST").Add(message);
            run.Complete();
            return reply;
        }

        /// <summary>The call of the first function tool of the assistant that the message names with its required arguments.</summary>
        private static JObject ToolCall(Assistants.AssistantResponse assistant, string message)
        {
            foreach (Function function in assistant.Tools.Select(tool => tool.Function).Where(function => function != null))
            {
                string word = function.Name.Substring(function.Name.LastIndexOf('_') + 1);
                if (!Regex.IsMatch(message, $@"\b({Regex.Escape(function.Name)}|{Regex.Escape(word)})\b", RegexOptions.IgnoreCase))
                {
                    continue;
                }

                var arguments = new JObject();
                foreach (JProperty parameter in (function.Parameters?["properties"] as JObject ?? new JObject()).Properties())
                {
                    string value = Argument(message, parameter.Name, parameter.Value["enum"] as JArray);
                    if (value != null)
                    {
                        arguments[parameter.Name] = value;
                    }
                }

                if ((function.Parameters?["required"] as JArray ?? new JArray()).All(name => arguments.ContainsKey((string)name)))
                {
                    return new JObject { ["id"] = NewId("call"), ["name"] = function.Name, ["arguments"] = arguments };
                }
            }

            return null;
        }

        private static string Argument(string message, string name, JArray values)
        {
            if (values != null)
            {
                return values.Select(value => (string)value).FirstOrDefault(value => message.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            Match text = Regex.Match(message, Regex.Escape(name) + @":\s*([^,\n]*)", RegexOptions.IgnoreCase);
            string value = text.Success ? text.Groups[1].Value.Trim().TrimEnd('.', '!', '?').Trim() : string.Empty;
            return value.Length > 0 ? value : null;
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
