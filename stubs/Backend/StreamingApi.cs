// Stand-in for the Echo streaming API (user.streaming_api_url): dialogues with AI characters and their actions, answered as NDJSON streams.
// The answers are derived from the request and the in-memory OpenAI state (stubs/OpenAI): the request runs the character's
// thread, whose reply follows OpenAIAccount's rule, and that reply is spoken a sentence at a time as silent 16-bit 24 kHz
// PCM whose length follows the text. A recording is heard as the text queued with OpenAI's AudioEndpoint.QueueTranscription.
// A run that calls a tool (OpenAIAccount's rule) sends the call as a thread.message.action and ends without text. A tool output
// (thread_run/tool_output) or an action's output, derived from its request (no mail is sent, no web is searched), is
// submitted to the run waiting for it (run_id, call_id), whose reply then follows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenAI;
using OpenAI.Audio;
using Utilities.WebRequestRest;

namespace EchoBackend
{
    internal static class StreamingApi
    {
        private const int SampleRate = 24000;

        public static BackendResponse Handle(BackendRequest request)
        {
            if (request.Method != "POST")
            {
                return BackendResponse.Text(405, "Method Not Allowed");
            }

            Dictionary<string, byte[]> form = ReadForm(request);
            JObject parameters = Parameters(form);
            string toolOutput;
            switch (request.Path)
            {
                case "thread_run/text":
                    return Dialogue(parameters, (string)parameters["message"], null);
                case "thread_run/audio":
                case "dialogues":
                    if (!form.ContainsKey("audio_bytes"))
                    {
                        return BackendResponse.Text(400, "Missing input parameter: audio_bytes");
                    }

                    string transcription = AudioEndpoint.NextTranscription();
                    return Dialogue(parameters, transcription, new JObject { ["type"] = "transcription", ["text"] = transcription });
                case "thread_run/tool_output":
                    return ToolOutput(parameters, (string)parameters["tool_output"], new List<JObject>());
                case "actions/presentation/bulletpoints":
                    toolOutput = string.Join("\n", Lines((string)parameters["message"]).Select(line => "- " + line));
                    return Action(parameters, CharacterFunction("do_presentation", "bullet points", toolOutput));
                case "actions/presentation/illustrations":
                    Match url = Regex.Match((string)parameters["message"] ?? string.Empty, @"url: (\S+)");
                    toolOutput = url.Success ? url.Groups[1].Value : "No illustrations found";
                    return Action(parameters, CharacterFunction("do_presentation", "illustrations", toolOutput));
                case "actions/mail/work-items":
                case "actions/mail/conversation-summary":
                case "actions/mail/echo-brochure":
                    JObject mail = CharacterFunction("send_email", (string)parameters["output_format"], true);
                    mail["application"] = parameters["application"];
                    return Action(parameters, mail);
                case "actions/web/search":
                    return ToolOutput(parameters, (string)parameters["query"], new List<JObject>());
                default:
                    return BackendResponse.Text(404, "Not Found");
            }
        }

        /// <summary>
        /// Seeds the OpenAI account of the organisation's key with the assistants of its data ("assistants", as the service
        /// gives them) and their files ("assistantFiles", the vector stores of UploadFileForAICharacter).
        /// </summary>
        internal static void SeedAssistants(JObject organization)
        {
            JObject stores = organization["assistantFiles"] as JObject ?? new JObject();
            AccountOf(organization)?.Seed((organization["assistants"] as JArray ?? new JArray()).OfType<JObject>(),
                stores.Properties().SelectMany(store => store.Value.Select(file => (store.Name, (string)file["file_name"]))));
        }

        /// <summary>
        /// Keeps a file uploaded for an assistant (named "{assistant id}_{file name}") in the OpenAI account of the
        /// organisation's key, or takes it out again, as the platform's vector store upload does.
        /// </summary>
        internal static void ShareAssistantFile(JObject organization, string assistantId, string fileName, bool uploaded)
        {
            OpenAIAccount account = AccountOf(organization);
            if (account == null)
            {
                return;
            }

            if (uploaded)
            {
                account.AddFile(assistantId + "_" + fileName, "assistants");
            }
            else
            {
                account.RemoveFile(assistantId + "_" + fileName);
            }
        }

        /// <summary>The OpenAI account of the organisation's key, or null when it has none.</summary>
        private static OpenAIAccount AccountOf(JObject organization)
        {
            JToken content = organization["organization_content"];
            JObject organizationContent = content as JObject ?? (content?.Type == JTokenType.String ? JObject.Parse((string)content) : null);
            string apiKey = (string)organizationContent?["openAiKey"];
            return string.IsNullOrEmpty(apiKey) ? null : OpenAIAccount.For(apiKey);
        }

        /// <summary>Runs the character's thread on the user's input and streams the run, then its sentences or its tool call, and its end.</summary>
        private static BackendResponse Dialogue(JObject parameters, string input, JObject first)
        {
            var events = new List<JObject>();
            if (first != null)
            {
                events.Add(first);
            }

            return Stream(parameters, account => account.Run((string)parameters["thread_id"], (string)parameters["assistant_id"], input ?? string.Empty), events);
        }

