/*
 * Runs one spoken or typed exchange with an assistant thread and reports its progress through
 * events. Two RunAsync overloads send text (given, or first transcribed from the recording with
 * Whisper) through a ThreadToSpeechBinder, choosing its websocket or HTTP path from the user's
 * streaming_api_url, and the constructor wires the binder's text, audio and action events to the
 * runner's own. RunSpeechToSpeechAsync instead posts the WAV-encoded recording to a streaming HTTP
 * endpoint, cuts JSON objects out of the response and raises the same events itself. Reply text in
 * that path builds up in one shared builder that each call clears first.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Echo.Create.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Utilities.Async;
using Utilities.Audio;
using Utilities.Encoding.Wav;

namespace Echo.AI
{
    public class VoiceExchangeRunner
    {
        public event Action<string> QuestionReceived;
        public event Action<string> PartialTextReceived;
        public event Action<string> CompleteTextReceived;
        public event Action<AudioClip> PartialResponseAudioReceived;
        public event Action<AICharacterAction> ActionReceived;
        /// <summary>
        /// Raised in the finally block of both RunAsync overloads, and in the speech-to-speech path
        /// only when a thread.message.end object arrives.
        /// </summary>
        public event Action CompletedExchange;

        private readonly AudioClip _recording;
        private readonly AICharacterSessionData _sessionData;
        private readonly AISystem _aiSystem;
        private readonly OpenAI.Assistants.AssistantResponse _assistant;
        private readonly UserInOrganization _user;
        private readonly ThreadToSpeechBinder _binder;
        /// <summary>
        /// Holds the reply text received so far in the speech-to-speech path; partial text events
        /// are cut from it as growing prefixes.
        /// </summary>
        private readonly StringBuilder _streamedTextBuilder = new StringBuilder(250);

        /// <summary>
        /// Subscribes to the binder here, before any run starts, so no binder event in a run can
        /// arrive before the runner is listening.
        /// </summary>
        public VoiceExchangeRunner(UserInOrganization user, OpenAI.Assistants.AssistantResponse assistant, AISystem aiSystem, AudioClip recording, AICharacterSessionData sessionData)
        {
            _user = user;
            _assistant = assistant;
            _aiSystem = aiSystem;
            _recording = recording;
            _sessionData = sessionData;
            _binder = new ThreadToSpeechBinder(assistant, aiSystem, sessionData.voiceId);

            _binder.PartialAudioReceived += OnPartialAudioReceived;
            _binder.PartialTextReceived += OnPartialTextReceived;
            _binder.CompleteTextReceived += OnCompleteTextReceived;
            _binder.ActionReceived += OnActionReceived;
        }

        /// <summary>
        /// Sends text the caller already has, with no transcription step; exceptions are logged and
        /// rethrown, so callers see failures and cancellation.
        /// </summary>
        public async Task RunAsync(string message, CancellationToken cancellationToken)
        {   
            try
            {
                // Only the exact value "ws" selects the websocket path; any other value uses HTTP.
                if (_user.streaming_api_url.Equals("ws")) // use websocket protocol
                {
                    await _binder.StreamThreadRunAsync(_sessionData.threadId, message, cancellationToken);
                }
                else // use http protocol
                {
                    await _binder.RunAsync(_sessionData.threadId, message, cancellationToken);
                }
            }
            catch (OperationCanceledException exception)
            {
                Debug.Log("[VoiceExchangeRunner] Voice exchange was cancelled. " + exception.StackTrace);
                throw;
            }
            catch (Exception exception)
            {
                Debug.LogError("[VoiceExchangeRunner] Exception: " + exception.Message);
                throw;
            }
            finally
            {
                // Returns to the Unity main thread so CompletedExchange handlers may touch Unity
                // objects; this runs on success, cancellation and failure alike.
                await Awaiters.UnityMainThread;
                CompletedExchange?.Invoke();
            }
        }

        /// <summary>
        /// Transcribes the recording, raises QuestionReceived with the text, then runs the thread;
        /// unlike the other overload it logs and swallows every exception, so callers only learn of
        /// the end through CompletedExchange.
        /// </summary>
        public async Task RunAsync(CancellationToken cancellationToken)
        {
            try
            {
                var time = Time.time;
                // A null, empty or whitespace-only language falls back to "en" for the
                // transcription request.
                var language = (string.IsNullOrEmpty(_sessionData.language) || string.IsNullOrWhiteSpace(_sessionData.language)) ? "en" : _sessionData.language;
                var audioTranscriptionRequest = new OpenAI.Audio.AudioTranscriptionRequest(_recording, OpenAI.Models.Model.Whisper1, null, null, language);
                var message = await _aiSystem.OpenAIClient.AudioEndpoint.CreateTranscriptionTextAsync(audioTranscriptionRequest, cancellationToken);
                // Time.time and the event handlers need the main thread, and the transcription
                // await may have resumed elsewhere.
                await Awaiters.UnityMainThread;
                Debug.Log($"Completed speech-to-text in {Time.time - time} seconds.");
                QuestionReceived?.Invoke(message);

                if (_user.streaming_api_url.Equals("ws"))
                {
                    await _binder.StreamThreadRunAsync(_sessionData.threadId, message, cancellationToken);
                }
                else // http
                {   
                    await _binder.RunAsync(_sessionData.threadId, message, cancellationToken);
                }
   
            }
            catch (OperationCanceledException)
            {
                Debug.Log("Voice exchange was cancelled.");
            }
            catch (Exception exception)
            {
                Debug.LogError("[VoiceExchangeRunner] Exception: " + exception.Message);
            }
            finally
            {
                await Awaiters.UnityMainThread;
                CompletedExchange?.Invoke();
            }
        }

        /// <summary>
        /// Returns once the request is done or cancellation is requested; cancellation only ends
        /// the wait loop and does not throw.
        /// </summary>
        public async Task RunSpeechToSpeechAsync(CancellationToken cancellationToken)
        {
            // Cleared first so a reply from an earlier exchange is not prefixed to this one's
            // partial and complete text.
            _streamedTextBuilder.Clear();

            var apiKey = _aiSystem.AzureGPT4Configuration.ApiKey;
            var threadId = _sessionData.threadId;
            var assistantId = _sessionData.assistantId;
            var voiceId = _sessionData.voiceId;
            var language = _sessionData.language;
            var wavBytes = await _recording.EncodeToWavAsync(cancellationToken: cancellationToken);
            var form = new WWWForm();
            form.AddField("api_key", apiKey);
            form.AddField("thread_id", threadId);
            form.AddField("assistant_id", assistantId);
            form.AddField("voice_id", voiceId);
            form.AddField("language", language);
            // The tools field is added only when the assistant has tools; otherwise the form goes
            // without it.
            var tools = GetToolsForAssistant();
            if (tools != null)
            {
                form.AddField("tools", tools);
            }
            form.AddBinaryData("audio_bytes", wavBytes, "audio.wav", "audio/wav");
            // "dialogues" is appended with no separator, so the stored base URL must already end
            // with one.
            var url = _user.streaming_api_url + "dialogues";
            using var request = UnityWebRequest.Post(url, form);
            var downloadHandler = new StreamingDownloadHandler(request);
            downloadHandler.DataReceived += OnStreamingDataReceived;
            downloadHandler.ErrorReceived += OnStreamingErrorReceived;
            request.downloadHandler = downloadHandler;
            request.SendWebRequest();

            // Task.Yield hands control back each pass; while waiting, the download handler parses
            // chunks and raises the runner's events.
            while (!request.isDone && !cancellationToken.IsCancellationRequested)
            {
                await Task.Yield();
            }
        }

        /// <summary>
        /// Turns a streamed response body into JSON objects as chunks arrive, passing each to
        /// DataReceived and keeping any unfinished tail for the next chunk.
        /// </summary>
        private class StreamingDownloadHandler : DownloadHandlerScript
        {
            public Action<JObject> DataReceived { get; set; }
            public Action<string> ErrorReceived { get; set; }
            private readonly UnityWebRequest _request;
            /// <summary>
            /// Keeps the incomplete JSON text between ReceiveData calls.
            /// </summary>
            private readonly StringBuilder sb = new StringBuilder(8192);

            public StreamingDownloadHandler(UnityWebRequest request) => _request = request;

            /// <summary>
            /// Returns only what is still pending in the buffer, not the whole response body.
            /// </summary>
            protected override byte[] GetData()
            {
                if (sb == null) return null;
                return Encoding.UTF8.GetBytes(sb.ToString());
            }

            protected override string GetText() => null;

            protected override bool ReceiveData(byte[] unprocessedData, int dataLength)
            {
                var newData = Encoding.UTF8.GetString(unprocessedData, 0, dataLength);

                // Once the request has finished with a failure, the chunk is reported as error
                // text and not parsed.
                if (_request.isDone && _request.result != UnityWebRequest.Result.Success)
                {
                    ErrorReceived?.Invoke(newData);
                    return base.ReceiveData(unprocessedData, dataLength);
                }

                try
                {
                    // Takes the first '}' as the end of an object, so this relies on each streamed
                    // object being flat with no brace inside its string values.
                    var closeBraceIndex = newData.IndexOf('}');
                    if (closeBraceIndex >= 0)
                    {
                        // Example: pending text {"type":"transcr plus the chunk
                        // iption","text":"hi"}{"ty completes one object here; the remainder {"ty
                        // has no '}', so it becomes the new pending text.
                        sb.Append(newData[..(closeBraceIndex + 1)]);
                        var data = JObject.Parse(sb.ToString());
                        DataReceived?.Invoke(data);

                        // there are cases where a second json blob is in the same newData, extract and parse it
                        var remainder = newData[(closeBraceIndex + 1)..];
                        var additionalCloseBrace = remainder.IndexOf('}');
                        if (additionalCloseBrace >= 0)
                        {
                            sb.Clear();
                            var openBraceIndex = remainder.IndexOf('{');
                            // The second object is cut from the remainder between its own braces
                            // and parsed directly, not through the buffer.
                            data = JObject.Parse(remainder[openBraceIndex..(additionalCloseBrace + 1)]);
                            DataReceived?.Invoke(data);
                            // Whatever follows the second object becomes the pending text for the
                            // next chunk.
                            sb.Append(remainder[(additionalCloseBrace + 1)..]);
                        }
                        else
                        {
                            sb.Clear();
                            if (closeBraceIndex + 1 < newData.Length)
                            {
                                sb.Append(newData[(closeBraceIndex + 1)..]);
                            }
                        }
                    }
                    else
                    {
                        sb.Append(newData);
                    }
                }
                catch (Exception exception)
                {
                    // Parse errors, and exceptions thrown by DataReceived handlers, are logged
                    // here and the download continues.
                    Debug.LogError(exception);
                }

                return base.ReceiveData(unprocessedData, dataLength);
            }

        }

        /// <summary>
        /// These four forwarders re-raise binder and stream events as the runner's own, so
        /// listeners subscribe only to the runner.
        /// </summary>
        private void OnPartialTextReceived(string partialText)
        {
            PartialTextReceived?.Invoke(partialText);
        }

        private void OnCompleteTextReceived(string text)
        {
            CompleteTextReceived?.Invoke(text);
        }

        private void OnActionReceived(AICharacterAction action)
        {
            ActionReceived?.Invoke(action);
        }

        private void OnPartialAudioReceived(AudioClip partialClip)
        {
            PartialResponseAudioReceived?.Invoke(partialClip);
        }

        /// <summary>
        /// Builds a JSON array with one object per assistant tool, each holding only its "type"; it
        /// returns null when there are no tools, so the form omits the field.
        /// </summary>
        private string GetToolsForAssistant()
        {
            var tools = _assistant.Tools;
            
            if (tools == null || tools.Count == 0)
            {
                return null;
            }
            
            var toolsJson = new JArray();

            foreach (var tool in tools)
            {
                var toolJson = new JObject
                {
                    ["type"] = tool.Type
                };
                toolsJson.Add(toolJson);
            }

            return toolsJson.ToString();
        }

        /// <summary>
        /// Dispatches on the "type" field; other types are ignored, and an object with no "type"
        /// throws back into ReceiveData, where it is logged.
        /// </summary>
        private void OnStreamingDataReceived(JObject data)
        {
            var type = data["type"].ToString();
            switch (type)
            {
                case "transcription":
                {
                    OnTranscriptionReceived(data);
                    break;
                }
                case "thread.message.sentence":
                {
                    OnThreadMessageSentenceReceived(data);
                    break;
                }
                case "thread.message.end":
                {
                    OnThreadMessageEndReceived(data);
                    break;
                }
            }
        }

        /// <summary>
        /// Errors are only logged; CompletedExchange is not raised here.
        /// </summary>
        private void OnStreamingErrorReceived(string error)
        {
            Debug.LogError("[VoiceExchangeRunner] Streaming error: " + error);
        }

        /// <summary>
        /// The server's own transcription of the recording, reported just as RunAsync reports
        /// Whisper's.
        /// </summary>
        private void OnTranscriptionReceived(JObject data)
        {
            var text = data["text"].ToString();
            QuestionReceived?.Invoke(text);
        }

        /// <summary>
        /// Appends the sentence, then raises PartialTextReceived with the full text up to each new
        /// space and up to the last character. Example: with "Hi " held and "there you" arriving,
        /// it raises "Hi there " and then "Hi there you".
        /// </summary>
        private void OnThreadMessageSentenceReceived(JObject data)
        {
            var text = data["text"].ToString();
            var start = _streamedTextBuilder.Length;
            _streamedTextBuilder.Append(text);

            for (var i = start; i < _streamedTextBuilder.Length; i++)
            {
                if (_streamedTextBuilder[i] != ' ' && i != _streamedTextBuilder.Length - 1)
                {
                    continue;
                }

                var partial = _streamedTextBuilder.ToString(0, i + 1);
                OnPartialTextReceived(partial);
            }

            // The base64 audio is decoded as 16-bit PCM with 24000 given as its rate and the
            // device output rate as the target, then put into a one-channel clip.
            var audioBytes = Convert.FromBase64String(data["audio_bytes"].ToString());
            var samples = PCMEncoder.Decode(audioBytes, PCMFormatSize.SixteenBit, 24000, AudioSettings.outputSampleRate);
            var clip = AudioClip.Create("audio", samples.Length, 1, AudioSettings.outputSampleRate, false);
            clip.SetData(samples, 0);
            OnPartialAudioReceived(clip);
        }

        /// <summary>
        /// The end object may carry one last sentence and its audio; with or without it, the whole
        /// reply text and CompletedExchange follow.
        /// </summary>
        private void OnThreadMessageEndReceived(JObject data)
        {
            if (data.TryGetValue("text", out var textToken))
            {
                var text = textToken.ToString();
                var start = _streamedTextBuilder.Length;
                _streamedTextBuilder.Append(text);

                for (var i = start; i < _streamedTextBuilder.Length; i++)
                {
                    if (_streamedTextBuilder[i] != ' ' && i != _streamedTextBuilder.Length - 1)
                    {
                        continue;
                    }

                    var partial = _streamedTextBuilder.ToString(0, i + 1);
                    OnPartialTextReceived(partial);
                }

                var audioBytes = Convert.FromBase64String(data["audio_bytes"].ToString());
                var samples = PCMEncoder.Decode(audioBytes, PCMFormatSize.SixteenBit, 24000, AudioSettings.outputSampleRate);
                var clip = AudioClip.Create("audio", samples.Length, 1, AudioSettings.outputSampleRate, false);
                clip.SetData(samples, 0);
                OnPartialAudioReceived(clip);
            }

            // The complete reply is the sentences joined exactly as received, with no separators
            // added.
            var response = _streamedTextBuilder.ToString();
            OnCompleteTextReceived(response);
            CompletedExchange?.Invoke();
        }
    }
}
