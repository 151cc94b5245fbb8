/*
 * Turns the function calls that an AI assistant run requests into work for the character:
 * presentations, emails, visualization tool outputs and web searches. OnActionRequestReceived
 * reads the first call, checks it and hands a JObject to one of seven ManagedUniTask handles
 * created in Start. Most handles wait until the character's conversation behaviour is ready, add
 * session and run identifiers, and post to an endpoint under the user's streaming_api_url through
 * AICharacterAPI. Results come back through OnActionOutputReceived, which shows presentations and
 * logs email outcomes. _currentRunId is shared state: OnThreadRunCreated sets it, each request
 * reads it when it is sent, and OnStopBehaviour clears it and cancels pending handles.
 */
using System.Collections.Generic;
using System.Text;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Newtonsoft.Json.Linq;
using Echo.Scenario;
using Echo.Shared;
using Echo.Shared.AI;

namespace Echo.AI
{
    public class AIActionBehaviour : MonoBehaviour, IAICharacterBehaviour, IDialogueActionReceiver, IThreadRunCallbackReceiver
    {
        #region Initialization Properties

        /// <summary>
        /// Providers are looked up in Start, not Awake, among the children of TaggedGameObjects.AI
        /// and TaggedGameObjects.Provider, inactive ones included; they stay null until Start has
        /// run.
        /// </summary>
        private IAIPresentationProvider _presentationProvider;
        private IAIChatProvider _chatProvider;
        private IPlatformDataProvider _platformDataProvider;
        private IAIDataProvider _aiDataProvider;

        /// <summary>
        /// Sibling component on the same GameObject; it supplies SessionData (thread, assistant,
        /// voice and language ids), CharacterData content, State and the ConversationBehaviour
        /// polled for readiness.
        /// </summary>
        private AICharacterComponent _characterComponent;

        #endregion

        #region IAICharacterBehaviour Properties

        /// <summary>
        /// True while any of the seven action handles reports IsActive, so callers can tell that a
        /// request is still waiting or in flight. It reads handles assigned in Start, so it needs
        /// Start to have run first.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                if (_waitingToPresentBulletPoints.IsActive) return true;
                if (_waitingToPresentIllustrations.IsActive) return true;
                if (_waitingToMailWorkItems.IsActive) return true;
                if (_waitingToMailSummary.IsActive) return true;
                if (_waitingToMailBrochure.IsActive) return true;
                if (_submittingVisualizationToolOutput.IsActive) return true;
                if (_waitingToSearchWeb.IsActive) return true;