        /// <summary>Streams the action's output, then the reply of the run it was submitted to.</summary>
        private static BackendResponse Action(JObject parameters, JObject output)
        {
            output["action_id"] = parameters["call_id"];
            return ToolOutput(parameters, output["output"].ToString(), new List<JObject> { output });
        }

        /// <summary>Submits a tool output to the run waiting for it and streams the run's reply.</summary>
        private static BackendResponse ToolOutput(JObject parameters, string output, List<JObject> events)
        {
            string runId = (string)parameters["run_id"];
            return Stream(parameters, account => (runId, account.SubmitToolOutput((string)parameters["thread_id"], runId, (string)parameters["call_id"], output ?? string.Empty), null), events);
        }

        private static BackendResponse Stream(JObject parameters, Func<OpenAIAccount, (string runId, string reply, JObject toolCall)> run, List<JObject> events)
        {
            (string runId, string reply, JObject toolCall) result;
            try
            {
                result = run(OpenAIAccount.For((string)parameters["api_key"]));
            }
            catch (RestException exception)
            {
                return BackendResponse.Text((int)exception.Response.Code, exception.Message);
            }

            events.Insert(0, new JObject { ["type"] = "thread.run.created", ["run_id"] = result.runId });
            if (result.toolCall != null)
            {
                events.Add(new JObject { ["type"] = "thread.message.action", ["run_id"] = result.runId, ["calls"] = new JArray(result.toolCall) });
                events.Add(new JObject { ["type"] = "thread.message.end", ["run_id"] = result.runId });
            }

            string[] sentences = result.toolCall != null ? new string[0] : Regex.Matches(result.reply, @"[^.!?]+[.!?]*\s*").Select(m => m.Value).ToArray();
            for (int i = 0; i < sentences.Length; i++)
            {
                var sentence = new JObject
                {
                    ["type"] = i == sentences.Length - 1 ? "thread.message.end" : "thread.message.sentence",
                    ["text"] = sentences[i],
                    ["audio_bytes"] = Convert.ToBase64String(Speech(sentences[i]))
                };
                if (i == sentences.Length - 1)
                {
                    sentence["run_id"] = result.runId;
                }

                events.Add(sentence);
            }

            var body = new StringBuilder();
            foreach (JObject data in events)
            {
                body.Append(data.ToString(Formatting.None)).Append('\n');
            }

            return BackendResponse.Text(200, body.ToString(), "application/x-ndjson");
        }

        private static JObject CharacterFunction(string function, string format, JToken output)
        {
            return new JObject { ["type"] = "action.output", ["function"] = function, ["format"] = format, ["output"] = output };
        }

        /// <summary>Silent 16-bit PCM at 24 kHz, one second per 15 characters.</summary>
        private static byte[] Speech(string text)
        {
            int samples = Math.Max(SampleRate / 10, (int)(text.Length / 15f * SampleRate));
            return new byte[samples * 2];
        }

        private static IEnumerable<string> Lines(string text)
        {
            return (text ?? string.Empty).Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0);
        }

        /// <summary>The request's parameters: the decrypted "payload" field, or else the plain form fields.</summary>
        private static JObject Parameters(Dictionary<string, byte[]> form)
        {
            if (form.TryGetValue("payload", out byte[] payload) && BackendCrypto.TryDecrypt(Encoding.UTF8.GetString(payload), out string json))
            {
                return JObject.Parse(json);
            }

            var parameters = new JObject();
            foreach (KeyValuePair<string, byte[]> field in form.Where(f => f.Key != "audio_bytes"))
            {
                parameters[field.Key] = Encoding.UTF8.GetString(field.Value);
            }

            return parameters;
        }

        /// <summary>The fields of a url-encoded or multipart form.</summary>
        private static Dictionary<string, byte[]> ReadForm(BackendRequest request)
        {
            var form = new Dictionary<string, byte[]>();
            string contentType = request.Header("Content-Type") ?? string.Empty;
            Match boundary = Regex.Match(contentType, "boundary=\"?([^\";]+)\"?");
            if (!boundary.Success)
            {
                var fields = HttpUtility.ParseQueryString(request.BodyText);
                foreach (string key in fields.AllKeys.Where(k => k != null))
                {
                    form[key] = Encoding.UTF8.GetBytes(fields[key]);
                }

                return form;
            }

            byte[] body = request.Body;
            byte[] delimiter = Encoding.UTF8.GetBytes("--" + boundary.Groups[1].Value);
            int start = IndexOf(body, delimiter, 0);
            while (start >= 0)
            {
                int headerStart = start + delimiter.Length + 2;
                int headerEnd = IndexOf(body, Encoding.UTF8.GetBytes("\r\n\r\n"), headerStart);
                int next = IndexOf(body, delimiter, headerStart);
                if (headerEnd < 0 || next < 0)
                {
                    break;
                }

                string headers = Encoding.UTF8.GetString(body, headerStart, headerEnd - headerStart);
                Match name = Regex.Match(headers, "name=\"([^\"]*)\"");
                int contentStart = headerEnd + 4;
                int contentEnd = next - 2;
                if (name.Success && contentEnd >= contentStart)
                {
                    form[name.Groups[1].Value] = body.Skip(contentStart).Take(contentEnd - contentStart).ToArray();
                }

                start = next;
            }

            return form;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = Math.Max(0, from); i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                {
                    j++;
                }

                if (j == pattern.Length)
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
