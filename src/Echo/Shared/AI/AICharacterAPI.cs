using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using Echo.Networking;
using Echo.Shared.Api;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Utilities.Audio;
using Utilities.Encoding.Wav;

namespace Echo.Shared.AI
{
    public static class AICharacterAPI
    {
        /// <summary>
        /// Per-request state shared by the stream handlers. The builder accumulates every sentence
        /// text of one request so partial and complete text can be rebuilt as prefixes.
        /// </summary>
        public readonly struct RequestInfo
        {
            public readonly CancellationTokenSource cancellationTokenSource;

            public readonly StringBuilder streamedTextBuilder;

            public readonly MessageType initialMessageType;

            public RequestInfo(MessageType messageType, CancellationToken cancellationToken)
            {
                initialMessageType           = messageType;
                // Linked to the caller's token, so cancelling the caller's token also cancels this
                // source's token. That linked token is the one the send awaits.
                cancellationTokenSource      = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                streamedTextBuilder          = new StringBuilder(250);
            }
        }
        
        /// <summary>
        /// Invokes a request to optimize a humanoid's backstory using the provided parameters and authentication information.
        /// </summary>
        /// <param name="user">The user object containing organization and user credentials.</param>
        /// <param name="parameters">The parameters required for the optimization request. Each entry consists of a parameter name and its corresponding value as an object.</param>
        /// <param name="cancellationToken">A cancellation token to monitor for cancellation requests while waiting for the task to complete.</param>
        /// <returns>A task containing the string content returned by backstory optimization endpoint on success, and null on failure.</returns>
        public static async UniTask<string> RequestBackstoryOptimizationAsync(UserInOrganization user, Dictionary<string, object> parameters, CancellationToken cancellationToken = default)
        {
            // The request is disposed in the finally block, on every path. That includes an
            // OperationCanceledException thrown by the awaited send when the token is cancelled.
            UnityWebRequest request = AzureFunctionsRequest.Get(user, parameters, "RequestBackstoryOptimization");
            
            try
            {
                await request.SendWebRequest().ToUniTask(cancellationToken: cancellationToken);
            
                // The body is decrypted before the result check, so the failure log below shows
                // the decrypted server text.
                string content = EncryptionUtility.DecryptString(request.downloadHandler.text);

                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError($"[AICharacterAPI] Request failed: {content}. error: {request.error}");
                    return null;
                }

                // When the service reports no transcript, the caller's original backstory is
                // wrapped as {"updated_backstory": ...}. Callers can then parse success and this
                // case the same way. This path needs a "backstory" key in parameters, otherwise
                // the dictionary indexer throws.
                if (content == "Missing input parameter: transcript")
                {
                    Debug.Log("No transcript found when trying to optimize backstory. Returning original backstory.");
                    JObject returningJson = new JObject
                    {
                        ["updated_backstory"] = parameters["backstory"].ToString()
                    };

                    return returningJson.ToString(Newtonsoft.Json.Formatting.None);
                }

                return content;
            }
            finally
            {
                request?.Dispose();
            }
        }