                return false;
            }
        }

        /// <summary>
        /// Always false: this behaviour has no asynchronous setup of its own.
        /// </summary>
        public bool IsInitializing => false;

        #endregion

        #region Presentation Properties

        /// <summary>
        /// Each handle wraps one async method, is started with a JObject argument and
        /// destroyCancellationToken, and is cancelled through CancelIfActive in OnStopBehaviour.
        /// </summary>
        private ManagedUniTask<JObject> _waitingToPresentBulletPoints;
        private ManagedUniTask<JObject> _waitingToPresentIllustrations;
        /// <summary>
        /// Passed as the size to BuildTranscript for presentation messages; mail transcripts use
        /// EMAIL_CONTEXT_SIZE, which is 10.
        /// </summary>
        private const int PRESENTATION_CONTEXT_SIZE = 5;

        #endregion

        #region Email Properties

        private ManagedUniTask<JObject> _waitingToMailWorkItems;
        private ManagedUniTask<JObject> _waitingToMailSummary;
        private ManagedUniTask<JObject> _waitingToMailBrochure;
        private const int EMAIL_CONTEXT_SIZE = 10;

        #endregion

        #region Illustration Properties

        /// <summary>
        /// Unlike the other handles, this one does not wait for conversation readiness before it
        /// sends.
        /// </summary>
        private ManagedUniTask<JObject> _submittingVisualizationToolOutput;

        #endregion

        #region WebSearch Properties

        private ManagedUniTask<JObject> _waitingToSearchWeb;

        #endregion

        #region Private Properties

        /// <summary>
        /// Id of the latest thread run. It is null before OnThreadRunCreated and after
        /// OnStopBehaviour, and a null value is then sent as run_id. It is read when a request is
        /// sent, not when the action arrives, so a run created during the readiness wait replaces
        /// the id that gets used.
        /// </summary>
        private string _currentRunId;

        #endregion

        #region Unity Methods

        /// <summary>
        /// Cached in Awake so that it exists before Start and before any callback reads it.
        /// </summary>
        private void Awake()
        {
            _characterComponent = GetComponent<AICharacterComponent>();
        }

        private void Start()
        {
            _presentationProvider = TaggedGameObjects.AI.GetComponentInChildren<IAIPresentationProvider>(true);
            _chatProvider = TaggedGameObjects.AI.GetComponentInChildren<IAIChatProvider>(true);
            _aiDataProvider = TaggedGameObjects.AI.GetComponentInChildren<IAIDataProvider>(true);
            _platformDataProvider = TaggedGameObjects.Provider.GetComponentInChildren<IPlatformDataProvider>(true);

            // Handles are created here, after the providers, so IsBusy and OnStopBehaviour rely on
            // Start having run.
            _waitingToPresentBulletPoints = ManagedUniTask<JObject>.FromFunction(WaitAndPresentBulletPointsAsync);
            _waitingToPresentIllustrations = ManagedUniTask<JObject>.FromFunction(WaitAndPresentIllustrationsAsync);
            _waitingToMailWorkItems = ManagedUniTask<JObject>.FromFunction(WaitAndMailWorkItemsAsync);
            _waitingToMailSummary = ManagedUniTask<JObject>.FromFunction(WaitAndMailSummaryAsync);
            _waitingToMailBrochure = ManagedUniTask<JObject>.FromFunction(WaitAndMailBrochureAsync);
            _submittingVisualizationToolOutput = ManagedUniTask<JObject>.FromFunction(SubmitToolOutputForVisualizationAsync);
            _waitingToSearchWeb = ManagedUniTask<JObject>.FromFunction(WaitAndSearchWebAsync);
        }

        #endregion

        #region IChatMessageReceiver Methods

        public void OnExchangeStarted(MessageType messageType)
        {
            Debug.Log($"[AICharacterBehaviour] Exchange started with message type: {messageType}");
        }

        #endregion

        #region IActionReceiver Methods

        /// <summary>
        /// Called for each new thread run; later requests carry this id as run_id.
        /// </summary>
        public void OnThreadRunCreated(string runId)
        {
            _currentRunId = runId;
        }

        /// <summary>
        /// Dispatches an action request by the name of its first call; any later entries in "calls"
        /// are ignored. Requests that arrive while the character is STOPPED are dropped. A name
        /// that matches none of the four functions is dropped without a log. Example:
        /// {"calls":[{"id":"c1","name":&lt;email name&gt;,"arguments":{...}}]} reaches
        /// OnEmailActionReceived with that first call object.
        /// </summary>
        public void OnActionRequestReceived(JObject data)
        {
            if (_characterComponent.State == AICharacterState.STOPPED) return;

            if (!data.TryGetValue("calls", out var calls))
            {
                Debug.LogWarning($"Could not find 'calls' in action data: {data}");
                return;
            }

            var field = calls as JArray;

            // An empty array, a first entry that is not an object, or a missing name each end here
            // with a warning.
            if (field.Count == 0 || field[0] is not JObject call || !call.TryGetValue("name", out var functionName))
            {
                Debug.LogWarning($"Could not find 'name' in calls: {calls}");
                return;
            }

            var function = functionName.ToString();

            if (function == CharacterFunction.presentation)
            {
                OnPresentationActionReceived(call);
                return;
            }

            if (function == CharacterFunction.email)
            {
                OnEmailActionReceived(call);
                return;
            }

            if (function == CharacterFunction.visualization)
            {
                OnVisualizationActionReceived(call);
                return;
            }

            if (function == CharacterFunction.webSearch)
            {
                OnWebSearchActionReceived(call);
                return;
            }
        }

        /// <summary>
        /// Handles results delivered for earlier actions. "output" and "function" are both
        /// required. Only presentation and email results are acted on; other functions are ignored
        /// without a log.
        /// </summary>
        public void OnActionOutputReceived(JObject data)
        {
            if (!data.ContainsKey("output"))
            {
                Debug.LogWarning($"Could not find 'output' in action output data: {data}");
                return;
            }

            if (!data.TryGetValue("function", out var functionName))
            {
                Debug.LogWarning($"Could not find 'function' in action output data: {data}");
                return;
            }

            var function = functionName.ToString();

            if (function == CharacterFunction.presentation)
            {
                OnPresentationOutputReceived(data);
                return;
            }

            if (function == CharacterFunction.email)
            {
                OnEmailOutputReceived(data);
                return;
            }
        }

        #endregion

        #region IDialogueActionReceiver Methods

        /// <summary>
        /// Registers this instance with AICharacterAPI under the session's assistant id so that run
        /// and action callbacks reach it. OnConversationEnd removes the same registration, so both
        /// calls depend on the same assistantId.
        /// </summary>
        public void OnInitialize(GameObject skin)
        {
            AICharacterAPI.AddCallbackReceiver<AIActionBehaviour>(_characterComponent.SessionData.assistantId, this);
        }

        public void OnConversationStart(IPlayerConversationBehaviour player)
        {
        }

        public void OnConversationEnd()
        {
            AICharacterAPI.RemoveCallbackReceiver<AIActionBehaviour>(_characterComponent.SessionData.assistantId, this);
        }

        /// <summary>
        /// Cancels every pending action and forgets the run id. It does not unregister the callback
        /// receiver; only OnConversationEnd does that.
        /// </summary>
        public void OnStopBehaviour()
        {
            _waitingToPresentBulletPoints.CancelIfActive();
            _waitingToPresentIllustrations.CancelIfActive();
            _waitingToMailWorkItems.CancelIfActive();
            _waitingToMailSummary.CancelIfActive();
            _waitingToMailBrochure.CancelIfActive();
            _submittingVisualizationToolOutput.CancelIfActive();
            _waitingToSearchWeb.CancelIfActive();
            _currentRunId = null;
        }

        #endregion

        #region Presentation Methods

        /// <summary>
        /// Checks a presentation call and starts the handle that matches its format. The whole call
        /// object is passed on, and the topic is only read later inside the async method.
        /// </summary>
        private void OnPresentationActionReceived(JObject call)
        {
            if (!call.ContainsKey("id"))
            {
                Debug.LogWarning($"Could not find 'id' in call: {call}");
                return;
            }

            // arguments must be a JSON object; a string or array value is rejected here.
            if (!call.TryGetValue("arguments", out var arguments) || arguments is not JObject args)
            {
                Debug.LogWarning($"Could not find 'arguments' in call: {call}");
                return;
            }

            var formatField = args["format"];
            var format = formatField?.ToString();

            if (string.IsNullOrEmpty(format))
            {
                Debug.LogError($"Required argument 'format' was missing or empty in call: {call}");
                return;
            }

            if (format == CharacterPresentationFormat.bulletPoints)
            {
                // destroyCancellationToken ends the wait when the GameObject is destroyed;
                // OnStopBehaviour can cancel it earlier.
                _waitingToPresentBulletPoints.Start(call, destroyCancellationToken);
                return;
            }

            if (format == CharacterPresentationFormat.illustrations)
            {
                _waitingToPresentIllustrations.Start(call, destroyCancellationToken);
                return;
            }

            Debug.LogWarning($"Unknown presentation format: {format}");
        }

        /// <summary>
        /// Second half of a presentation: the request method prepared the viewer with the topic,
        /// and this method shows the URL delivered as output. A missing "format" throws here,
        /// because the caller checks only "output" and "function".
        /// </summary>
        private void OnPresentationOutputReceived(JObject data)
        {
            var format = new CharacterPresentationFormat(data["format"].ToString());
            var url = data["output"].ToString();

            _presentationProvider.PresentationViewer.SetupPresentation(format, url);
        }

        /// <summary>
        /// Waits for readiness, prepares the viewer, then posts the bullet-point request. A missing
        /// "topic" throws from ToString and ends in the general catch with a log. Cancellation from
        /// OnStopBehaviour or destruction ends quietly.
        /// </summary>
        private async UniTask WaitAndPresentBulletPointsAsync(JObject call, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                // This WaitUntil overload passes the conversation behaviour as state to the static
                // predicate on each check, so no closure is allocated.
                await UniTask.WaitUntil(_characterComponent.ConversationBehaviour, GetConversationBehaviourIsReady, cancellationToken: cancellationToken);

                var arguments = (JObject)call["arguments"];
                var topic = arguments["topic"].ToString();
                var format = new CharacterPresentationFormat(arguments["format"].ToString());

                _presentationProvider.PresentationViewer.PreparePresentation(format, topic);

                // The endpoint is the streaming base URL from user data with a fixed path appended
                // by plain concatenation, so the base has to end with a slash.
                var url = _platformDataProvider.GetUserData()["streaming_api_url"] + "actions/presentation/bulletpoints";
                var callId = call["id"].ToString();
                var content = CreateParametersForBulletPointPresentation(callId, topic);

                await AICharacterAPI.CreatePresentationAsync(url, content, cancellationToken);
            }
            catch (System.OperationCanceledException)
            {
                // Ignore
            }
            catch (System.Exception e)
            {
                Debug.LogError($"Error while presenting bullet points: {e}");
            }
        }

        /// <summary>
        /// Same flow as the bullet-point method, but it uses the illustrations endpoint and a
        /// message that lists the character's illustrations.
        /// </summary>
        private async UniTask WaitAndPresentIllustrationsAsync(JObject call, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                await UniTask.WaitUntil(_characterComponent.ConversationBehaviour, GetConversationBehaviourIsReady, cancellationToken: cancellationToken);

                var arguments = (JObject)call["arguments"];
                var topic = arguments["topic"].ToString();
                var format = new CharacterPresentationFormat(arguments["format"].ToString());

                _presentationProvider.PresentationViewer.PreparePresentation(format, topic);

                var url = _platformDataProvider.GetUserData()["streaming_api_url"] + "actions/presentation/illustrations";
                var callId = call["id"].ToString();
                var content = CreateParametersForIlustrationsPresentation(callId, topic);

                await AICharacterAPI.CreatePresentationAsync(url, content, cancellationToken);
            }
            catch (System.OperationCanceledException)
            {
                // Ignore
            }
            catch (System.Exception e)
            {
                Debug.LogError($"Error while presenting illustrations: {e}");
            }
        }

        /// <summary>
        /// The payload ties the result to the right assistant run: call_id comes from the request,
        /// and run_id is read from _currentRunId at this moment.
        /// </summary>
        private JObject CreateParametersForBulletPointPresentation(string callId, string topic)
        {
            var aiData = _characterComponent.SessionData;
            var message = CreateMessageForBulletPointPresentation(topic);

            return new JObject
            {
                ["api_key"] = _aiDataProvider.AzureGPT4Configuration.ApiKey,
                ["call_id"] = callId,
                ["run_id"] = _currentRunId,
                ["thread_id"] = aiData.threadId,
                ["assistant_id"] = aiData.assistantId,
                ["voice_id"] = aiData.voiceId,
                ["message"] = message,
                ["language"] = aiData.language
            };
        }

        private JObject CreateParametersForIlustrationsPresentation(string callId, string topic)
        {
            var aiData = _characterComponent.SessionData;
            var message = CreateMessageForIllustrationsPresentation(topic);

            return new JObject
            {
                ["api_key"] = _aiDataProvider.AzureGPT4Configuration.ApiKey,
                ["call_id"] = callId,
                ["run_id"] = _currentRunId,
                ["thread_id"] = aiData.threadId,
                ["assistant_id"] = aiData.assistantId,
                ["voice_id"] = aiData.voiceId,
                ["message"] = message,
                ["language"] = aiData.language
            };
        }

        /// <summary>
        /// The message is "The topic: " plus the topic, followed by the recent transcript when
        /// there is one.
        /// </summary>
        private string CreateMessageForBulletPointPresentation(string topic)
        {
            var builder = new StringBuilder("The topic: " + topic);

            BuildTranscript(builder, "context", PRESENTATION_CONTEXT_SIZE);

            return builder.ToString();
        }

        /// <summary>
        /// Returns an empty string when the character has no illustrations; the request is still
        /// sent with that empty message.
        /// </summary>
        private string CreateMessageForIllustrationsPresentation(string topic)
        {
            var builder = new StringBuilder("The topic: " + topic);

            BuildTranscript(builder, "context", PRESENTATION_CONTEXT_SIZE);

            if (!BuildTextContainingImageUrls(builder))
            {
                return string.Empty;
            }

            return builder.ToString();
        }

        /// <summary>
        /// Appends one block per illustration; for one item titled T this gives "title:
        /// T\ndescription: D\nurl: U\n\n". It returns false, appending nothing, when the list is
        /// null or empty.
        /// </summary>
        private bool BuildTextContainingImageUrls(StringBuilder builder)
        {
            var presentation = _characterComponent.CharacterData.characterContent.presentation;

            if (presentation.illustrations.IsNullOrEmpty())
            {
                return false;
            }

            builder.Append("\nThe text containing urls: \n\n");
            for (var i = 0; i < presentation.illustrations.Count; i++)
            {
                var illustration = presentation.illustrations[i];
                builder.Append("title: " + illustration.title + "\n");
                builder.Append("description: " + illustration.description + "\n");
                builder.Append("url: " + illustration.url + "\n\n");
            }

            return true;
        }

        /// <summary>
        /// Appends recent chat history under a heading named by prefix, one "userName:text" line
        /// per message. For example, two messages give "\nThe context:\nuser:Hi\nbot:Hello\n". With
        /// no messages nothing is appended, which lets callers detect an empty transcript by the
        /// builder's length. The message board is queried with 1 and size for the conversation's
        /// chat user.
        /// </summary>
        private void BuildTranscript(StringBuilder builder, string prefix, int size)
        {
            var user = _characterComponent.ConversationBehaviour.ChatUser;
            var history = _chatProvider.MessageBoard.GetAIMessages(user, 1, size);

            if (history.Count == 0) return;

            builder.Append("\nThe " + prefix + ":\n");
            for (var i = 0; i < history.Count; i++)
            {
                var message = history[i];
                var text = message.user.userName + ":" + message.text;
                builder.Append(text);
                builder.Append('\n');
            }
        }

        #endregion

        #region Email Methods

        /// <summary>
        /// Builds the mail request at once, so the transcript is captured when the action arrives.
        /// It then starts the handle for the use case, and identity and run fields are added later,
        /// after the readiness wait. An unknown use case builds the parameters and drops them
        /// without a log.
        /// </summary>
        private void OnEmailActionReceived(JObject call)
        {
            if (!call.TryGetValue("id", out var callId))
            {
                Debug.LogWarning($"Could not find 'id' in call: {call}");
                return;
            }

            if (!call.TryGetValue("arguments", out var arguments) || arguments is not JObject args)
            {
                Debug.LogWarning($"Could not find 'arguments' in call: {call}");
                return;
            }

            // Defaults for a call that omits application or output-format. Only the work-items use
            // case has defaults, so other use cases send null for an omitted value.
            var applicationLists = new Dictionary<string, string>
            {
                [CharacterMailUseCase.workItems] = "jira"
            };

            var outputFormatLists = new Dictionary<string, string>
            {
                [CharacterMailUseCase.workItems] = ".csv"
            };

            var useCaseField = args["use-case"];
            var useCase = useCaseField?.ToString();

            if (string.IsNullOrEmpty(useCase))
            {
                Debug.LogError($"Required argument 'use-case' was missing or empty in call: {call}");
                return;
            }

            var applicationField = args["application"];
            // A value given in the call takes precedence over the default.
            var application = applicationField?.ToString() ?? applicationLists.GetValueOrDefault(useCase);

            var outputFormatField = args["output-format"];
            var outputFormat = outputFormatField?.ToString() ?? outputFormatLists.GetValueOrDefault(useCase);

            // Optional address; when given, AddDetailsToMailRequestParameters uses it in place of
            // the user's own address.
            var emailAddressField = args["email-address"];
            var emailAddress = emailAddressField?.ToString();

            // callId is the token taken from the call, copied in without conversion.
            var parameters = new JObject
            {
                ["call_id"] = callId,
                ["application"] = application,
                ["output_format"] = outputFormat
            };

            AddTranscriptToMailRequestParameters(parameters);
            AddDetailsToMailRequestParameters(parameters, emailAddress);

            if (useCase == CharacterMailUseCase.workItems)
            {
                _waitingToMailWorkItems.Start(parameters, destroyCancellationToken);
                return;
            }

            if (useCase == CharacterMailUseCase.summary)
            {
                _waitingToMailSummary.Start(parameters, destroyCancellationToken);
                return;
            }

            if (useCase == CharacterMailUseCase.brochure)
            {
                _waitingToMailBrochure.Start(parameters, destroyCancellationToken);
                return;
            }
        }

        /// <summary>
        /// Logs the mail outcome. The text says "no specific application" or "no specific format"
        /// when those keys are absent, and output is read as a boolean through JValueUtility.
        /// </summary>
        private void OnEmailOutputReceived(JObject data)
        {
            var application = data["application"]?.ToString();
            var format = data["format"]?.ToString();
            var success = JValueUtility.BoolValue(data["output"]);

            var appString = application == null ? "no specific application" : "application " + application;
            var formatString = format == null ? "no specific format" : "format " + format;

            if (success)
            {
                Debug.Log("Successfully sent email for " + appString + " with " + formatString);
                return;
            }

            Debug.LogError("Failed to send email for " + appString + " with " + formatString);
        }

        /// <summary>
        /// The transcript key is left out entirely when there is no history, rather than sent
        /// empty.
        /// </summary>
        private void AddTranscriptToMailRequestParameters(JObject parameters)
        {
            var builder = new StringBuilder();

            BuildTranscript(builder, "transcript", EMAIL_CONTEXT_SIZE);

            if (builder.Length > 0)
            {
                parameters["transcript"] = builder.ToString();
            }
        }

        /// <summary>
        /// Adds a nested mail_details object. The recipient is the address from the call if given,
        /// otherwise the platform user's email, passed through GetEmailInCaseOfDevelopmentUser.
        /// template_url and from_email are added only when the character's mail settings define
        /// them.
        /// </summary>
        private void AddDetailsToMailRequestParameters(JObject parameters, string emailAddress)
        {
            var userData = _platformDataProvider.GetUserData();
            var characterData = _characterComponent.CharacterData.characterContent;

            // ?? only covers a missing argument; when none is given, the user data must hold an
            // "email" entry.
            var userEmail = emailAddress ?? userData["email"].ToString();
            var userName = userData["name"].ToString();
            var characterName = characterData.name;

            var details = new JObject
            {
                ["user_email"] = GetEmailInCaseOfDevelopmentUser(userEmail),
                ["user_name"] = userName,
                ["assistant_name"] = characterName,
            };

            if (!string.IsNullOrEmpty(characterData.mail.templateUrl))
            {
                details["template_url"] = characterData.mail.templateUrl;
            }

            if (!string.IsNullOrEmpty(characterData.mail.customSender))
            {
                details["from_email"] = characterData.mail.customSender;
            }

            parameters["mail_details"] = details;
        }

        /// <summary>
        /// The three mail methods differ only in endpoint path, API call and log text. JObject.Add
        /// throws on a key that already exists, so each parameters object must be fresh and free of
        /// these keys, as OnEmailActionReceived builds it.
        /// </summary>
        private async UniTask WaitAndMailWorkItemsAsync(JObject parameters, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                await UniTask.WaitUntil(_characterComponent.ConversationBehaviour, GetConversationBehaviourIsReady, cancellationToken: cancellationToken);

                var url = _platformDataProvider.GetUserData()["streaming_api_url"] + "actions/mail/work-items";

                var aiData = _characterComponent.SessionData;
                parameters.Add("api_key", _aiDataProvider.AzureGPT4Configuration.ApiKey);
                parameters.Add("run_id", _currentRunId);
                parameters.Add("thread_id", aiData.threadId);
                parameters.Add("assistant_id", aiData.assistantId);
                parameters.Add("voice_id", aiData.voiceId);
                parameters.Add("language", aiData.language);

                await AICharacterAPI.CreateWorkItemEmailAsync(url, parameters, cancellationToken);
            }
            catch (System.OperationCanceledException)
            {
                // Ignore
            }
            catch (System.Exception e)
            {
                Debug.LogError($"Error while sending contextual work item email: {e}");
            }
        }

        private async UniTask WaitAndMailSummaryAsync(JObject parameters, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                await UniTask.WaitUntil(_characterComponent.ConversationBehaviour, GetConversationBehaviourIsReady, cancellationToken: cancellationToken);

                var url = _platformDataProvider.GetUserData()["streaming_api_url"] + "actions/mail/conversation-summary";

                var aiData = _characterComponent.SessionData;
                parameters.Add("api_key", _aiDataProvider.AzureGPT4Configuration.ApiKey);
                parameters.Add("run_id", _currentRunId);
                parameters.Add("thread_id", aiData.threadId);
                parameters.Add("assistant_id", aiData.assistantId);
                parameters.Add("voice_id", aiData.voiceId);
                parameters.Add("language", aiData.language);

                await AICharacterAPI.CreateSummaryMailAsync(url, parameters, cancellationToken);
            }
            catch (System.OperationCanceledException)
            {
                // Ignore
            }
            catch (System.Exception e)
            {
                Debug.LogError($"Error while sending contextual summary email: {e}");
            }
        }

        private async UniTask WaitAndMailBrochureAsync(JObject parameters, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                await UniTask.WaitUntil(_characterComponent.ConversationBehaviour, GetConversationBehaviourIsReady, cancellationToken: cancellationToken);

                var url = _platformDataProvider.GetUserData()["streaming_api_url"] + "actions/mail/echo-brochure";

                var aiData = _characterComponent.SessionData;
                parameters.Add("api_key", _aiDataProvider.AzureGPT4Configuration.ApiKey);
                parameters.Add("run_id", _currentRunId);
                parameters.Add("thread_id", aiData.threadId);
                parameters.Add("assistant_id", aiData.assistantId);
                parameters.Add("voice_id", aiData.voiceId);
                parameters.Add("language", aiData.language);

                await AICharacterAPI.CreateBrochureMailAsync(url, parameters, cancellationToken);
            }
            catch (System.OperationCanceledException)
            {
                // Ignore
            }
            catch (System.Exception e)
            {
                Debug.LogError($"Error while sending contextual brochure email: {e}");
            }
        }

        /// <summary>
        /// Redirects one fixed address, and any address ending in either of two domain suffixes, to
        /// a single fixed address; every other address is returned unchanged. The check runs on the
        /// final recipient, including one supplied in the call.
        /// </summary>
        private static string GetEmailInCaseOfDevelopmentUser(string userEmail)
        {
            if (userEmail == "test.account@mail.example")
            {
                return "development@studio.example";
            }

            if (userEmail.EndsWith("@dev.studio.example") || userEmail.EndsWith("@prod.studio.example"))
            {
                return "development@studio.example";
            }

            return userEmail;
        }

        #endregion

        #region Illustration Methods

        /// <summary>
        /// Answers a visualization call by looking up a character illustration by title, and always
        /// submits a tool output so the run gets an answer even when the lookup fails. It sends "No
        /// visualizations found" when the title is missing or unmatched, and otherwise sends the
        /// illustration's description with its title and url.
        /// </summary>
        private void OnVisualizationActionReceived(JObject call)
        {
            if (!call.TryGetValue("id", out var callId))
            {
                Debug.LogWarning($"Could not find 'id' in call: {call}");
                return;
            }

            if (!call.TryGetValue("arguments", out var arguments) || arguments is not JObject args)
            {
                Debug.LogWarning($"Could not find 'arguments' in call: {call}");
                return;
            }

            var titleField = args["title"];
            var title = titleField?.ToString();
            var parameters = new JObject
            {
                ["call_id"] = callId,
            };

            if (string.IsNullOrEmpty(title))
            {
                Debug.LogError($"Required argument 'title' was missing or empty in call: {call}");
                parameters["tool_output"] = "No visualizations found";
            }
            else
            {
                // Exact, case-sensitive match on title; the first match is used.
                var illustration = _characterComponent.CharacterData.characterContent.presentation.illustrations.Find(i => i.title == title);

                // A result of Find with an empty title counts as no match.
                if (string.IsNullOrEmpty(illustration.title))
                {
                    Debug.LogError($"Could not find illustration with title {title}.");
                    parameters["tool_output"] = "No visualizations found";
                }
                else
                {
                    parameters["tool_output"] = illustration.description;
                    parameters["title"] = illustration.title;
                    parameters["url"] = illustration.url;
                }
            }

            // Started on every path that gets past the id and arguments checks, including the ones
            // that found nothing.
            _submittingVisualizationToolOutput.Start(parameters, destroyCancellationToken);
        }

        /// <summary>
        /// Without a title, only the tool output is submitted. With one, the viewer is prepared,
        /// the output is submitted, then the illustration URL is shown. SumbitToolOutputAsync
        /// catches its own errors and cancellation, so SetupPresentation is reached even when
        /// submission did not complete.
        /// </summary>
        private async UniTask SubmitToolOutputForVisualizationAsync(JObject parameters, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                var title = parameters["title"]?.ToString();

                if (string.IsNullOrEmpty(title))
                {
                    await SumbitToolOutputAsync(parameters, cancellationToken);
                    return;
                }

                _presentationProvider.PresentationViewer.PreparePresentation(CharacterPresentationFormat.illustrations, title);

                await SumbitToolOutputAsync(parameters, cancellationToken);

                var url = parameters["url"].ToString();

                _presentationProvider.PresentationViewer.SetupPresentation(CharacterPresentationFormat.illustrations, url);
            }
            catch (System.OperationCanceledException)
            {
                // Ignore
            }
            catch (System.Exception e)
            {
                Debug.LogError($"Error while submitting tool output for visualization: {e}");
            }
        }

        /// <summary>
        /// Posts a tool output to the thread_run endpoint after adding the same identity and run
        /// fields as the other requests; only the visualization path calls it.
        /// </summary>
        private async UniTask SumbitToolOutputAsync(JObject parameters, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                var url = _platformDataProvider.GetUserData()["streaming_api_url"] + "thread_run/tool_output";

                var aiData = _characterComponent.SessionData;
                parameters.Add("api_key", _aiDataProvider.AzureGPT4Configuration.ApiKey);
                parameters.Add("run_id", _currentRunId);
                parameters.Add("thread_id", aiData.threadId);
                parameters.Add("assistant_id", aiData.assistantId);
                parameters.Add("voice_id", aiData.voiceId);
                parameters.Add("language", aiData.language);

                await AICharacterAPI.SubmitToolOutputAsync(url, parameters, cancellationToken);
            }
            catch (System.OperationCanceledException)
            {
                // Ignore
            }
            catch (System.Exception e)
            {
                Debug.LogError($"Error while submitting tool output: {e}");
            }
        }

        #endregion

        #region WebSearch Methods

        private void OnWebSearchActionReceived(JObject call)
        {
            if (!call.TryGetValue("id", out var callId))
            {
                Debug.LogWarning($"Could not find 'id' in call: {call}");
                return;
            }

            if (!call.TryGetValue("arguments", out var arguments) || arguments is not JObject args)
            {
                Debug.LogWarning($"Could not find 'arguments' in call: {call}");
                return;
            }

            // query must be present and non-empty as text. The original token, not its string
            // form, is sent on, so a non-string query keeps its JSON type.
            if (!args.TryGetValue("query", out var queryField) || string.IsNullOrEmpty(queryField.ToString()))
            {
                Debug.LogError($"Required argument 'query' was missing or empty in call: {call}");
                return;
            }

            var parameters = new JObject
            {
                ["call_id"] = callId,
                ["query"] = queryField
            };

            _waitingToSearchWeb.Start(parameters, destroyCancellationToken);
        }

        /// <summary>
        /// Waits for readiness, then posts the query with identity and run fields to the web search
        /// endpoint.
        /// </summary>
        private async UniTask WaitAndSearchWebAsync(JObject parameters, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                await UniTask.WaitUntil(_characterComponent.ConversationBehaviour, GetConversationBehaviourIsReady, cancellationToken: cancellationToken);

                var url = _platformDataProvider.GetUserData()["streaming_api_url"] + "actions/web/search";

                var aiData = _characterComponent.SessionData;
                parameters.Add("api_key", _aiDataProvider.AzureGPT4Configuration.ApiKey);
                parameters.Add("run_id", _currentRunId);
                parameters.Add("thread_id", aiData.threadId);
                parameters.Add("assistant_id", aiData.assistantId);
                parameters.Add("voice_id", aiData.voiceId);
                parameters.Add("language", aiData.language);

                await AICharacterAPI.RequestWebSearchAsync(url, parameters, cancellationToken);
            }
            catch (System.OperationCanceledException)
            {
                // Ignore
            }
            catch (System.Exception e)
            {
                Debug.LogError($"Error while waiting and searching the web: {e}");
            }
        }

        #endregion

        #region Callback Receiver Interface

        /// <summary>
        /// Ready means the full response has been processed and no action setup feedback is being
        /// given. Every handle except the visualization one polls this before sending.
        /// </summary>
        static private bool GetConversationBehaviourIsReady(AIConversationBehaviour behaviour)
        {
            return behaviour.CompleteResponseProcessed && !behaviour.GivingActionSetupFeedback;
        }

        #endregion
    }
}
