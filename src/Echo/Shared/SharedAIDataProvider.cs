/*
 * Sets up a development AI character for standalone play and serves the voice, limit and
 * localized-string lookups of IAIDataProvider. Start checks the editor login and builds an Azure
 * GPT-4 OpenAI client and an ElevenLabs client. InitializeAsync then downloads voice data, fetches
 * or creates an assistant and a thread whose IDs persist in PlayerPrefs, and finds the scene
 * object tagged "AI". It initializes that character and passes it to the player's conversation
 * behaviour. Voice data has to load before the assistant is built, because the build reads the
 * character's language from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ElevenLabs;
using ElevenLabs.Voices;
using Echo.AI;
using Echo.AI.Standalone;
using Echo.Scenario;
using Echo.Shared.AI;
using Echo.Shared.Api;
using Echo.Shared.Settings;
using Echo.Generated;
using Newtonsoft.Json;
using OpenAI;
using OpenAI.Assistants;
using OpenAI.Threads;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using Voice = ElevenLabs.Voices.Voice;

namespace Echo.Shared
{
	public class StandaloneAIDataProvider : MonoBehaviour, IAIDataProvider
	{
		[Header("Scene References")]
		[SerializeField] 
		private StandalonePlayerConversationBehaviour _player;

		[Header("Project References")]
		[SerializeField]
		private AssistantSettings _baseAssistantSettings;
		[SerializeField] 
		private EditorUserLogin _login;
		
		[Header("Settings")]
		[SerializeField]
		private bool _allowPresentation = false;
		[SerializeField]
		private bool _allowMail = false;
		
		/// <summary>
		/// When true, GetOrCreateAssistantAsync ignores the stored ID and creates a new assistant,
		/// then overwrites the stored ID.
		/// </summary>
		[SerializeField, Tooltip("Start with a new assistant each play mode or continue with the existing one. Only use if you make changes to the assistant settings.")] 
		private bool _refreshAssistant;
		/// <summary>
		/// When true, GetOrCreateThreadAsync ignores the stored ID and creates a new thread, so
		/// earlier conversation history is not reused.
		/// </summary>
		[SerializeField, Tooltip("Start with a new thread each play mode or continue with the existing one to keep conversation history.")]
		private bool _refreshThread;

		[Header("Localization")]
		[SerializeField] private LocalizedStringGroup _localizedStrings;

		/// <summary>
		/// PlayerPrefs keys that keep the assistant and thread IDs between play sessions, so later
		/// runs retrieve the same remote objects instead of creating new ones.
		/// </summary>
		private const string DEVELOPMENT_ASSISTANT_ID_PLAYER_PREF_KEY = "development_assistant_id";
		private const string DEVELOPMENT_THREAD_ID_PLAYER_PREF_KEY = "development_thread_id";

		/// <summary>
		/// One shared instance that CreateBaseAssistantBuild and FindAndInitializeAICharacter both
		/// change (language, name, voiceIdentifier), so values written by an earlier call are
		/// visible to later ones.
		/// </summary>
		private readonly AICharacterContent DevelopmentCharacterContent = new()
		{
			name = "Test Assistant",
			personality = AICharacterPersonality.Default,
			backstory = string.Empty,
			language = "en",
			presentation = new AICharacterPresentation
			{
				illustrations = new List<AICharacterIllustration>
				{
					new()
                    {
						title = "Plant reproduction",
						description= "An illustration showing the process of plant reproduction, including pollination and seed dispersal.",
						url = "https://bpb-us-e1.wpmucdn.com/sites.gatech.edu/dist/6/1810/files/2017/05/Angiosperm_life_cycle_diagram-en.png"
					},
					new()
                    {
						title = "Types Of Dragons in the Dungeons And Dragons universe",
						description= "This image is a visual guide to the classic Dungeons & Dragons dragon families, split into two major groups:\n- Chromatic Dragons (colored)\n and Metallic Dragons (shiny metal)",
						url = "https://i.pinimg.com/736x/bd/55/55/bd55555ff5df9789a40059bf5ec572b4.jpg"
					}
				}
			}
		};
		
		/// <summary>
		/// Scenario used for assistant creation; it holds an empty interactables list and nothing
		/// else is set.
		/// </summary>
		private readonly ScenarioData DevelopmentScenario = new() { scenarioContent = new ScenarioContent { interactables = new List<InteractableData>() } };
		private readonly CreateOrModifyAssistantOptions CreationOptions = CreateOrModifyAssistantOptions.Empty;

		/// <summary>
		/// Null until DownloadVoiceDataAsync completes, and still null if that download fails;
		/// lookups then return default.
		/// </summary>
		private AICharacterVoice[] _loadedVoiceData;

		/// <summary>
		/// Set once the assistant and thread are ready, before the scene character is found, so it
		/// can be true even if character setup then fails.
		/// </summary>
		public bool Initialized { get; private set; }
		public ElevenLabsClient ElevenLabsClient { get; private set; }
		public OpenAIClient AzureGPT4Client { get; private set; }
		public OpenAIClient OpenAIClient { get; }
		public OpenAIConfiguration AzureGPT4Configuration { get; private set; }

		private void Start()
		{
			// Without a login no clients are created and initialization never starts.
			if (!_login.LoggedIn)
			{
				Debug.LogError("Could not start SharedAIDataProvider because user is not logged in.");
				return;
			}
			
			AzureGPT4Configuration = Resources.Load<OpenAIConfiguration>("OpenAIConfiguration-GPT4");
			AzureGPT4Client = new OpenAIClient(AzureGPT4Configuration);
			// The ElevenLabs key comes from the logged-in user's organization content rather than
			// from a local asset.
			var elevenLabsAuthentication = new ElevenLabsAuthentication(_login.GetOrganizationContent().elevenLabsKey);
			ElevenLabsClient = new ElevenLabsClient(elevenLabsAuthentication);
			
			// With this flag combination Start returns after the clients exist, and
			// InitializeAsync is not called.
			if (_refreshAssistant && !_refreshThread)
			{
				Debug.LogWarning("Cannot refresh assistant without refreshing thread as well, because the thread is linked to the assistant. Enabling thread refresh.");
				return;
			}
			
			// Not awaited, because Start is synchronous; InitializeAsync catches and logs its own
			// exceptions.
			InitializeAsync();
		}

		[ContextMenu("DeleteCache")]
		public void DeleteCache()
		{
		}

		public async Task InitializeAsync()
		{
			try
			{
				Debug.Log("Loading Voice data...");
				
				// Must come first: CreateBaseAssistantBuild and FindAndInitializeAICharacter read
				// the voice language from _loadedVoiceData.
				_loadedVoiceData = await DownloadVoiceDataAsync();
				
				Debug.Log("Loaded voice data. Setting up assistant and thread...");
				
				var assistant = await GetOrCreateAssistantAsync();
				// The thread is created from the assistant's tool resources, so the assistant has
				// to exist first.
				var thread = await GetOrCreateThreadAsync(assistant);

				Debug.Log("Thread and assistant loaded... Initializing AI character...");
				Initialized = true;
				
				// Yields once, so the scene lookup and character setup run in a later continuation
				// instead of straight after the awaits.
				await Task.Yield();
				
				var character = FindAndInitializeAICharacter(assistant, thread, DevelopmentCharacterContent);

				// Null means no tagged object or invalid session data; both cases have already
				// logged an error.
				if (character == null)
				{
					return;
				}
				Debug.Log("Initialized AI character successfully. Setting up conversation...");

				_player.SetupConversationWithAI(character);
			}
			catch (Exception e)
			{
				Debug.LogError($"Exception occurred while initializing AI character: {e}");
			}
		}

		private async Task<AssistantResponse> GetOrCreateAssistantAsync()
		{
			Debug.Log("Retrieving or creating development assistant...");
			
			// GetString returns the null default when the key is missing. For example, the first
			// run finds no key and creates an assistant, stores its ID, and the next run retrieves
			// it.
			var assistantId = _refreshAssistant ? null : PlayerPrefs.GetString(DEVELOPMENT_ASSISTANT_ID_PLAYER_PREF_KEY, null);

			AssistantResponse assistant;
			if (string.IsNullOrEmpty(assistantId))
			{
				Debug.Log("No assistant info found. Creating new development assistant...");
					
				var request = CreateBaseAssistantBuild("test_assistant", DevelopmentScenario, DevelopmentCharacterContent, CreationOptions).Build();
				assistant = await AzureGPT4Client.AssistantsEndpoint.CreateAssistantAsync(request);
					
				Debug.Log($"Created development assistant with ID: {assistant.Id}");
				
				PlayerPrefs.SetString(DEVELOPMENT_ASSISTANT_ID_PLAYER_PREF_KEY, assistant.Id);
			}
			else
			{
				Debug.Log($"Assistant info found. Loading existing development assistant with ID: {assistantId}");
					
				assistant = await AzureGPT4Client.AssistantsEndpoint.RetrieveAssistantAsync(assistantId, destroyCancellationToken);
			}

			return assistant;
		}

		private async Task<ThreadResponse> GetOrCreateThreadAsync(AssistantResponse assistant)
		{
			Debug.Log("Retrieving or creating development thread...");
			
			var threadId = _refreshThread ? null : PlayerPrefs.GetString(DEVELOPMENT_THREAD_ID_PLAYER_PREF_KEY, null);

			ThreadResponse thread;
			
			if (string.IsNullOrEmpty(threadId))
			{
				Debug.Log("No thread info found. Creating new development thread...");
				
				// The thread takes the assistant's tool resources, so both share the same attached
				// tools and files.
				var request = new CreateThreadRequest(toolResources: assistant.ToolResources);
				
				thread = await AzureGPT4Client.ThreadsEndpoint.CreateThreadAsync(request, destroyCancellationToken);
				
				Debug.Log($"Created development thread with ID: {thread.Id}");
				
				PlayerPrefs.SetString(DEVELOPMENT_THREAD_ID_PLAYER_PREF_KEY, thread.Id);
			}
			else
			{
				Debug.Log($"Thread info found. Loading existing development thread with ID: {threadId}");
				
				// Cancelled through destroyCancellationToken if this component is destroyed while
				// the request is pending.
				thread = await AzureGPT4Client.ThreadsEndpoint.RetrieveThreadAsync(threadId, destroyCancellationToken);
			}
			
			return thread;
		}

		private AILocalCharacterComponent FindAndInitializeAICharacter(AssistantResponse assistant, ThreadResponse thread, AICharacterContent content)
		{
			// Only the first object returned for the "AI" tag is used; if several exist, which one
			// comes first is not specified.
			var aiGameObject = GameObject.FindGameObjectsWithTag("AI").FirstOrDefault();
			if (aiGameObject == null)
			{
				Debug.LogError("The standalone character not found in scene with AI tag.");
				return null;
			}
			
			var explorer = aiGameObject.GetComponent<StandaloneCharacterComponent>();
			
			var voiceIdentifier = explorer.VoiceIdentifier;
			if (!string.IsNullOrEmpty(voiceIdentifier))
			{
				var voiceData = GetLoadedVoiceDataById(voiceIdentifier);
				// A matching voice with a non-empty language overrides the content language; for
				// example "en" becomes "de" if the voice lists "de".
				if (!string.IsNullOrEmpty(voiceData.language))
				{
					content.language = voiceData.language;
				}
			}

			var sessionData = new AICharacterSessionData
			{
				characterName = explorer.DisplayName,
				assistantId = assistant.Id,
				threadId = thread.Id,
				voiceId = explorer.VoiceIdentifier,
				language = content.language
			};
			
			// Stops before content is changed any further, so an invalid session leaves the name
			// and voice identifier untouched.
			if (!sessionData.IsValid())
			{
				Debug.LogError($"Loaded invalid session data {sessionData}.");
				return null;
			}
			
			content.name = explorer.DisplayName;
			content.voiceIdentifier = sessionData.voiceId;
				
			var localData = new AICharacterData()
			{
				assistantIdentifier = assistant.Id,
				characterIdentifier = Guid.NewGuid().ToString("N"), // Unique identifier
				characterContent = content,
			};
			// The character receives the assistant, its local data and the session IDs together;
			// it is returned as the conversation partner.
			explorer.OnLocalInstantiate(assistant, localData, sessionData);
			
			return explorer;
		}

		private async Task<AICharacterVoice[]> DownloadVoiceDataAsync()
		{
			// The endpoint name is appended directly, so api_url must already end with a path
			// separator.
			var request = $"{_login.api_url}GetAICharacterVoices";
			
			var credentials = new EditorUserLogin.DatabaseCredentials(_login);
			var credentialsJson = JsonConvert.SerializeObject(credentials);
			var credentialBytes = System.Text.Encoding.UTF8.GetBytes(credentialsJson);

			// The empty form only creates the POST request; the upload handler is then replaced so
			// the body is the raw JSON credentials.
			using var www = UnityWebRequest.Post(request, new WWWForm());
			www.uploadHandler = new UploadHandlerRaw(credentialBytes);
			www.SetRequestHeader("Ocp-Apim-Subscription-Key", _login.api_subscription_key);
			
			await www.SendWebRequest();

			// Failure returns null instead of throwing, so InitializeAsync continues without voice
			// data and the language lookups fall back to default.
			if (www.result != UnityWebRequest.Result.Success)
			{
				Debug.LogError($"[SharedAIDataProvider] Failed retrieving AI character voices: {www.error}");
				return null;
			}
			
			Debug.Log("[SharedAIDataProvider] Successfully downloaded AI character voices");
			
			var result = www.downloadHandler.text;
			// The response body is decrypted before it is parsed as a JSON array of voices.
			var decryptedResult = EncryptionUtility.DecryptString(result);
				
			var voices = JsonConvert.DeserializeObject<AICharacterVoice[]>(decryptedResult);
			return voices;
		}
		
		public Voice GetLoadedVoiceById(string voiceId)
		{
			return null;
		}

		public async Task<Voice> LoadVoiceByIdAsync(string voiceId)
		{
			try
			{
				var showSharedVoices = true;

				// Any exception from the ElevenLabs call is logged and turned into a null result.
				var voice = await ElevenLabsClient.VoicesEndpoint.GetVoiceAsync(voiceId, showSharedVoices);
				
				Debug.Log($"[AISystem] Loaded voice with id {voiceId}");

				return voice;
			}
			catch (Exception e)
			{
				Debug.LogError($"[AISystem] Failed to load voice with id {voiceId}: {e.Message}");
				return null;
			}
		}

		/// <summary>
		/// Linear search that returns the first voice whose identifier matches, or default when
		/// none matches or nothing has loaded.
		/// </summary>
		public AICharacterVoice GetLoadedVoiceDataById(string voiceIdentifier)
		{
			if (_loadedVoiceData == null)
			{
				return default;
			}
			
			return _loadedVoiceData.FirstOrDefault(v => v.voiceIdentifier == voiceIdentifier);
		}

		/// <summary>
		/// Always false here, so no daily limit applies in standalone play.
		/// </summary>
		public bool GetHasReachedDailyAIInteractionLimit()
		{
			return false;
		}
		
		public DateTime GetInteractionRefreshTime()
		{
			// Midnight at the start of the next local day, whatever time it is called.
			return DateTime.Today.AddDays(1);
		}

		public ILocalizedString GetLocalizedResponseString(LocalizedAIResponse response)
		{
			// Maps each response kind to its entry in the localized string group; any other value
			// throws ArgumentOutOfRangeException.
			return response switch
            {
                LocalizedAIResponse.LATE_RESPONSE => new UnityLocalizedString(_localizedStrings[GroupedLocalizedString.ECHO_AI_LATE_RESPONSE_MESSAGE]),
                LocalizedAIResponse.TIMEOUT_RESPONSE => new UnityLocalizedString(_localizedStrings[GroupedLocalizedString.ECHO_AI_RESPONSE_TIMEOUT_MESSAGE]),
                LocalizedAIResponse.INTERACTION_LIMIT_REACHED_RESPONSE => new UnityLocalizedString(_localizedStrings[GroupedLocalizedString.EXPLORE_AI_DAILY_INTERACTION_LIMIT_REACHED_MESSAGE]),
                LocalizedAIResponse.INTERACTION_LIMIT_WAIT_TIME_RESPONSE => new UnityLocalizedString(_localizedStrings[GroupedLocalizedString.EXPLORE_AI_DAILY_INTERACTION_LIMIT_REACHED_WAIT_TIME]),
                LocalizedAIResponse.PRESENTATION_SETUP_RESPONSE => new UnityLocalizedString(_localizedStrings[GroupedLocalizedString.ECHO_AI_PRESENTATION_SETUP_MESSAGE]),
                LocalizedAIResponse.MAIL_PREPARATION_REPSONSE => new UnityLocalizedString(_localizedStrings[GroupedLocalizedString.ECHO_AI_MAIL_PREPARATION_MESSAGE]),
                _ => throw new ArgumentOutOfRangeException(nameof(response), response, null)
			};
		}
		
		/// <summary>
		/// Repeats the tagged-character lookup and writes its language and display name into
		/// content before chaining builder steps. A missing character yields null, which the caller
		/// passes straight to Build.
		/// </summary>
		private AssistantBuilder CreateBaseAssistantBuild(string assistantName, ScenarioData scenario, AICharacterContent content, CreateOrModifyAssistantOptions options)
		{
			// find first gameobject with ai tag
			var aiGameObject = GameObject.FindGameObjectsWithTag("AI").FirstOrDefault();
			if (aiGameObject == null)
			{
				Debug.LogError("The standalone character not found in scene with AI tag.");
				return null;
			}
			
			var explorer = aiGameObject.GetComponent<StandaloneCharacterComponent>();
			
			var voiceIdentifier = explorer.VoiceIdentifier;
			
			if (!string.IsNullOrEmpty(voiceIdentifier))
			{
				var voiceData = GetLoadedVoiceDataById(voiceIdentifier);
				if (!string.IsNullOrEmpty(voiceData.language))
				{
					content.language = voiceData.language;
				}
			}
			
			content.name = explorer.DisplayName;
			
			var builder = new AssistantBuilder(assistantName, _baseAssistantSettings)
				.SetName(content.name)
				.SetPersonality(content.personality);
			
			builder
				.SetBackstory(content.backstory, content.language);
			
			// The vector store is set only when the content is PRE_TRAINED and the options ask for
			// it; the empty options used here decide the second part.
			if (content.preset == AIPreset.PRE_TRAINED && options.usesVectorStore)
			{
				builder.SetVectorStoreUsage(options.files);
			}
				
			// The presentation and mail functions are added only when their inspector flags are
			// enabled.
			if (_allowPresentation)
			{
				builder.AddPresentationFunction();
			}
			if (_allowMail)
			{
				builder.AddMailFunction();
			}

			if (scenario.HasInteractables())
			{
				builder.SetAllActionTypes();
			}
			
			// At the moment there is no preferred scenario or no scenario at all, and the whole scenario is given to the explorer.
			if (scenario.scenarioContent.meta.subscription != SubscriptionTier.INDIVIDUAL && scenario.HasInteractables())
			{
				builder.SetScenarioKnowledge(scenario);
			}
			
			// SCENARIO uses the scenario's interactables, MODEL filters the options data by the
			// scenario's model identifier, and ALL passes every option entry; other values add no
			// interactable knowledge.
			switch (content.knowledgeType)
			{
				case InteractableKnowledgeType.SCENARIO:
				{
					builder.SetInteractableKnowledge(content.knowledgeType, scenario.scenarioContent.interactables);
					break;
				}
				case InteractableKnowledgeType.MODEL:
				{
					var data = InteractableUtility.GetInteractableDataForModel(scenario.modelIdentifier, options.interactableData);
					builder.SetInteractableKnowledge(content.knowledgeType, data);
					break;
				}
				case InteractableKnowledgeType.ALL:
				{
					builder.SetInteractableKnowledge(content.knowledgeType, options.interactableData);
					break;
				}
			}

			// The language is applied last, after the backstory, using the value the voice data
			// may have overridden above.
			builder.SetLanguage(content.language);
			
			return builder;
		}
	}
}