        /// <summary>
        /// Invokes a request to enhance a humanoid's backstory and memory using the provided parameters and authentication information.
        /// </summary>
        /// <param name="user">The user object containing organization and user credentials.</param>
        /// <param name="parameters">The parameters required for enhancing the backstory. Each entry consists of a parameter name and its corresponding value as an object.</param>
        /// <param name="cancellationToken">A cancellation token to monitor for cancellation requests while waiting for the task to complete.</param>
        /// <returns>A task containing the string content returned by the backstory enhancement endpoint on success, and null on failure.</returns>
        public static async UniTask<string> RequestMemoryAsync(UserInOrganization user, Dictionary<string, object> parameters, CancellationToken cancellationToken = default)
        {
            UnityWebRequest request = AzureFunctionsRequest.Get(user, parameters, "RequestAICharacterMemory");
            
            try
            {
                await request.SendWebRequest().ToUniTask(cancellationToken: cancellationToken);
            
                // Decrypted before the result check so the failure log shows readable server text.
                string content = EncryptionUtility.DecryptString(request.downloadHandler.text);

                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError($"[AICharacterAPI] Request failed: {content}. error: {request.error}");
                    return null;
                }

                // Non-JSON content lands in the catch below. So does a JSON object with neither
                // "summary" nor "message": the missing "message" indexer returns null, and calling
                // ToString on it throws.
                try
                {
                    JObject jsonObject = JObject.Parse(content);
                    
                    if (jsonObject.TryGetValue("summary", out JToken summary))
                        return summary.ToString();

                    // Any reply without "summary" is treated as a failure. Its "message" is logged
                    // and null is returned.
                    Debug.Log(jsonObject["message"].ToString());
                    return null;
                }
                catch (Exception)
                {
                    Debug.LogWarning("Content returned indicated failed request: " + content);
                    return null;
                }
            }
            finally
            {
                request?.Dispose();
            }
        }
        
        /// <summary>
        /// Determines whether the MessageType represents a user message (AUDIO or TEXT)
        /// </summary>
        public static bool IsUserMessageType(this MessageType messageType)
        {
            // Only TEXT and AUDIO count as user messages. Presentation, mail, tool output and web
            // search exchanges are not.
            return messageType is MessageType.TEXT or MessageType.AUDIO;
        }
        
        // track active requests
        private static readonly Dictionary<string, RequestInfo> _requestRegistry = new Dictionary<string, RequestInfo>();
        
        private static readonly Dictionary<string, HashSet<UnityEngine.Object>> _callbackReceivers = new Dictionary<string, HashSet<UnityEngine.Object>>();
        
        /// <summary>
        /// Adds a receiver to the list of receivers for a specific assistant ID.
        /// </summary>
        /// <typeparam name="T">The generic type parameter that defines the type of receiver object.</typeparam>
        /// <param name="assistantId">The unique identifier of the assistant for which the receiver is being added. It determines which set of receivers the given receiver is associated with.</param>
        /// <param name="receiver">The specific receiver object to be added. Must derive from UnityEngine.Object.</param>
        public static void AddCallbackReceiver<T>(string assistantId, T receiver) where T : UnityEngine.Object
        {
            // Creates the set on first use for an id. A null assistantId throws from the
            // dictionary.
            if (!_callbackReceivers.TryGetValue(assistantId, out HashSet<UnityEngine.Object> receivers))
            {
                receivers = new HashSet<UnityEngine.Object>();
                _callbackReceivers.Add(assistantId, receivers);
            }

            // Adding the same receiver twice has no effect, so each receiver gets each callback
            // once.
            receivers.Add(receiver);
        }
        
        /// <summary>
        /// Removes a callback receiver associated with a specific assistant ID.
        /// Removes the receiver entry for the specified assistant ID if the receivers become empty after removal.
        /// </summary>
        /// <typeparam name="T">The type of the callback receiver inherits from UnityEngine.Object.</typeparam>
        /// <param name="assistantId">The identifier of the assistant whose callback receivers are to be updated.</param>
        /// <param name="receiver">The callback receiver instance to be removed.</param>
        public static void RemoveCallbackReceiver<T>(string assistantId, T receiver) where T : UnityEngine.Object
        {
            // Removing from an id that has no receivers is a no-op.
            if (!_callbackReceivers.TryGetValue(assistantId, out HashSet<UnityEngine.Object> receivers))
                return;

            receivers.Remove(receiver);
            
            // An emptied set is removed so dispatchers find no entry for the id and skip it
            // entirely.
            if (receivers.Count == 0)
                _callbackReceivers.Remove(assistantId);
        }
        
        /// <summary>
        /// Retrieves the request information associated with the specified assistant ID.
        /// </summary>
        /// <param name="assistantId">The unique identifier of the assistant for which the request information is being retrieved.</param>
        /// <returns>The request information, or the default value if none is registered.</returns>
        public static RequestInfo GetRequestInfo(string assistantId)
        {
            // Returns a default struct for unknown ids, with all reference fields null. Callers
            // must check cancellationTokenSource or streamedTextBuilder for null before use.
            return _requestRegistry.GetValueOrDefault(assistantId);
        }

        #region API Calls
        
        /// <summary>
        /// Asynchronously creates a dialogue response using the provided audio message and request parameters.
        /// </summary>
        /// <param name="url">The URL endpoint to send the request to.</param>
        /// <param name="message">The audio input to process as part of the dialogue request.</param>
        /// <param name="parameters">The parameters to be sent along with the audio input for customizing the dialogue response.</param>
        /// <param name="cancellationToken">A cancellation token to monitor for cancellation requests.</param>
        /// <returns>A UniTask representing the asynchronous operation, returning no value.</returns>
        public static async UniTask CreateDialogueAsync(string url, AudioClip message, JObject parameters, CancellationToken cancellationToken)
        {
            // Requires "assistant_id" in parameters. A missing key yields null from the JObject
            // indexer, and calling ToString on it throws NullReferenceException.
            byte[] content = message.EncodeToWav(PCMFormatSize.SixteenBit);
            
            string assistantId = parameters["assistant_id"].ToString();
            
            WWWForm form = ToForm(parameters, true);
            // The audio travels as a separate multipart field next to the "payload" field. Only
            // the JSON parameters go through encryption.
            form.AddBinaryData("audio_bytes", content, "audio.wav", "audio/wav");
            
            using UnityWebRequest webRequest = UnityWebRequest.Post(url, form);
            
            // A new handler is created per request. It carries the assistant id so every streamed
            // event is routed to that id's registry entry and receivers.
            var downloadHandler = new StreamingDownloadHandler(assistantId, webRequest);
            downloadHandler.DataReceived = OnStreamingDataReceived;
            downloadHandler.ErrorReceived = OnStreamingErrorReceived;
            webRequest.downloadHandler = downloadHandler;
            
            RequestInfo requestInfo = new RequestInfo(MessageType.AUDIO, cancellationToken);
            // One entry per assistant id. A newer request for the same id replaces the entry, and
            // every stream handler looks up whatever entry is current. The entry is set before
            // SendWebRequest so the sentence and end handlers can find it as soon as data arrives.
            _requestRegistry[assistantId] = requestInfo;

            HashSet<UnityEngine.Object> receivers = _callbackReceivers.GetValueOrDefault(assistantId);
            
            // notify exchange started
            receivers?.ForEach(receiver =>
            {
                // The if/else chain delivers the start notice once per receiver. A receiver
                // implementing several of these interfaces gets it only through the first match,
                // checked in the order action, transcription, callback.
                if (receiver is IDialogueActionReceiver actionReceiver)
                    actionReceiver.OnExchangeStarted(MessageType.AUDIO);
                else if (receiver is IDialogueTranscriptionReceiver transcriptionReceiver)
                    transcriptionReceiver.OnExchangeStarted(MessageType.AUDIO);
                else if (receiver is IDialogueCallbackReceiver callbackReceiver)
                    callbackReceiver.OnExchangeStarted(MessageType.AUDIO);
            });
            
            // Awaits the linked token rather than the raw caller token. The using declaration
            // disposes the request when the method ends, whether it completes, fails or is
            // cancelled.
            await webRequest.SendWebRequest().ToUniTask(cancellationToken: requestInfo.cancellationTokenSource.Token);
        }
        
        /// <summary>
        /// Asynchronously creates a dialogue response using the provided text input and parameters.
        /// </summary>
        /// <param name="url">The URL endpoint for sending the dialogue request.</param>
        /// <param name="text">The text input representing the dialogue message to be processed.</param>
        /// <param name="parameters">The parameters to be included in the dialogue request, such as contextual data or configuration settings.</param>
        /// <param name="cancellationToken">A token for monitoring cancellation requests during the asynchronous operation.</param>
        /// <returns>A UniTask representing the asynchronous operation.</returns>
        public static async UniTask CreateDialogueAsync(string url, string text, JObject parameters, CancellationToken cancellationToken)
        {
            // Writes the text into the caller's JObject, so the caller's parameters keep the
            // "message" field after this call.
            parameters["message"] = text;
            
            string assistantId = parameters["assistant_id"].ToString();
            
            using UnityWebRequest webRequest = UnityWebRequest.Post(url, ToForm(parameters, true));
            
            var downloadHandler = new StreamingDownloadHandler(assistantId, webRequest);
            downloadHandler.DataReceived = OnStreamingDataReceived;
            downloadHandler.ErrorReceived = OnStreamingErrorReceived;
            webRequest.downloadHandler = downloadHandler;
            
            RequestInfo requestInfo = new RequestInfo(MessageType.TEXT, cancellationToken);
            _requestRegistry[assistantId] = requestInfo;
            
            HashSet<UnityEngine.Object> receivers = _callbackReceivers.GetValueOrDefault(assistantId);
                
            // notify exchange started
            receivers?.ForEach(receiver =>
            {
                if (receiver is IDialogueActionReceiver actionReceiver)
                    actionReceiver.OnExchangeStarted(MessageType.TEXT);
                else if (receiver is IDialogueTranscriptionReceiver transcriptionReceiver)
                    transcriptionReceiver.OnExchangeStarted(MessageType.TEXT);
                else if (receiver is IDialogueCallbackReceiver callbackReceiver)
                    callbackReceiver.OnExchangeStarted(MessageType.TEXT);
            });
            
            await webRequest.SendWebRequest().ToUniTask(cancellationToken: requestInfo.cancellationTokenSource.Token);
        }

        /// <summary>
        /// Asynchronously creates a presentation request based on the provided parameters.
        /// </summary>
        /// <param name="url">The URL endpoint to which the presentation request is sent.</param>
        /// <param name="parameters">A JObject containing necessary parameters for the request, such as search text and assistant ID.</param>
        /// <param name="cancellationToken">Token to support cancellation of the operation.</param>
        /// <returns>A UniTask indicating the asynchronous operation.</returns>
        public static async UniTask CreatePresentationAsync(string url, JObject parameters, CancellationToken cancellationToken)
        {
            string assistantId = parameters["assistant_id"].ToString();
            
            using UnityWebRequest webRequest = UnityWebRequest.Post(url, ToForm(parameters, true));

            var downloadHandler = new StreamingDownloadHandler(assistantId, webRequest);
            downloadHandler.DataReceived = OnStreamingDataReceived;
            downloadHandler.ErrorReceived = OnStreamingErrorReceived;
            webRequest.downloadHandler = downloadHandler;

            RequestInfo requestInfo = new RequestInfo(MessageType.PRESENTATION, cancellationToken);
            _requestRegistry[assistantId] = requestInfo;

            HashSet<UnityEngine.Object> receivers = _callbackReceivers.GetValueOrDefault(assistantId);

            // notify exchange started
            receivers?.ForEach(receiver =>
            {
                if (receiver is IDialogueActionReceiver actionReceiver)
                    actionReceiver.OnExchangeStarted(MessageType.PRESENTATION);
                else if (receiver is IDialogueTranscriptionReceiver transcriptionReceiver)
                    transcriptionReceiver.OnExchangeStarted(MessageType.PRESENTATION);
                else if (receiver is IDialogueCallbackReceiver callbackReceiver)
                    callbackReceiver.OnExchangeStarted(MessageType.PRESENTATION);
            });

            // Awaits the linked token, and the using declaration disposes the request on
            // completion, failure or cancellation.
            await webRequest.SendWebRequest().ToUniTask(cancellationToken: requestInfo.cancellationTokenSource.Token);
        }

        /// <summary>
        /// Creates an asynchronous request to send a work item email request with the specified parameters.
        /// </summary>
        /// <param name="url">The URL to which the request is sent.</param>
        /// <param name="parameters">The parameters to be included in the email work item request.</param>
        /// <param name="cancellationToken">Token to observe cancellation.</param>
        /// <returns>A UniTask representing the asynchronous operation.</returns>
        public static async UniTask CreateWorkItemEmailAsync(string url, JObject parameters, CancellationToken cancellationToken)
        {
            string assistantId = parameters["assistant_id"].ToString();
            
            using UnityWebRequest webRequest = UnityWebRequest.Post(url, ToForm(parameters, true));

            var downloadHandler = new StreamingDownloadHandler(assistantId, webRequest);
            downloadHandler.DataReceived = OnStreamingDataReceived;
            downloadHandler.ErrorReceived = OnStreamingErrorReceived;
            webRequest.downloadHandler = downloadHandler;

            RequestInfo requestInfo = new RequestInfo(MessageType.MAIL, cancellationToken);
            _requestRegistry[assistantId] = requestInfo;
            
            HashSet<UnityEngine.Object> receivers = _callbackReceivers.GetValueOrDefault(assistantId);

            // notify exchange started
            receivers?.ForEach(receiver =>
            {
                if (receiver is IDialogueActionReceiver actionReceiver)
                    actionReceiver.OnExchangeStarted(MessageType.MAIL);
                else if (receiver is IDialogueTranscriptionReceiver transcriptionReceiver)
                    transcriptionReceiver.OnExchangeStarted(MessageType.MAIL);
                else if (receiver is IDialogueCallbackReceiver callbackReceiver)
                    callbackReceiver.OnExchangeStarted(MessageType.MAIL);
            });

            await webRequest.SendWebRequest().ToUniTask(cancellationToken: requestInfo.cancellationTokenSource.Token);
        }

        /// <summary>
        /// Asynchronously sends a summary mail request containing the specified parameters to the specified URL.
        /// </summary>
        /// <param name="url">The URL where the summary mail request will be sent.</param>
        /// <param name="parameters">A JObject containing the parameters required for the summary mail request, such as assistant ID and other necessary data.</param>
        /// <param name="cancellationToken">The token to monitor for cancellation requests, allowing the operation to be aborted if requested.</param>
        /// <returns>A UniTask that represents the asynchronous operation.</returns>
        public static async UniTask CreateSummaryMailAsync(string url, JObject parameters, CancellationToken cancellationToken)
        {
            string assistantId = parameters["assistant_id"].ToString();
            
            using UnityWebRequest webRequest = UnityWebRequest.Post(url, ToForm(parameters, true));

            var downloadHandler = new StreamingDownloadHandler(assistantId, webRequest);
            downloadHandler.DataReceived = OnStreamingDataReceived;
            downloadHandler.ErrorReceived = OnStreamingErrorReceived;
            webRequest.downloadHandler = downloadHandler;

            RequestInfo requestInfo = new RequestInfo(MessageType.MAIL, cancellationToken);
            _requestRegistry[assistantId] = requestInfo;
            
            HashSet<UnityEngine.Object> receivers = _callbackReceivers.GetValueOrDefault(assistantId);

            // notify exchange started
            receivers?.ForEach(receiver =>
            {
                if (receiver is IDialogueActionReceiver actionReceiver)
                    actionReceiver.OnExchangeStarted(MessageType.MAIL);
                else if (receiver is IDialogueTranscriptionReceiver transcriptionReceiver)
                    transcriptionReceiver.OnExchangeStarted(MessageType.MAIL);
                else if (receiver is IDialogueCallbackReceiver callbackReceiver)
                    callbackReceiver.OnExchangeStarted(MessageType.MAIL);
            });

            await webRequest.SendWebRequest().ToUniTask(cancellationToken: requestInfo.cancellationTokenSource.Token);
        }

        /// <summary>
        /// Asynchronously creates a brochure mail request to a specified URL with the provided parameters.
        /// </summary>
        /// <param name="url">The URL to which the brochure mail request should be sent.</param>
        /// <param name="parameters">The parameters to include in the request, such as assistant ID and recipient details.</param>
        /// <param name="cancellationToken">The cancellation token to monitor for cancellation requests during operation.</param>
        /// <returns>A UniTask that represents the asynchronous operation.</returns>
        public static async UniTask CreateBrochureMailAsync(string url, JObject parameters, CancellationToken cancellationToken)
        {
            string assistantId = parameters["assistant_id"].ToString();
            
            using UnityWebRequest webRequest = UnityWebRequest.Post(url, ToForm(parameters, true));

            var downloadHandler = new StreamingDownloadHandler(assistantId, webRequest);
            downloadHandler.DataReceived = OnStreamingDataReceived;
            downloadHandler.ErrorReceived = OnStreamingErrorReceived;
            webRequest.downloadHandler = downloadHandler;

            RequestInfo requestInfo = new RequestInfo(MessageType.MAIL, cancellationToken);
            _requestRegistry[assistantId] = requestInfo;
            
            HashSet<UnityEngine.Object> receivers = _callbackReceivers.GetValueOrDefault(assistantId);

            // notify exchange started
            receivers?.ForEach(receiver =>
            {
                if (receiver is IDialogueActionReceiver actionReceiver)
                    actionReceiver.OnExchangeStarted(MessageType.MAIL);
                else if (receiver is IDialogueTranscriptionReceiver transcriptionReceiver)
                    transcriptionReceiver.OnExchangeStarted(MessageType.MAIL);
                else if (receiver is IDialogueCallbackReceiver callbackReceiver)
                    callbackReceiver.OnExchangeStarted(MessageType.MAIL);
            });

            await webRequest.SendWebRequest().ToUniTask(cancellationToken: requestInfo.cancellationTokenSource.Token);
        }

        /// <summary>
        /// Asynchronously submits tool output to a specified URL with given parameters.
        /// </summary>
        /// <param name="url">The URL where the tool output should be submitted.</param>
        /// <param name="parameters">The parameters required for the submission, including assistant ID and other necessary data.</param>
        /// <param name="cancellationToken">A token used to cancel the operation if needed.</param>
        /// <returns>A UniTask that represents the asynchronous operation.</returns>
        public static async UniTask SubmitToolOutputAsync(string url, JObject parameters, CancellationToken cancellationToken)
        {
            string assistantId = parameters["assistant_id"].ToString();
            
            using UnityWebRequest webRequest = UnityWebRequest.Post(url, ToForm(parameters, true));

            var downloadHandler = new StreamingDownloadHandler(assistantId, webRequest);
            downloadHandler.DataReceived = OnStreamingDataReceived;
            downloadHandler.ErrorReceived = OnStreamingErrorReceived;
            webRequest.downloadHandler = downloadHandler;

            RequestInfo requestInfo = new RequestInfo(MessageType.TOOL_OUTPUT_SUBMISSION, cancellationToken);
            _requestRegistry[assistantId] = requestInfo;
            
            HashSet<UnityEngine.Object> receivers = _callbackReceivers.GetValueOrDefault(assistantId);

            // notify exchange started
            receivers?.ForEach(receiver =>
            {
                if (receiver is IDialogueActionReceiver actionReceiver)
                    actionReceiver.OnExchangeStarted(MessageType.TOOL_OUTPUT_SUBMISSION);
                else if (receiver is IDialogueTranscriptionReceiver transcriptionReceiver)
                    transcriptionReceiver.OnExchangeStarted(MessageType.TOOL_OUTPUT_SUBMISSION);
                else if (receiver is IDialogueCallbackReceiver callbackReceiver)
                    callbackReceiver.OnExchangeStarted(MessageType.TOOL_OUTPUT_SUBMISSION);
            });

            await webRequest.SendWebRequest().ToUniTask(cancellationToken: requestInfo.cancellationTokenSource.Token);
        }

        /// <summary>
        /// Initiates a web search request using the provided parameters and cancellation token.
        /// </summary>
        /// <param name="url">The URL where the web search request will be sent.</param>
        /// <param name="parameters">A JSON object containing the necessary parameters for the web search.</param>
        /// <param name="cancellationToken">A token that allows the operation to be cancelled.</param>
        /// <returns>A UniTask representing the asynchronous operation, with the actual search result to be handled separately.</returns>
        public static async UniTask RequestWebSearchAsync(string url, JObject parameters, CancellationToken cancellationToken)
        {
            string assistantId = parameters["assistant_id"].ToString();
            
            using UnityWebRequest webRequest = UnityWebRequest.Post(url, ToForm(parameters, true));

            var downloadHandler = new StreamingDownloadHandler(assistantId, webRequest);
            downloadHandler.DataReceived = OnStreamingDataReceived;
            downloadHandler.ErrorReceived = OnStreamingErrorReceived;
            webRequest.downloadHandler = downloadHandler;

            RequestInfo requestInfo = new RequestInfo(MessageType.WEB_SEARCH, cancellationToken);
            _requestRegistry[assistantId] = requestInfo;
            
            HashSet<UnityEngine.Object> receivers = _callbackReceivers.GetValueOrDefault(assistantId);
            
            // notify exchange started
            receivers?.ForEach(receiver =>
            {
                if (receiver is IDialogueActionReceiver actionReceiver)
                    actionReceiver.OnExchangeStarted(MessageType.WEB_SEARCH);
                else if (receiver is IDialogueTranscriptionReceiver transcriptionReceiver)
                    transcriptionReceiver.OnExchangeStarted(MessageType.WEB_SEARCH);
                else if (receiver is IDialogueCallbackReceiver callbackReceiver)
                    callbackReceiver.OnExchangeStarted(MessageType.WEB_SEARCH);
            });

            await webRequest.SendWebRequest().ToUniTask(cancellationToken: requestInfo.cancellationTokenSource.Token);
        }
        #endregion

        #region UnityWebRequest Callbacks
        /// <summary>
        /// Handles the event when streaming data is received.
        /// Processes different types of messages within the streamed data and triggers the corresponding event based on the message type.
        /// Example streamed messages:
        /// <list type="table">
        /// <listheader>
        /// <term>Type</term>
        /// <description>Example</description>
        /// </listheader>
        /// <item>
        /// <description><c>thread.run.created</c></description>
        /// <description><code>{"type":"thread.run.created","run_id":"run_abc123"}</code></description>
        /// </item>
        /// <item>
        /// <description><c>transcription</c></description>
        /// <description><code>{"type":"transcription","text":"Where is Argonaut Parkway?"}</code></description>
        /// </item>
        /// <item>
        /// <description><c>action.output</c></description>
        /// <description><code>{"type":"action.output","action_id":"action_test123","name":"query_directions","output":"Returned 50 results from query_directions","tool_call":{"tool_id":"call_abc123","type":"function","function":{"name":"query_directions",...},"cost":0.0004,"location":[0.0,0.0,0.0],"datetime":"2024-02-01T12:00:00"}}</code></description>
        /// </item>
        /// <item>
        /// <description><c>thread.message.sentence</c></description>
        /// <description><code>{"type":"thread.message.sentence","text":"Argonaut Point is located","audio_bytes":"Y29zbWljIGRhdGE=","pitch":[0.469,0.441,0.466,0.467,0.446,0.443,0.47,0.46],"duration":500}</code></description>
        /// </item>
        /// <item>
        /// <description><c>thread.message.action</c></description>
        /// <description><code>{"type":"thread.message.action","action_id":"action_test123","name":"query_directions","arguments":"{\n  \"query_type\": \"directions_from\",\n  ...}"}</code></description>
        /// </item>
        /// <item>
        /// <description><c>thread.message.end</c></description>
        /// <description><code>{"type":"thread.message.end","id":"msg_abc123","text":"Argonaut Parkway is located in San Rafael and Novato.","audio_bytes":"Y29zbWljIGRhdGE=","pitch":[0.469,0.441,0.466,0.467,0.446,0.443,0.47,0.46],"run_id":"run_abc123","usage":{"completion_tokens":225,"prompt_tokens":432,"latency":2.58}}</code></description>
        /// </item>
        /// </list>
        /// </summary>
        private static void OnStreamingDataReceived(string assistantId, JObject data)
        {
            // A missing "type" key throws here, and unrecognised types fall through the switch and
            // are ignored.
            string type = data["type"].ToString();
            
            switch (type)
            {
                case "thread.run.created":
                    OnThreadRunCreated(assistantId, data);
                    break;
                case "transcription":
                    OnTranscriptionReceived(assistantId, data);
                    break;
                case "action.output":
                    OnThreadActionOutputReceived(assistantId, data);
                    break;
                case "thread.message.sentence":
                    OnThreadMessageSentenceReceived(assistantId, data);
                    break;
                case "thread.message.action":
                    OnThreadActionReceived(assistantId, data);
                    break;
                case "thread.message.end":
                    OnThreadMessageEndReceived(assistantId, data);
                    break;
            }
        }
        
        /// <summary>
        /// Handles the event when the action output is received.
        /// </summary>
        /// <param name="assistantId">The unique id for the assistant</param>
        /// <param name="data">The received action output data</param>
        private static void OnThreadActionOutputReceived(string assistantId, JObject data)
        {
            var receivers = _callbackReceivers.GetValueOrDefault(assistantId);
                
            if (receivers == null)
                return;

            receivers.ForEach(receiver =>
            {
                if (receiver is IDialogueActionReceiver actionReceiver)
                    actionReceiver.OnActionOutputReceived(data);
            });
        }

        /// <summary>
        /// Handles the event when the action request is fully received.
        /// </summary>
        /// <param name="assistantId">The unique id for the assistant</param>
        /// <param name="data">The received action request data</param>
        private static void OnThreadActionReceived(string assistantId, JObject data)
        {
            var receivers = _callbackReceivers.GetValueOrDefault(assistantId);
                
            if (receivers == null)
                return;

            receivers.ForEach(receiver =>
            {
                if (receiver is IDialogueActionReceiver actionReceiver)
                    actionReceiver.OnActionRequestReceived(data);
                else if (receiver is IDialogueCallbackReceiver callbackReceiver)
                    callbackReceiver.OnActionRequestReceived(data);
            });
        }

        /// <summary>
        /// Handles the event when the thread run is created.
        /// </summary>
        /// <param name="assistantId">The unique id for the assistant</param>
        /// <param name="data">The received thread run data</param>
        private static void OnThreadRunCreated(string assistantId, JObject data)
        {
            // Read before the receiver check, so an event without "run_id" throws even when nobody
            // is listening.
            var threadRunId = data["run_id"].ToString();
            
            var receivers = _callbackReceivers.GetValueOrDefault(assistantId);
                
            if (receivers == null)
                return;

            receivers.ForEach(receiver =>
            {
                if (receiver is IThreadRunCallbackReceiver receiverWithThreadRunId)
                    receiverWithThreadRunId.OnThreadRunCreated(threadRunId);
            });
        }

        /// <summary>
        /// Handles the event when the transcription is received.
        /// </summary>
        /// <param name="assistantId">The unique id for the assistant</param>
        /// <param name="data">The received transcription data</param>
        private static void OnTranscriptionReceived(string assistantId, JObject data)
        {
            // Read before the receiver check, so an event without "text" throws even when nobody
            // is listening.
            var text = data["text"].ToString();
            
            var receivers = _callbackReceivers.GetValueOrDefault(assistantId);
                
            if (receivers == null)
                return;

            receivers.ForEach(receiver =>
            {
                if (receiver is IDialogueTranscriptionReceiver transcriptionReceiver)
                    transcriptionReceiver.OnAudioMessageTranscriptionReceived(text);
                else if (receiver is IDialogueCallbackReceiver callbackReceiver)
                    callbackReceiver.OnAudioMessageTranscriptionReceived(text);
            });
        }

        private static void OnThreadMessageSentenceReceived(string assistantId, JObject data)
        {
            var text = data["text"].ToString();
            
            // Indexes the registry directly, so a sentence event for an assistant id with no
            // registered request throws KeyNotFoundException. The registry entry therefore has to
            // exist before the request is sent.
            var streamedTextBuilder = _requestRegistry[assistantId].streamedTextBuilder;
            var receivers = _callbackReceivers.GetValueOrDefault(assistantId);
            var startIndex = streamedTextBuilder.Length;
            
            streamedTextBuilder.Append(text);

            // Runs once per space in the newly appended text, plus once for the last character.
            // Each run sends the whole prefix from the start of the builder, not just the new
            // word. For example, with "Hello " already buffered (6 chars) and "big world"
            // arriving, the loop checks indices 6..14. It fires "Hello big " at the space (index
            // 9) and "Hello big world" at index 14. Empty text appends nothing, so nothing fires.
            for (var i = startIndex; i < streamedTextBuilder.Length; i++)
            {
                if (streamedTextBuilder[i] != ' ' && i != streamedTextBuilder.Length - 1)
                    continue;

                var partialText = streamedTextBuilder.ToString(0, i + 1);
                
                receivers?.ForEach(receiver =>
                {
                    if (receiver is IDialogueCallbackReceiver callbackReceiver)
                        callbackReceiver.OnPartialTextReceived(partialText);
                });
            }
            
            // Sentence audio is optional. A sentence without "audio_bytes" still produces partial
            // text but no clip. The payload is base64 16-bit PCM, decoded with 24000 as the source
            // rate and the current output sample rate as the target rate.
            if (data.TryGetValue("audio_bytes", out JToken audioBytes))
            {
                float[] pcmData = PCMEncoder.Decode(Convert.FromBase64String(audioBytes.ToString()), PCMFormatSize.SixteenBit, 24000, AudioSettings.outputSampleRate);
                
                // The clip is created with one channel and pcmData.Length samples, so the decoded
                // data is treated as mono at the output sample rate.
                AudioClip audioClip = AudioClip.Create("audio", pcmData.Length, 1, AudioSettings.outputSampleRate, false);
                audioClip.SetData(pcmData, 0);

                receivers?.ForEach(receiver =>
                {
                    if (receiver is IDialogueCallbackReceiver callbackReceiver)
                        callbackReceiver.OnPartialAudioReceived(audioClip);
                });
            }
        }
        
        /// <summary>
        /// Like the sentence handler, this requires a registered request for the assistant id and
        /// throws KeyNotFoundException otherwise.
        /// </summary>
        private static void OnThreadMessageEndReceived(string assistantId, JObject data)
        {
            RequestInfo requestInfo = _requestRegistry[assistantId];
            var receivers = _callbackReceivers.GetValueOrDefault(assistantId);
            
            StringBuilder streamedTextBuilder = requestInfo.streamedTextBuilder;
            
            // The end event's text goes into the same builder as the earlier sentences and yields
            // partial text the same way. Its audio is only looked at when "text" is present.
            if (data.TryGetValue("text", out JToken text))
            {
                int startIndex = streamedTextBuilder.Length;
                
                streamedTextBuilder.Append(text.ToString());

                for (var i = startIndex; i < streamedTextBuilder.Length; i++)
                {
                    if (streamedTextBuilder[i] != ' ' && i != streamedTextBuilder.Length - 1)
                        continue;

                    var partialText = streamedTextBuilder.ToString(0, i + 1);
                    
                    receivers?.ForEach(receiver =>
                    {
                        if (receiver is IDialogueCallbackReceiver callbackReceiver)
                            callbackReceiver.OnPartialTextReceived(partialText);
                    });
                }
                
                if (data.TryGetValue("audio_bytes", out JToken audioBytes))
                {
                    float[] pcmData = PCMEncoder.Decode(Convert.FromBase64String(audioBytes.ToString()), PCMFormatSize.SixteenBit, 24000, AudioSettings.outputSampleRate);
                    
                    AudioClip audioClip = AudioClip.Create("audio", pcmData.Length, 1, AudioSettings.outputSampleRate, false);
                    audioClip.SetData(pcmData, 0);

                    receivers?.ForEach(receiver =>
                    {
                        if (receiver is IDialogueCallbackReceiver callbackReceiver)
                            callbackReceiver.OnPartialAudioReceived(audioClip);
                    });
                }
            }

            // The complete text is everything appended to this request's builder: all sentence
            // texts followed by any end text.
            var completeText = streamedTextBuilder.ToString();
            
            receivers?.ForEach(receiver =>
            {
                if (receiver is IDialogueCallbackReceiver callbackReceiver)
                    callbackReceiver.OnCompleteTextReceived(completeText);
            });
            
            // Runs after the complete-text pass, so callback receivers see the final text before
            // being told the exchange is over. Transcription receivers take precedence over
            // callback receivers here.
            receivers?.ForEach(receiver =>
            {
                if (receiver is IDialogueTranscriptionReceiver transcriptionReceiver)
                    transcriptionReceiver.OnExchangeCompleted();
                else if (receiver is IDialogueCallbackReceiver callbackReceiver)
                    callbackReceiver.OnExchangeCompleted();
            });
        }

        private static void OnStreamingErrorReceived(string assistantId, string message)
        {
            Debug.LogError($"[VoiceExchangeRunner] API error for assistant with id {assistantId}: {message}");
        }
        #endregion
        
        /// <summary>
        /// Custom handler used to process incoming data from remote agents via Azure Functions.
        /// </summary>
        private class StreamingDownloadHandler : DownloadHandlerScript
        {
            private readonly UnityWebRequest _request;

            private readonly string _assistantId;
            
            /// <summary>
            /// Holds only the unconsumed tail of the stream, meaning bytes received after the last
            /// newline.
            /// </summary>
            private readonly StringBuilder sb = new StringBuilder(8192);

            /// <summary>
            /// Action to invoke when data has been received.
            /// </summary>
            public Action<string, JObject> DataReceived { get; set; }

            /// <summary>
            /// Action to invoke when an error has been received.
            /// </summary>
            public Action<string, string> ErrorReceived { get; set; }

            /// <summary>
            /// Constructs a new StreamingDownloadHandler class
            /// </summary>
            /// <param name="assistantId">The unique ID for the assistant being requested.</param>
            /// <param name="request">The UnityWebRequest used to retrieve data</param>
            public StreamingDownloadHandler(string assistantId, UnityWebRequest request)
            {
                _assistantId = assistantId;
                _request = request;
            }

            /// <inheritdoc/>
            protected override byte[] GetData()
            {
                // Returns only the unconsumed tail of the stream, not the full body, because
                // complete lines are removed as they are parsed.
                byte[] result = Encoding.UTF8.GetBytes(sb.ToString());
                return result;
            }

            /// <inheritdoc/>
            protected override string GetText()
            {
                // downloadHandler.text is null for these streaming requests. Data reaches callers
                // only through DataReceived.
                return null;
            }

            /// <inheritdoc/>
            protected override bool ReceiveData(byte[] unprocessedData, int dataLength)
            {
                var chunk = Encoding.UTF8.GetString(unprocessedData, 0, dataLength);
                
                // Once the request has finished with a non-success result, the raw chunk is
                // reported as error text instead of being parsed. Returning false tells Unity to
                // stop delivering data to this handler.
                if (_request.isDone && _request.result != UnityWebRequest.Result.Success)
                {
                    ErrorReceived?.Invoke(_assistantId, chunk);
                        
                    return false;
                }
                
                sb.Append(chunk);
                
                // The stream is newline-delimited JSON, and a network chunk may end in the middle
                // of a line. Each pass takes one complete line. Text after the last newline stays
                // in sb until a later chunk supplies its newline.
                while (true)
                {
                    var bufferText = sb.ToString();
                    int newlineIndex = bufferText.IndexOf('\n');
                    if (newlineIndex < 0) break;

                    var line = bufferText.Substring(0, newlineIndex).Trim();
                    
                    // Drops the consumed line and its newline, so the next pass finds the
                    // following line. Leaving the newline in place would loop forever on the same
                    // index.
                    sb.Remove(0, newlineIndex + 1);

                    // Blank lines, and lines that trim to nothing (for example a lone "\r"), carry
                    // no event and are skipped.
                    if (string.IsNullOrEmpty(line)) 
                        continue;

                    // The try also covers the DataReceived invocation. An exception thrown by a
                    // dispatcher or by any receiver callback, such as a missing "type" or "run_id"
                    // key, is logged under the parse-failure message. The remaining lines of the
                    // chunk are still processed.
                    try
                    {
                        var ev = JObject.Parse(line);
                        
                        DataReceived?.Invoke(_assistantId, ev);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError($"Failed to parse NDJSON line: {ex}\nLine: {line}");
                    }
                }
                
                return true;
            }
        }
        
        
        /// <summary>
        /// Converts the JSON object into a WWW form for transmission, optionally encrypting fields.
        /// </summary>
        /// <param name="json">The JSON object to convert</param>
        /// <param name="encrypt">Flag for whether fields/values should be encrypted</param>
        /// <returns>The WWW form representation</returns>
        private static WWWForm ToForm(this JObject json, bool encrypt)
        {
            WWWForm form = new WWWForm();

            if (encrypt)
            {
                // With encryption, the whole object is serialised compactly and sent as the single
                // field "payload". Individual keys are not visible as form fields.
                var encrypted = EncryptionUtility.EncryptString(json.ToString(Newtonsoft.Json.Formatting.None));
                
                form.AddField("payload", encrypted);
            }
            else
            {
                // Without encryption, each top-level property becomes one field. Nested objects
                // and arrays are sent as their JSON text.
                foreach (var pair in json.Properties())
                {
                    form.AddField(pair.Name, pair.Value.ToString());
                }
            }
            
            return form;
        }
        
        /// <summary>
        /// Performs an action on all items in the HashSet
        /// </summary>
        /// <param name="set">The HashSet</param>
        /// <param name="action">The action to perform on each item</param>
        /// <typeparam name="T">The type of the items in the HashSet</typeparam>
        private static void ForEach<T>(this HashSet<T> set, Action<T> action)
        {
            // Enumerates the live set. A receiver that adds or removes receivers for the same
            // assistant id from inside a callback changes the set during enumeration, and HashSet
            // then throws InvalidOperationException.
            foreach (var item in set)
            {
                action(item);
            }
        }
    }
}
