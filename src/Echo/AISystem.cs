/*
 * Manages the AI side of the app: OpenAI assistants and threads through AzureGPT4Client, and
 * ElevenLabs voices through ElevenLabsClient. Scenario characters become assistants built by
 * CreateBaseAssistantBuild and named by FormatAssistantName, and that name's suffix is how
 * GetLoadedAssistantByCharacterId later finds them in the shared _loadedAssistants list. Each
 * session then gets one thread per character, and thread ids are recorded in PlayerPrefs so
 * leftovers can be deleted later. Voice data arrives as encrypted JSON from a web request or as
 * plain JSON from the per-user file cache, and must be loaded before InitializeElevenLabsAsync for
 * its voices to be prefetched. Most operations check the InitializedOpenAI or
 * InitializedElevenLabs flag first, and logging out clears loaded state and both flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Echo.AI;
using Echo.Generated;
using Echo.Networking;
using Echo.Platform.Systems;
using Echo.Scenario;
using Echo.Shared;
using Echo.Shared.AI;
using Echo.Shared.Api;
using Echo.Shared.Settings;
using ElevenLabs;
using ElevenLabs.TextToSpeech;
using ElevenLabs.Voices;
using Newtonsoft.Json;
using OpenAI;
using OpenAI.Assistants;
using OpenAI.Chat;
using OpenAI.Threads;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Pool;
using UnityEngine.ResourceManagement.AsyncOperations;
using Utilities.WebRequestRest;
using OpenUtility.Data;
using Debug = UnityEngine.Debug;
using Message = OpenAI.Threads.Message;
using TimeZoneInfo = System.TimeZoneInfo;
using Voice = ElevenLabs.Voices.Voice;

namespace Echo
{
    public partial class AISystem : EchoSystem, Echo.Shared.IAIDataProvider
    {
        /// <summary>
        /// File name inside the per-user cache for the voice JSON.
        /// LoadAndSaveVoiceDataFromDownloadedJson writes the already decrypted text here, so
        /// LoadVoiceDataFromFileCache can parse it directly without decrypting.
        /// </summary>
        public const string CACHE_FILE_NAME = "AICharacterVoices.cache";
        /// <summary>
        /// PlayerPrefs key that holds the ids of threads created by CreateThreadForCharacterAsync.
        /// DeleteThreadAsync and DeleteThreadTask remove single ids, and DeleteLeftoverThreads
        /// deletes all listed threads and then blanks the key.
        /// </summary>
        public const string CREATED_THREAD_IDS_KEY = "createdThreadIds";

        [SerializeField]
        private bool _loadPresetAssistantsOnInitialize;

        [Header("Initialization")]
        [SerializeField]
        private bool _deleteLeftoverThreadsOnInitialize = true;

        [Header("References")]
        [SerializeField]
        private AssistantSettings _baseAssistantSettings;

        /// <summary>
        /// Filled by LoadAICharacterPreviewSettings. The first successful load sets Value, and
        /// later loads are merged into that same instance through Add instead of replacing it.
        /// </summary>
        public Promised<AvatarPreviewSettings> CharacterPreviewSettings { get; } =
            new Promised<AvatarPreviewSettings>();

        [Header("Localization")]
        [SerializeField]
        private LocalizedStringGroup _localizedStrings;

        /// <summary>
        /// Last decrypted voice JSON from VoiceDownloadRoutine. It stays null until a download
        /// succeeds, and it is kept so LoadAndSaveVoiceDataFromDownloadedJson can write it to the
        /// cache later.
        /// </summary>
        private string _downloadedVoiceJson;

        public bool InitializedOpenAI { get; private set; }
        public bool InitializedElevenLabs { get; private set; }

        /// <summary>
        /// Parsed voice entries from LoadVoiceDataFromJson. It is null until the first parse and an
        /// empty array after an empty input. InitializeElevenLabsAsync prefetches one ElevenLabs
        /// voice per entry, and GetLoadedVoiceDataById iterates it without a null check, so it must
        /// be set before that lookup.
        /// </summary>
        public AICharacterVoice[] LoadedVoiceData { get; private set; }
        public AssistantSettings Settings => _baseAssistantSettings;

        public AICharacterSettings CharacterSettings { get; private set; }
        public OpenAIConfiguration AzureGPT4Configuration { get; private set; }
        public OpenAIClient AzureGPT4Client { get; private set; }
        public OpenAIClient OpenAIClient { get; private set; }
        public ElevenLabsClient ElevenLabsClient { get; private set; }

        /// <summary>
        /// Cache of ElevenLabs voice objects, filled during ElevenLabs initialization and by
        /// LoadVoiceByIdAsync and cleared on logout. Lookups are linear scans by Id.
        /// </summary>
        private readonly List<Voice> _loadedVoices = new List<Voice>();
        /// <summary>
        /// Working set of assistants used by every lookup by id or by character. Bulk scenario
        /// downloads and logout clear it, creation appends to it, modification replaces an entry in
        /// place, and deletion removes one.
        /// </summary>
        private readonly List<AssistantResponse> _loadedAssistants = new List<AssistantResponse>();

        /// <summary>
        /// Assistants fetched by DownloadAssistantsForPresetAsync, searched only by
        /// GetPresetAssistant. Entries are appended without a duplicate check, and OnLoggedOut
        /// leaves this list as it is.
        /// </summary>
        private readonly List<AssistantResponse> _presetAssistants = new List<AssistantResponse>();

        /// <summary>
        /// One entry per character thread added by CreateSessionDataForScenarioRoutine.
        /// ClearLoadedSessionData requests deletion of those threads and empties the list.
        /// </summary>
        private readonly List<AICharacterSessionData> _loadedSessionData = new List<AICharacterSessionData>();

        /// <summary>
        /// Maps each preset to its assistant ids per locale. GetPresetAssistant and
        /// DownloadAssistantsForPresetAsync index this dictionary directly, so a preset without an
        /// entry throws KeyNotFoundException there, and locales are matched by exact string
        /// equality with the character language, for example "en".
        /// </summary>
        private readonly Dictionary<AICharacterPreset, LocalizedPresetAssistantInfo[]>
            _presetAssistantIds = new Dictionary<AICharacterPreset, LocalizedPresetAssistantInfo[]>
            {
                {
                    AICharacterPreset.INSTRUCTOR,
                    new LocalizedPresetAssistantInfo[]
                    {
                        new LocalizedPresetAssistantInfo("asst_PLACEHOLDER_NL", "nl"),
                        new LocalizedPresetAssistantInfo("asst_PLACEHOLDER_EN", "en")
                    }
                }
            };

        /// <summary>
        /// The authentication system is fetched without requiring it to be initialized, so the
        /// logout handler is attached during Awake whatever the login state is. OnLoggedOut then
        /// resets this system each time LoggedOut fires.
        /// </summary>
        private void Awake()
        {
            var authentication = EchoApp.GetSharedSystem<AuthenticationSystem>(mustBeInitialized: false);
            authentication.LoggedOut += OnLoggedOut;
        }

        /// <summary>
        /// Callback wrapper that awaits the single-argument InitializeOpenAIAsync overload and
        /// passes its result on. A null callback is allowed.
        /// </summary>
        public async Task InitializeOpenAIAsync(string apiKey, Action<RequestResult> callback)
        {
            var result = await InitializeOpenAIAsync(apiKey);
            callback?.Invoke(result);
        }

        /// <summary>
        /// Callback wrapper around the awaitable overload below. A null callback is allowed.
        /// </summary>
        public async Task InitializeElevenLabsAsync(string apiKey, Action<RequestResult> callback)
        {
            var result = await InitializeElevenLabsAsync(apiKey);
            callback?.Invoke(result);
        }

        /// <summary>
        /// Returns success at once when already initialized, so repeated calls do not build a
        /// second client. After logout the flag is false again, so a new call rebuilds the client
        /// and fetches the voices again.
        /// </summary>
        public async Task<RequestResult> InitializeElevenLabsAsync(string apiKey)
        {
            if (InitializedElevenLabs)
                return RequestResult.CreateSuccess();

            Debug.Log("[AISystem] Initializing ElevenLabs");

            // An empty key fails before any client is made, and InitializedElevenLabs stays false.
            if (string.IsNullOrEmpty(apiKey))
            {
                Debug.LogError("[AISystem] API key is null or empty.");

                return RequestResult.CreateError("API key is null or empty.");
            }

            try
            {
                // The client is assigned before any request is made. If a later voice fetch
                // throws, ElevenLabsClient keeps this new instance while InitializedElevenLabs
                // stays false.
                var auth = new ElevenLabsAuthentication(apiKey);
                ElevenLabsClient = new ElevenLabsClient(auth);

                // Voice data only leads to a prefetch when it was loaded before this call. With
                // LoadedVoiceData still null, no voices are fetched and later lookups go through
                // LoadVoiceByIdAsync one by one.
                if (LoadedVoiceData != null)
                {
                    // Voices are fetched one at a time and in order. A failure on any single voice
                    // jumps to the catch block and makes the whole initialization fail, even if
                    // the key itself was valid.
                    foreach (var voiceData in LoadedVoiceData)
                    {
                        Voice voice = await ElevenLabsClient.VoicesEndpoint.GetVoiceAsync(voiceData.voiceIdentifier,
                            false, destroyCancellationToken);
                        _loadedVoices.Add(voice);
                    }
                }

                // The subclass hook runs after the voices are prefetched but before the flag is
                // set, so code in an override still sees InitializedElevenLabs as false.
                OnInitializeElevenLabs();
            }
            catch (Exception e)
            {
                // This can occur when the player uses invalid credentials to authenticate, we expect no exception otherwise
                Debug.LogError($"[AISystem] Authentication failed during initialization: {e.Message}");

                return RequestResult.CreateError("Authentication failed");
            }

            InitializedElevenLabs = true;

            return RequestResult.CreateSuccess();
        }

        /// <summary>
        /// Adds each assistant through AddLoadedAssistant, so the duplicate check applies to every
        /// item. A null array throws in the foreach.
        /// </summary>
        public void AddLoadedAssistants(AssistantResponse[] assistants)
        {
            foreach (var assistant in assistants)
            {
                AddLoadedAssistant(assistant);
            }
        }

        /// <summary>
        /// Contains compares with the equality of AssistantResponse itself, not by Id. A duplicate
        /// found this way is logged and skipped.
        /// </summary>
        public void AddLoadedAssistant(AssistantResponse assistant)
        {
            if (_loadedAssistants.Contains(assistant))
            {
                Debug.Log($"Tried to add duplicate assistant with id {assistant.Id} to loaded assistants.");

                return;
            }

            _loadedAssistants.Add(assistant);
        }

        /// <summary>
        /// Returns the cached voice when one with the same Id is present. Otherwise it fetches the
        /// voice once and caches it, so later calls for that id make no request. It returns null
        /// when ElevenLabs is not initialized or when the fetch throws.
        /// </summary>
        public async Task<Voice> LoadVoiceByIdAsync(string voiceIdentifier)
        {
            if (!InitializedElevenLabs)
            {
                Debug.LogError("Cannot load voice, ElevenLabs not initialized.");

                return null;
            }

            // Try get local copy
            foreach (Voice loadedVoice in _loadedVoices)
            {
                if (loadedVoice.Id == voiceIdentifier)
                {
                    return loadedVoice;
                }
            }

            try
            {
                var voice = await ElevenLabsClient.VoicesEndpoint.GetVoiceAsync(voiceIdentifier, true);
                // Caching the voice here is what lets GetLoadedVoiceById find it later without
                // awaiting.
                _loadedVoices.Add(voice);

                Debug.Log($"[AISystem] Loaded voice with id {voiceIdentifier}");

                return voice;
            }
            catch (Exception e)
            {
                Debug.LogError($"[AISystem] Failed to load voice with id {voiceIdentifier}: {e.Message}");

                return null;
            }
        }

        /// <summary>
        /// Loads the settings asset asynchronously through the content system and reports back
        /// through callback. The first success assigns CharacterSettings, and later successes merge
        /// into that instance with Add. OnLoggedOut sets it back to null, so the next load assigns
        /// it fresh again.
        /// </summary>
        public void LoadAICharacterSettings(UserInOrganization user,
            Action<RequestResult> callback, Action<DownloadStatus> statusCallback = null)
        {
            AddressableContentSystem contentSystem =
                EchoApp.GetSharedSystem<AddressableContentSystem>(mustBeInitialized: false);
            if (contentSystem != null)
            {
                // The result arrives in this lambda whenever the download finishes. statusCallback
                // is handed through unchanged for progress reports.
                contentSystem.LoadPublicAsset<AICharacterSettings>(PublicContentType.AI, "AICharacterSettings", user,
                    result =>
                    {
                        if (result.success)
                        {
                            Debug.Log("Successfully downloaded AI character settings.");

                            if (CharacterSettings == null)
                            {
                                CharacterSettings = result.data;
                            }
                            else
                            {
                                CharacterSettings.Add(result.data);
                            }

                            callback?.Invoke(RequestResult.CreateSuccess());
                        }
                        else
                        {
                            Debug.LogError("Failed to download AI character settings: " + result.error);

                            callback?.Invoke(RequestResult.CreateError(result.error));
                        }
                    }, statusCallback);
            }
            else
            {
                Debug.LogError("Cannot load AI character settings, AddressableContentSystem not found.");

                callback?.Invoke(RequestResult.CreateError("AddressableContentSystem not found."));
            }
        }

        /// <summary>
        /// Same flow as LoadAICharacterSettings, but the result is stored in the Promised
        /// CharacterPreviewSettings. Its HasValue decides between assigning and merging.
        /// </summary>
        public void LoadAICharacterPreviewSettings(UserInOrganization user,
            Action<RequestResult> callback, Action<DownloadStatus> statusCallback = null)
        {
            AddressableContentSystem addressableContentSystem =
                EchoApp.GetSharedSystem<AddressableContentSystem>(mustBeInitialized: false);
            if (addressableContentSystem != null)
            {
                addressableContentSystem.LoadPublicAsset<AvatarPreviewSettings>(PublicContentType.AI,
                    "AvatarPreviewSettings", user, result =>
                    {
                        if (result.success)
                        {
                            Debug.Log("Successfully downloaded character preview settings.");

                            if (CharacterPreviewSettings.HasValue)
                            {
                                CharacterPreviewSettings.Value.Add(result.data);
                            }
                            else
                            {
                                CharacterPreviewSettings.Value = result.data;
                            }

                            callback?.Invoke(RequestResult.CreateSuccess());
                        }
                        else
                        {
                            Debug.LogError("Failed to download character preview settings: " + result.error);

                            callback?.Invoke(RequestResult.CreateError(result.error));
                        }
                    }, statusCallback);
            }
            else
            {
                Debug.LogError("Cannot load character preview settings, AddressableContentSystem not found.");

                callback?.Invoke(RequestResult.CreateError("AddressableContentSystem not found."));
            }
        }

        /// <summary>
        /// Coroutine that runs one create or modify call per AI character, strictly one after
        /// another, and writes each assistant id back into the scenario's character list. When
        /// OpenAI is not initialized or there are no characters, it still reports success, so
        /// callers continue without assistants.
        /// </summary>
        public IEnumerator CreateOrModifyAssistantsForScenarioRoutine(string organization, ScenarioData scenario,
            CreateOrModifyAssistantOptions options, Action<RequestResult> callback)
        {
            if (!InitializedOpenAI)
            {
                Debug.Log("Cannot upload assistants, OpenAI not initialized.");

                callback?.Invoke(RequestResult.CreateSuccess());

                yield break;
            }

            List<AICharacterData> aiCharacters = scenario.scenarioContent.aiCharacters;
            if (aiCharacters.IsNullOrEmpty())
            {
                callback?.Invoke(RequestResult.CreateSuccess());

                yield break;
            }

            Debug.Log(
                $"Uploading {aiCharacters.Count} assistants for scenario: {scenario.scenarioContent.meta.title}");

            for (int i = 0; i < aiCharacters.Count; i++)
            {
                AICharacterData character = aiCharacters[i];
                // A character counts as already uploaded when a loaded assistant's name ends with
                // its identifier. That assistant is modified in place, and otherwise a new one is
                // created.
                AssistantResponse assistant = GetLoadedAssistantByCharacterId(character.characterIdentifier);
                var assistantTask = assistant != null
                    ? ModifyAssistantTask(assistant, organization, scenario, character, options)
                    : CreateAssistantTask(organization, scenario, character, options);

                // Unity waits one frame for each yielded object it does not recognize, so this
                // loop polls the task once per frame until it has finished.
                while (!assistantTask.IsCompleted)
                {
                    yield return Task.Yield();
                }

                // Result rethrows when the task faulted, and that ends the coroutine before the
                // callback is invoked.
                AssistantResponse response = assistantTask.Result;

                // The copy is written back by index, so the new id is stored even if
                // AICharacterData is a value type whose indexer returns a copy.
                // ModifyAssistantTask returns the assistant that was passed in, so for a modified
                // character this id is the one it already had.
                character.assistantIdentifier = response.Id;
                aiCharacters[i] = character;
            }

            callback?.Invoke(RequestResult.CreateSuccess());
        }

        /// <summary>
        /// Like CreateOrModifyAssistantsForScenarioRoutine, but it always creates a new assistant
        /// for each character, even when one with a matching name is loaded. Its options carry only
        /// the given interactable data, which the MODEL and ALL knowledge types use.
        /// </summary>
        public IEnumerator ReplaceAssistantsForScenarioRoutine(string organization,
            ScenarioData scenario,
            InteractableData[] interactableData,
            Action<RequestResult> callback)
        {
            if (!InitializedOpenAI)
            {
                Debug.Log("Cannot replace assistants, OpenAI not initialized.");

                callback?.Invoke(RequestResult.CreateSuccess());

                yield break;
            }

            List<AICharacterData> aiCharacters = scenario.scenarioContent.aiCharacters;
            if (aiCharacters.IsNullOrEmpty())
            {
                callback?.Invoke(RequestResult.CreateSuccess());

                yield break;
            }

            Debug.Log(
                $"Replacing {aiCharacters.Count} assistants for scenario: {scenario.scenarioContent.meta.title}");

            // These options leave usesVectorStore at its default, so no vector store is attached
            // through them.
            var options = new CreateOrModifyAssistantOptions().WithInteractableData(interactableData);

            for (int i = 0; i < aiCharacters.Count; i++)
            {
                AICharacterData character = aiCharacters[i];

                // Launch task and then yield routine until the task has completed...
                var task = CreateAssistantTask(organization, scenario, character, options);
                while (!task.IsCompleted)
                {
                    yield return Task.Yield();
                }

                AssistantResponse response = task.Result;

                character.assistantIdentifier = response.Id;

                aiCharacters[i] = character;
            }

            callback?.Invoke(RequestResult.CreateSuccess());
        }

        /// <summary>
        /// Deletes the assistant of each character that has a loaded match, waiting for each
        /// deletion before starting the next. Characters without a match are logged and skipped.
        /// Successful deletions also remove the assistant from _loadedAssistants through
        /// DeleteAssistantAsync.
        /// </summary>
        public virtual IEnumerator DeleteAssistantsOfAICharacters(List<AICharacterData> aiCharacters)
        {
            if (!InitializedOpenAI)
            {
                Debug.Log("Cannot delete assistants, OpenAI not initialized.");
            }
            else
            {
                Debug.Log($"Deleting {aiCharacters.Count} assistants of AI characters");

                foreach (AICharacterData aiCharacter in aiCharacters)
                {
                    AICharacterData data = aiCharacter;

                    AssistantResponse assistant = GetLoadedAssistantByCharacterId(data.characterIdentifier);
                    if (assistant == null)
                    {
                        Debug.LogWarning(
                            $"[AISystem] Failed to delete assistant for: {data.characterContent.name}" +
                            $"({data.characterIdentifier})");

                        continue;
                    }

                    // The task completes with false instead of faulting when the request throws,
                    // so the loop goes on after a failed deletion.
                    var task = DeleteAssistantAsync(assistant.Id);
                    while (!task.IsCompleted)
                    {
                        yield return Task.Yield();
                    }
                }
            }
        }

        /// <summary>
        /// Creates one thread per character that has a loaded assistant and records it as session
        /// data. Assistants must therefore be loaded or created first, and characters without one
        /// get no session entry. Threads are created one after another, and each waits through the
        /// frame-polling loop.
        /// </summary>
        public IEnumerator CreateSessionDataForScenarioRoutine(UserInOrganization user, ScenarioData scenario)
        {
            if (!InitializedOpenAI)
            {
                Debug.Log("Cannot create threads, OpenAI not initialized.");
            }
            else
            {
                List<AICharacterData> aiCharacters = scenario.scenarioContent.aiCharacters;
                if (aiCharacters.IsNullOrEmpty())
                {
                    yield break;
                }

                Debug.Log(
                    $"Creating threads for {aiCharacters.Count} AI character(s) for scenario {scenario.scenarioContent.meta.title}");

                foreach (AICharacterData aiCharacter in aiCharacters)
                {
                    AICharacterData character = aiCharacter;

                    AssistantResponse assistant = GetLoadedAssistantByCharacterId(character.characterIdentifier);
                    if (assistant == null)
                    {
                        Debug.LogWarning(
                            $"[AISystem] Failed to create thread for: {character.characterContent.name}" +
                            $"({character.characterIdentifier})");

                        continue;
                    }

                    // A failed thread request faults this task, and reading task.Result below then
                    // ends the coroutine for the remaining characters.
                    var task = CreateThreadForCharacterAsync(scenario.scenarioIdentifier,
                        user, character, assistant);
                    while (!task.IsCompleted)
                    {
                        yield return Task.Yield();
                    }

                    // This entry links the character to its assistant and thread, and
                    // GetLoadedSessionDataByCharacterId later finds it by assistant id.
                    var aiCharacterSessionData = new AICharacterSessionData
                    {
                        characterName = character.characterContent.name,
                        assistantId = assistant.Id,
                        threadId = task.Result.Id,
                        voiceId = character.characterContent.voiceIdentifier,
                        language = character.characterContent.language
                    };

                    // Invalid entries are only logged and are still added to the list.
                    if (!aiCharacterSessionData.IsValid())
                    {
                        Debug.LogWarning($"Loaded invalid session data {aiCharacterSessionData}.");
                    }

                    _loadedSessionData.Add(aiCharacterSessionData);
                }
            }
        }

        /// <summary>
        /// Requests deletion of every session thread without awaiting the calls, then empties the
        /// list at once, so failures are not observed. These calls use the endpoint directly, so
        /// the ids stay stored under CREATED_THREAD_IDS_KEY, where DeleteLeftoverThreads will still
        /// find them.
        /// </summary>
        public void ClearLoadedSessionData()
        {
            if (!InitializedOpenAI)
            {
                Debug.Log("Cannot clear session data, OpenAI not initialized.");

                return;
            }

            Debug.Log($"Deleting {_loadedSessionData.Count} loaded thread(s)");

            foreach (AICharacterSessionData aiCharacterSessionData in _loadedSessionData)
            {
                _ = AzureGPT4Client.ThreadsEndpoint.DeleteThreadAsync(aiCharacterSessionData.threadId);
            }

            _loadedSessionData.Clear();
        }

        /// <summary>
        /// Two-step lookup: first the assistant id for this preset and locale, then the downloaded
        /// preset assistant with that id. It returns null if the locale has no entry or if
        /// DownloadAssistantsForPresetAsync has not fetched that assistant.
        /// </summary>
        public AssistantResponse GetPresetAssistant(AICharacterPreset preset, string language)
        {
            // Get assistant identifier for correct locale
            string assistantIdentifier = null;
            // Indexing the dictionary directly throws for a preset without an entry, such as NONE.
            // CreateBaseAssistantBuild only calls this when the preset is not NONE.
            LocalizedPresetAssistantInfo[] infos = _presetAssistantIds[preset];
            for (int i = 0; i < infos.Length; i++)
            {
                if (infos[i].locale == language)
                {
                    assistantIdentifier = infos[i].assistantId;

                    break;
                }
            }

            // Ensure valise
            if (assistantIdentifier == null)
            {
                return null;
            }

            // Find assistant
            foreach (AssistantResponse assistant in _presetAssistants)
            {
                if (assistant.Id == assistantIdentifier)
                {
                    return assistant;
                }
            }

            return null;
        }

        /// <summary>
        /// Linear search by exact Id. It returns the first match or null.
        /// </summary>
        public AssistantResponse GetLoadedAssistantById(string assistantId)
        {
            foreach (AssistantResponse assistant in _loadedAssistants)
            {
                if (assistant.Id == assistantId)
                {
                    return assistant;
                }
            }

            return null;
        }

        /// <summary>
        /// Relies on the name format from FormatAssistantName, which ends with the character
        /// identifier. For example, "org_fire drill_c7" matches "c7". The first assistant whose
        /// name ends with the identifier wins, so with identifiers "7" and "c7", a search for "7"
        /// returns whichever of the two comes first.
        /// </summary>
        public AssistantResponse GetLoadedAssistantByCharacterId(string characterIdentifier)
        {
            foreach (AssistantResponse assistant in _loadedAssistants)
            {
                if (assistant.Name.EndsWith(characterIdentifier))
                {
                    return assistant;
                }
            }

            return null;
        }

        /// <summary>
        /// Looks only at voices already cached. It never fetches, so it returns null until
        /// initialization or LoadVoiceByIdAsync has loaded the voice.
        /// </summary>
        public Voice GetLoadedVoiceById(string voiceIdentifier)
        {
            foreach (Voice voice in _loadedVoices)
            {
                if (voice.Id == voiceIdentifier)
                {
                    return voice;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns a new default AICharacterVoice instead of null when nothing matches. Callers
        /// therefore get an empty entry rather than a null value.
        /// </summary>
        public AICharacterVoice GetLoadedVoiceDataById(string voiceIdentifier)
        {
            foreach (AICharacterVoice voice in LoadedVoiceData)
            {
                if (voice.voiceIdentifier == voiceIdentifier)
                {
                    return voice;
                }
            }

            return new AICharacterVoice();
        }

        /// <summary>
        /// Forwards to EchoApp, which holds the limit state, so the check can be reached through
        /// this system's data-provider role.
        /// </summary>
        public bool GetHasReachedDailyAIInteractionLimit()
        {
            return EchoApp.GetHasReachedDailyAIInteractionLimit();
        }

        /// <summary>
        /// Goes from character to assistant by name suffix and then from assistant id to session
        /// entry. In either case, a failed step returns a new default AICharacterSessionData
        /// instead of null.
        /// </summary>
        public AICharacterSessionData GetLoadedSessionDataByCharacterId(string characterIdentifier)
        {
            // Find correct assistant
            AssistantResponse assistant = GetLoadedAssistantByCharacterId(characterIdentifier);
            if (assistant == null)
            {
                return new AICharacterSessionData();
            }

            // Find session data for client with corresponding assistant
            for (int i = 0; i < _loadedSessionData.Count; i++)
            {
                if (_loadedSessionData[i].assistantId == assistant.Id)
                {
                    return _loadedSessionData[i];
                }
            }

            // Found no corresponding session data
            return new AICharacterSessionData();
        }

        /// <summary>
        /// Sends a prepared request as is and appends the response to _loadedAssistants without a
        /// duplicate check. It returns null when OpenAI is not initialized.
        /// </summary>
        public async Task<AssistantResponse> CreateAssistantTask(CreateAssistantRequest request)
        {
            if (!InitializedOpenAI)
            {
                Debug.Log("Cannot create assistant, OpenAI not initialized.");

                return null;
            }

            Debug.Log($"Creating assistant: {request.Name}");

            AssistantResponse response =
                await AzureGPT4Client.AssistantsEndpoint.CreateAssistantAsync(request);

            _loadedAssistants.Add(response);

            return response;
        }

        /// <summary>
        /// Builds the full assistant definition for one scenario character and creates it. The name
        /// comes from FormatAssistantName, so GetLoadedAssistantByCharacterId can find it by the
        /// character identifier afterwards.
        /// </summary>
        public async Task<AssistantResponse> CreateAssistantTask(string organization, ScenarioData scenario,
            AICharacterData characterData, CreateOrModifyAssistantOptions options)
        {
            if (!InitializedOpenAI)
            {
                Debug.Log("Cannot create assistant, OpenAI not initialized.");

                return null;
            }

            // Prepare name
            string scenarioTitle =
                scenario.scenarioContent.meta.title; // We dont localize the title, any locale is okay
            string identifier = characterData.characterIdentifier;
            string name = FormatAssistantName(organization, scenarioTitle, identifier);

            // Prepare contents and models
            AICharacterContent content = characterData.characterContent;

            // All feature settings, such as preset or backstory, tools, knowledge and language,
            // are gathered here in one place. That keeps creation and modification producing the
            // same definition.
            AssistantBuilder builder = CreateBaseAssistantBuild(name, scenario, content, options);

            // Create
            Debug.Log($"Creating assistant: {name}");

            CreateAssistantRequest request = builder.Build();

            AssistantResponse response =
                await AzureGPT4Client.AssistantsEndpoint.CreateAssistantAsync(request);

            _loadedAssistants.Add(response);

            return response;
        }

        /// <summary>
        /// Sends the same definition CreateAssistantTask would build, using the existing
        /// assistant's id, and swaps the stored entry for the response. The passed assistant must
        /// be an instance held in _loadedAssistants, because IndexOf returns -1 otherwise and the
        /// indexer assignment throws.
        /// </summary>
        public async Task<AssistantResponse> ModifyAssistantTask(AssistantResponse assistant, string organization,
            ScenarioData scenario, AICharacterData characterData, CreateOrModifyAssistantOptions options)
        {
            if (!InitializedOpenAI)
            {
                Debug.Log("Cannot create assistant, OpenAI not initialized.");

                return null;
            }

            // Prepare name
            string scenarioTitle =
                scenario.scenarioContent.meta.title; // We dont localize the title, any locale is okay
            string identifier = characterData.characterIdentifier;
            string name = FormatAssistantName(organization, scenarioTitle, identifier);

            // Prepare contents and models
            AICharacterContent content = characterData.characterContent;

            AssistantBuilder builder = CreateBaseAssistantBuild(name, scenario, content, options);

            // Modify
            Debug.Log($"Modifying assistant: {name}");

            CreateAssistantRequest request = builder.Build();
            AssistantResponse response = await AzureGPT4Client.AssistantsEndpoint.ModifyAssistantAsync(assistant.Id,
                request);

            int index = _loadedAssistants.IndexOf(assistant);
            _loadedAssistants[index] = response;

            return assistant;
        }

        /// <summary>
        /// Replaces _loadedAssistants with the assistants referenced by the given scenarios and
        /// reports progress through callback. Requests for a scenario run at most three at a time
        /// and are polled every 200 ms, and each scenario is drained fully before the next starts.
        /// Because of async void, exceptions outside the inner try are not returned to the caller.
        /// </summary>
        public async void DownloadAssistantsForScenariosAsync(ScenarioData[] scenarios,
            Action<DataRequestUpdate<AssistantResponse>> callback)
        {
            if (!InitializedOpenAI)
            {
                Debug.Log("Cannot download assistants for scenarios, OpenAI not initialized.");

                callback?.Invoke(DataRequestUpdate<AssistantResponse>.CreateError("OpenAI not initialized."));

                return;
            }

            if (scenarios.Length == 0)
            {
                callback?.Invoke(DataRequestUpdate<AssistantResponse>.CreateSuccess(0));
                return;
            }

            // Clearing first lets _loadedAssistants.Count serve as the downloaded count in the
            // progress updates.
            _loadedAssistants.Clear();

            int errorCount = 0;

            // Expected total over the scenarios that use AI content. For example, scenarios with 3
            // and 2 characters give 5, and one null identifier then lowers the reported expected
            // count to 4.
            int totalCount = scenarios.Where(scenario => scenario.UsesAIContent())
                .Select(scenario => scenario.scenarioContent.aiCharacters.Count).Sum();

            if (totalCount == 0)
            {
                callback?.Invoke(DataRequestUpdate<AssistantResponse>.CreateSuccess(0));
                return;
            }

            var tasks = new List<Task<AssistantResponse>>();

            foreach (ScenarioData scenario in scenarios)
            {
                if (!scenario.UsesAIContent())
                    continue;

                // The task list is shared across scenarios, but the while loop only ends when both
                // the queue and the list are empty. Each scenario therefore finishes before the
                // next one begins.
                var identifiers = new Queue<AICharacterData>(scenario.scenarioContent.aiCharacters);

                while (identifiers.Count > 0 || tasks.Count > 0)
                {
                    // At most one new request is started per 200 ms pass, and only while fewer
                    // than three are running.
                    if (identifiers.Count > 0 && tasks.Count < 3)
                    {
                        AICharacterData data = identifiers.Dequeue();

                        string identifier = data.assistantIdentifier;
                        if (identifier == null)
                        {
                            Debug.LogWarning(
                                $"Could not download assistant for character {data.characterContent.name} " +
                                $"in scenario {scenario.scenarioContent.meta.title} because the assistant identifier " +
                                $"is null.");

                            errorCount++;

                            // A null identifier counts as an error and lowers the expected total,
                            // so progress can still reach completion.
                            callback?.Invoke(DataRequestUpdate<AssistantResponse>.CreateUpdate(
                                totalCount - errorCount, _loadedAssistants.Count, null, true));
                        }
                        else
                        {
                            var task = AzureGPT4Client.AssistantsEndpoint.RetrieveAssistantAsync(identifier);
                            tasks.Add(task);
                        }
                    }

                    await Task.Delay(200);

                    // Iterating backwards lets RemoveAt run without skipping the entry that moves
                    // into the freed slot.
                    for (int i = tasks.Count - 1; i >= 0; i--)
                    {
                        if (tasks[i].IsCompleted)
                        {
                            try
                            {
                                // Result rethrows the request's exception, which is then caught
                                // below and counted as an error.
                                AssistantResponse assistant = tasks[i].Result;
                                _loadedAssistants.Add(assistant);

                                int downloaded = _loadedAssistants.Count;
                                callback?.Invoke(DataRequestUpdate<AssistantResponse>.CreateUpdate(
                                    totalCount - errorCount, downloaded, assistant, true));
                            }
                            catch (Exception e)
                            {
                                Debug.LogError($"[AISystem] Failed to download assistant: {e.Message}");

                                errorCount++;

                                int downloaded = _loadedAssistants.Count;
                                callback?.Invoke(DataRequestUpdate<AssistantResponse>.CreateUpdate(
                                    totalCount - errorCount, downloaded, null, true));
                            }
                            finally
                            {
                                tasks.RemoveAt(i);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns every assistant identifier that scenarios with AI characters reference but that
        /// is not in _loadedAssistants. An identifier shared by several characters is listed once
        /// per character, and a null identifier is reported as missing.
        /// </summary>
        public string[] DetectMissingAIAssistantsForScenarios(ScenarioData[] scenarios)
        {
            // The list and set are borrowed from Unity pools and returned when the using blocks
            // end. ToArray copies the result before that happens.
            using (PooledObject<List<string>> _ = ListPool<string>.Get(out List<string> missingAssistants))
            {
                using (PooledObject<HashSet<string>> __ = HashSetPool<string>.Get(out HashSet<string> assistantIds))
                {
                    foreach (AssistantResponse loadedAssistant in _loadedAssistants)
                    {
                        assistantIds.Add(loadedAssistant.Id);
                    }

                    // Check for missing AI assistants in the scenario library
                    for (int i = 0; i < scenarios.Length; i++)
                    {
                        ScenarioData scenario = scenarios[i];
                        if (!scenario.UsesAICharacters())
                        {
                            continue;
                        }

                        for (int j = 0; j < scenario.scenarioContent.aiCharacters.Count; j++)
                        {
                            string identifier = scenario.scenarioContent.aiCharacters[j].assistantIdentifier;
                            if (!assistantIds.Contains(identifier))
                            {
                                missingAssistants.Add(identifier);
                            }
                        }
                    }

                    return missingAssistants.ToArray();
                }
            }
        }

        /// <summary>
        /// Awaitable form of the scenario download without progress reporting. It follows the same
        /// at-most-three, 200 ms polling scheme and clears _loadedAssistants first. Failed or null
        /// identifiers are only logged.
        /// </summary>
        public async Task DownloadAssistantsForScenariosAsync(ScenarioData[] scenarios)
        {
            if (!InitializedOpenAI)
            {
                Debug.Log("Cannot download assistants for scenarios, OpenAI not initialized.");

                return;
            }

            if (scenarios.Length == 0)
                return;

            _loadedAssistants.Clear();

            var tasks = new List<Task<AssistantResponse>>();

            foreach (ScenarioData scenario in scenarios)
            {
                if (!scenario.UsesAIContent())
                    continue;

                var identifiers = new Queue<AICharacterData>(scenario.scenarioContent.aiCharacters);

                while (identifiers.Count > 0 || tasks.Count > 0)
                {
                    if (identifiers.Count > 0 && tasks.Count < 3)
                    {
                        AICharacterData data = identifiers.Dequeue();

                        string identifier = data.assistantIdentifier;
                        if (identifier == null)
                        {
                            Debug.LogWarning(
                                $"Could not download assistant for character {data.characterContent.name} " +
                                $"in scenario {scenario.scenarioContent.meta.title} because the assistant identifier " +
                                $"is null.");
                        }
                        else
                        {
                            var task = AzureGPT4Client.AssistantsEndpoint.RetrieveAssistantAsync(identifier);
                            tasks.Add(task);
                        }
                    }

                    await Task.Delay(200);

                    for (int i = tasks.Count - 1; i >= 0; i--)
                    {
                        if (tasks[i].IsCompleted)
                        {
                            try
                            {
                                _loadedAssistants.Add(tasks[i].Result);
                            }
                            catch (Exception e)
                            {
                                Debug.LogError($"[AISystem] Failed to download assistant: {e.Message}");
                            }
                            finally
                            {
                                tasks.RemoveAt(i);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fetches the preset's assistant for each locale, one after another, into
        /// _presetAssistants. The first failure is logged and stops the rest. There is no
        /// InitializedOpenAI check, and repeated calls append duplicates, though GetPresetAssistant
        /// returns the first match either way.
        /// </summary>
        public async Task DownloadAssistantsForPresetAsync(AICharacterPreset preset)
        {
            try
            {
                // Retrieve for every locale possible
                LocalizedPresetAssistantInfo[] info = _presetAssistantIds[preset];
                for (int i = 0; i < info.Length; i++)
                {
                    string identifier = info[i].assistantId;
                    AssistantResponse assistant =
                        await AzureGPT4Client.AssistantsEndpoint.RetrieveAssistantAsync(identifier);

                    _presetAssistants.Add(assistant);
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[AISystem] Failed to download assistant: {e.Message}");
            }
        }

        /// <summary>
        /// Appends one retrieved assistant to _loadedAssistants without checking for duplicates or
        /// initialization. Failures are only logged.
        /// </summary>
        public async Task DownloadAssistantAsync(string assistantId)
        {
            try
            {
                AssistantResponse assistant =
                    await AzureGPT4Client.AssistantsEndpoint.RetrieveAssistantAsync(assistantId);
                _loadedAssistants.Add(assistant);
            }
            catch (Exception e)
            {
                Debug.LogError($"[AISystem] Failed to download assistant: {e.Message}");
            }
        }

        /// <summary>
        /// Retrieves the given assistants with the same three-at-a-time polling, but into a local
        /// list. _loadedAssistants is not changed. Null ids are skipped, failures are logged and
        /// left out, and the callback always reports success with what was fetched, in completion
        /// order.
        /// </summary>
        public async void DownloadAssistantsAsync(IEnumerable<string> assistantIds,
            Action<DataRequestResult<AssistantResponse[]>> callback)
        {
            if (!InitializedOpenAI)
            {
                Debug.Log("Cannot download assistants for scenarios, OpenAI not initialized.");

                callback?.Invoke(
                    DataRequestResult<AssistantResponse[]>.CreateError("OpenAI not initialized."));

                return;
            }

            var tasks = new List<Task<AssistantResponse>>();
            var assistants = new List<AssistantResponse>();
            var identifiers = new Queue<string>(assistantIds);

            while (identifiers.Count > 0 || tasks.Count > 0)
            {
                if (identifiers.Count > 0 && tasks.Count < 3)
                {
                    var identifier = identifiers.Dequeue();
                    if (identifier != null)
                    {
                        var task = AzureGPT4Client.AssistantsEndpoint.RetrieveAssistantAsync(identifier);
                        tasks.Add(task);
                    }
                }

                await Task.Delay(200);

                for (int i = tasks.Count - 1; i >= 0; i--)
                {
                    if (tasks[i].IsCompleted)
                    {
                        try
                        {
                            assistants.Add(tasks[i].Result);
                        }
                        catch (Exception e)
                        {
                            Debug.LogError($"[AISystem] Failed to download assistant: {e.Message}");
                        }
                        finally
                        {
                            tasks.RemoveAt(i);
                        }
                    }
                }
            }

            var result = DataRequestResult<AssistantResponse[]>.CreateSuccess(assistants.ToArray());
            callback?.Invoke(result);
        }

        /// <summary>
        /// Deletes the assistants one after another and stops at the first exception, reporting its
        /// message. Earlier deletions stay in effect. It calls the endpoint directly, so
        /// _loadedAssistants is not updated. When OpenAI is not initialized it returns without
        /// invoking the callback.
        /// </summary>
        public async void DeleteAssistantsAsync(IEnumerable<string> assistantIds, Action<RequestResult> callback)
        {
            if (!InitializedOpenAI)
            {
                Debug.Log("Cannot delete loaded assistants. OpenAI not initialized.");

                return;
            }

            foreach (string assistantId in assistantIds)
            {
                try
                {
                    await AzureGPT4Client.AssistantsEndpoint.DeleteAssistantAsync(assistantId);
                }
                catch (Exception e)
                {
                    Debug.LogError($"[AISystem] Failed to delete assistant: {assistantId}");

                    callback?.Invoke(RequestResult.CreateError(e.Message));

                    return;
                }
            }

            callback?.Invoke(RequestResult.CreateSuccess());
            return;
        }

        /// <summary>
        /// Callback form of DeleteAssistantAsync. An exception gives false and leaves the local
        /// list unchanged, while a completed request removes the local entry whatever boolean it
        /// returned. When OpenAI is not initialized the callback is not invoked.
        /// </summary>
        public async void DeleteAssistantAsync(string assistantId, Action<bool> callback)
        {
            if (!InitializedOpenAI)
            {
                Debug.Log($"Cannot delete assistant with id {assistantId}, OpenAI not initialized.");

                return;
            }

            Debug.Log($"Deleting assistant with id: {assistantId}");

            bool result;

            try
            {
                result = await AzureGPT4Client.AssistantsEndpoint.DeleteAssistantAsync(assistantId);
                RemoveLoadedAssistant(assistantId);
            }
            catch
            {
                result = false;
            }

            callback?.Invoke(result);
        }

        /// <summary>
        /// Awaitable deletion that never throws for request failures, which become false. After a
        /// completed request, the assistant is dropped from _loadedAssistants even if the service
        /// returned false.
        /// </summary>
        public async Task<bool> DeleteAssistantAsync(string assistantId)
        {
            if (!InitializedOpenAI)
            {
                Debug.Log($"Cannot delete assistant with id {assistantId}, OpenAI not initialized.");

                return false;
            }

            Debug.Log($"Deleting assistant with id: {assistantId}");

            bool result;

            try
            {
                result = await AzureGPT4Client.AssistantsEndpoint.DeleteAssistantAsync(assistantId);
                RemoveLoadedAssistant(assistantId);
            }
            catch
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Creates the thread for one character session. When the character has memory enabled, a
        /// summary of earlier dialogue is fetched and placed as the first user message. The
        /// assistant's tool resources are copied onto the thread, and the new id is recorded in
        /// PlayerPrefs.
        /// </summary>
        private async Task<ThreadResponse> CreateThreadForCharacterAsync(string scenarioIdentifier,
            UserInOrganization user, AICharacterData character, AssistantResponse assistant)
        {
            if (!InitializedOpenAI)
            {
                Debug.Log("[AISystem] Cannot create thread, OpenAI not initialized.");

                return null;
            }

            Debug.Log("[AISystem] Creating thread...");

            List<Message> messages = null;

            // Retrieve the summary or the previous conversation
            if (character.characterContent.memory.enabled)
            {
                Debug.Log(
                    "[AISystem] Detected memory usage for character. Retrieving summary of previous dialogue...");

                // These keys identify the user, character, organization, license and scenario
                // whose earlier dialogue is summarized.
                var parameters = new Dictionary<string, object>
                {
                    { "user_id", user.id },
                    { "assistant_name", character.characterContent.name },
                    { "organization", user.organization },
                    { "license_type", user.licensetype },
                    { "scenario_identifier", scenarioIdentifier }
                };

                string summary =
                    await AICharacterAPI.RequestMemoryAsync(user, parameters, destroyCancellationToken);

                if (!string.IsNullOrEmpty(summary))
                {
                    Debug.Log(
                        "[AISystem] Found summary of previous dialogue. Adding it to thread creation.");

                    // Begin the dialogue based on the memory summary
                    messages = new List<Message>
                    {
                        new Message($"InternalMemorySummary::{summary}", Role.User)
                    };
                }
            }

            ToolResources toolResources = assistant.ToolResources;

            // Create the thread
            var args = messages == null && toolResources == null
                ? null
                : new CreateThreadRequest(messages, toolResources);

            ThreadResponse response =
                await AzureGPT4Client.ThreadsEndpoint.CreateThreadAsync(args, destroyCancellationToken);

            // Add the thread to our player preferences to check at initialization whether any threads have
            // been left over from previous execution.
            PlayerPrefUtility.AddString(CREATED_THREAD_IDS_KEY, response.Id);

            return response;
        }

        /// <summary>
        /// Fire-and-forget deletion. The PlayerPrefs entry is removed even when the request fails,
        /// so DeleteLeftoverThreads will not retry that thread. When OpenAI is not initialized it
        /// returns without touching prefs or invoking the callback.
        /// </summary>
        public async void DeleteThreadAsync(string threadId, Action<bool> callback = null)
        {
            if (!InitializedOpenAI)
            {
                Debug.Log($"Cannot delete thread with id {threadId}, OpenAI not initialized.");

                return;
            }

            Debug.Log($"Deleting thread with id: {threadId}");

            bool result;

            try
            {
                result = await AzureGPT4Client.ThreadsEndpoint.DeleteThreadAsync(threadId);
            }
            catch
            {
                result = false;
            }

            PlayerPrefUtility.RemoveString(CREATED_THREAD_IDS_KEY, threadId);

            callback?.Invoke(result);
        }

        /// <summary>
        /// Exceptions from the request propagate to the caller, and in that case the PlayerPrefs
        /// entry is not removed.
        /// </summary>
        public async Task<bool> DeleteThreadTask(string threadId)
        {
            if (!InitializedOpenAI)
            {
                Debug.Log($"Cannot delete thread with id {threadId}, OpenAI not initialized.");

                return false;
            }

            Debug.Log($"Deleting thread with id: {threadId}");

            // Skip handling exception, exceptions are handled by call to this method
            bool result = await AzureGPT4Client.ThreadsEndpoint.DeleteThreadAsync(threadId);

            PlayerPrefUtility.RemoveString(CREATED_THREAD_IDS_KEY, threadId);

            return result;
        }

        /// <summary>
        /// Deletes every thread id recorded in PlayerPrefs, one at a time, ignoring any failures.
        /// Then it blanks the key, so ids whose deletion failed are also forgotten.
        /// </summary>
        private async Task DeleteLeftoverThreads()
        {
            if (!InitializedOpenAI)
            {
                Debug.Log("Cannot delete leftover threads, OpenAI not initialized.");

                return;
            }

            List<string> threadIds = PlayerPrefUtility.GetStrings(CREATED_THREAD_IDS_KEY);
            if (threadIds.Count == 0)
                return;

            Debug.Log($"[AISystem] Found {threadIds.Count} leftover threads to delete");

            foreach (string threadId in threadIds)
            {
                try
                {
                    await AzureGPT4Client.ThreadsEndpoint.DeleteThreadAsync(threadId);
                }
                catch
                {
                }
            }

            PlayerPrefs.SetString(CREATED_THREAD_IDS_KEY, string.Empty);
        }

        /// <summary>
        /// Starts VoiceDownloadRoutine as a coroutine on this component. The result arrives later
        /// through callback.
        /// </summary>
        public void DownloadVoiceData(UserInOrganization user, Action<DataRequestResult<AICharacterVoice[]>> callback)
        {
            StartCoroutine(VoiceDownloadRoutine(user, callback));
        }

        /// <summary>
        /// Loads voice data from the per-user cache file, which holds JSON that is already
        /// decrypted. A missing file or empty content reports an error and leaves LoadedVoiceData
        /// as it was.
        /// </summary>
        public void LoadVoiceDataFromFileCache(UserInOrganization user,
            Action<DataRequestResult<AICharacterVoice[]>> callback)
        {
            var cache = EchoApp.GetSharedSystem<CacheSystem>(mustBeInitialized: false);
            if (!cache.FileExists(user, CACHE_FILE_NAME))
            {
                Debug.Log("[AISystem] No ai character voices in cache");

                callback?.Invoke(DataRequestResult<AICharacterVoice[]>.CreateError("No ai character voices in cache"));

                return;
            }

            var cachePath = cache.GetCachePathForUser(user, CACHE_FILE_NAME);
            var json = cache.ReadTextFromCache(cachePath);
            if (string.IsNullOrEmpty(json))
            {
                Debug.LogError("[AISystem] Failed to read ai voices from cache.");

                callback?.Invoke(DataRequestResult<AICharacterVoice[]>.CreateError("Failed to read ai voices from cache."));

                return;
            }

            Debug.Log("[AISystem] Successfully read cached ai character voices");

            LoadVoiceDataFromJson(json, callback);
        }

        /// <summary>
        /// Requires an earlier successful VoiceDownloadRoutine. It writes the decrypted JSON to the
        /// cache and parses it again into LoadedVoiceData. With no download yet, the field is null
        /// and parsing sets an empty array.
        /// </summary>
        public void LoadAndSaveVoiceDataFromDownloadedJson(UserInOrganization user)
        {
            var cache = EchoApp.GetSharedSystem<CacheSystem>(mustBeInitialized: false);
            cache.StoreTextToCache(user, _downloadedVoiceJson, CACHE_FILE_NAME, true);

            LoadVoiceDataFromJson(_downloadedVoiceJson);
        }

        /// <summary>
        /// Downloads the voice list through an Azure Functions request, decrypts the response body,
        /// keeps it in _downloadedVoiceJson and parses it. The using block disposes the request
        /// once the coroutine finishes with it.
        /// </summary>
        public IEnumerator VoiceDownloadRoutine(UserInOrganization user,
            Action<DataRequestResult<AICharacterVoice[]>> callback = null)
        {
            using (UnityWebRequest request = AzureFunctionsRequest.Get(user, "GetAICharacterVoices"))
            {
                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError($"[AISystem] Failed retrieving AI character voices: {request.error}");

                    callback?.Invoke(DataRequestResult<AICharacterVoice[]>.CreateError(request.error));
                }
                else
                {
                    Debug.Log("[AISystem] Successfully downloaded AI character voices");

                    _downloadedVoiceJson = EncryptionUtility.DecryptString(request.downloadHandler.text);

                    LoadVoiceDataFromJson(_downloadedVoiceJson, callback);
                }
            }
        }
        
        /// <summary>
        /// An empty input sets LoadedVoiceData to an empty array instead of null, so later
        /// iteration finds nothing instead of failing. Otherwise the JSON is read as an array of
        /// AICharacterVoice.
        /// </summary>
        private void LoadVoiceDataFromJson(string json, Action<DataRequestResult<AICharacterVoice[]>> callback = null)
        {
            if (string.IsNullOrEmpty(json))
            {
                Debug.LogWarning("Failed to load voice data from json. Json is null or empty.");

                LoadedVoiceData = Array.Empty<AICharacterVoice>();

                callback?.Invoke(DataRequestResult<AICharacterVoice[]>.CreateError("Json is null or empty."));

                return;
            }

            AICharacterVoice[] voices = JsonConvert.DeserializeObject<AICharacterVoice[]>(json);
            LoadedVoiceData = voices;

            callback?.Invoke(DataRequestResult<AICharacterVoice[]>.CreateSuccess(LoadedVoiceData));
        }
        
        /// <summary>
        /// Removes the first assistant with this id. The break right after Remove is needed,
        /// because continuing the foreach after changing the list would throw
        /// InvalidOperationException.
        /// </summary>
        private void RemoveLoadedAssistant(string assistantId)
        {
            foreach (AssistantResponse assistant in _loadedAssistants)
            {
                if (assistant.Id == assistantId)
                {
                    _loadedAssistants.Remove(assistant);

                    break;
                }
            }
        }

        /// <summary>
        /// Override point for subclasses, run as part of OpenAI initialization.
        /// </summary>
        protected virtual void OnInitializeOpenAI()
        {
        }

        /// <summary>
        /// Override point for subclasses. InitializeElevenLabsAsync calls it after prefetching
        /// voices and before setting InitializedElevenLabs.
        /// </summary>
        protected virtual void OnInitializeElevenLabs()
        {
        }

        /// <summary>
        /// Builds the assistant definition in a fixed order: identity and personality, then either
        /// preset instructions or a custom backstory, then tools, knowledge and finally language.
        /// The options add only the vector store files and the interactable data used by the MODEL
        /// and ALL knowledge types.
        /// </summary>
        private AssistantBuilder CreateBaseAssistantBuild(string assistantName, ScenarioData scenario,
            AICharacterContent content, CreateOrModifyAssistantOptions options)
        {
            // General instructions
            AssistantBuilder assistantBuilder = new AssistantBuilder(assistantName, _baseAssistantSettings)
                .SetName(content.name)
                .SetPersonality(content.personality);

            // Select instructions set
            if (content.preset != AICharacterPreset.NONE)
            {
                // Preset instructions
                AssistantResponse presetAssistant = GetPresetAssistant(content.preset, content.language);

                if (presetAssistant != null)
                {
                    assistantBuilder
                        .SetPresetInstructions(presetAssistant.Instructions);
                }
                else
                {
                    Debug.LogWarning($"[AISystem] No preset assistant loaded for {content.preset} ({content.language}).");
                }
            }
            else
            {
                // Custom backstory
                assistantBuilder
                    .SetBackstory(content.backstory, content.language);
            }

            // Actions
            assistantBuilder.AddPresentationFunction();

            if (!content.presentation.illustrations.IsNullOrEmpty())
            {
                assistantBuilder.AddVisualizationFunction(content.presentation.illustrations);
            }
            
            // File search through a vector store applies only to custom characters. Preset
            // characters ignore usesVectorStore.
            if (content.preset == AICharacterPreset.NONE && options.usesVectorStore)
            {
                assistantBuilder.SetVectorStoreUsage(options.files);
            }

            // Actions
            if (scenario.HasInteractables())
            {
                assistantBuilder.SetAllActionTypes();
            }

            // Scenario knowledge needs both a tier other than INDIVIDUAL and interactables in the
            // scenario.
            if (scenario.scenarioContent.meta.subscription != SubscriptionTier.INDIVIDUAL && scenario.HasInteractables())
            {
                assistantBuilder.SetScenarioKnowledge(scenario);
            }

            if (content.memory.enabled)
            {
                assistantBuilder.SetMemoryUsage();
            }
            
            if(content.mail.enabled)
            {
                assistantBuilder.AddMailFunction();
            }

            if (content.internet.enabled)
            {
                assistantBuilder.AddWebSearchFunction();
            }

            // Knowledge based on knowledge type
            InteractableKnowledgeType knowledgeType = content.knowledgeType;
            // Only these three knowledge types add interactable knowledge. Any other value adds
            // nothing here.
            switch (knowledgeType)
            {
                case InteractableKnowledgeType.SCENARIO:
                    assistantBuilder.SetInteractableKnowledge(knowledgeType, scenario.scenarioContent.interactables);
                    break;
                case InteractableKnowledgeType.MODEL:
                    // MODEL filters the interactable data passed in the options down to the
                    // scenario's model. SCENARIO uses the scenario's own interactables, and ALL
                    // uses every item from the options.
                    InteractableData[] interactableDataForModel =
                        InteractableUtility.GetInteractableDataForModel(scenario.modelIdentifier,
                            options.interactableData);
                    assistantBuilder.SetInteractableKnowledge(knowledgeType, interactableDataForModel);
                    break;
                case InteractableKnowledgeType.ALL:
                    assistantBuilder.SetInteractableKnowledge(knowledgeType, options.interactableData);
                    break;
            }

            // Language
            assistantBuilder.SetLanguage(content.language);

            return assistantBuilder;
        }

        /// <summary>
        /// Only the title is lowercased, and the organization and identifier are kept as they are.
        /// For example, "org", "Fire Drill" and "c7" give "org_fire drill_c7". The identifier at
        /// the end is what GetLoadedAssistantByCharacterId matches.
        /// </summary>
        public static string FormatAssistantName(string organization, string scenarioTitle, string identifier)
        {
            scenarioTitle = scenarioTitle.ToLower();
            return organization + "_" + scenarioTitle + "_" + identifier;
        }

        /// <summary>
        /// Deletes the ElevenLabs TextToSpeech folder under the REST download cache, including all
        /// its contents. It does nothing when the folder is absent.
        /// </summary>
        public static void DeleteTextToSpeechDataCache()
        {
            // Get the caching directory
            var cacheDir = Rest.DownloadCacheDirectory;

            // Path to the TextToSpeech folder inside the ElevenLabs folder
            var textToSpeechDir = System.IO.Path.Combine(System.IO.Path.Combine(cacheDir, "ElevenLabs"), "TextToSpeech");

            // Check if the directory exists
            if (System.IO.Directory.Exists(textToSpeechDir))
            {
                // Delete the directory and its contents
                System.IO.Directory.Delete(textToSpeechDir, true);
                Debug.Log("Text to speech data cache deleted");
            }
        }

        /// <summary>
        /// Takes local midnight of tomorrow, pairs it with the W. Europe Standard Time zone through
        /// DateTimeWithZone, and returns its LocalTime. FindSystemTimeZoneById throws when the
        /// system does not know that id, and then the unadjusted value of DateTime.Today plus one
        /// day is returned.
        /// </summary>
        public DateTime GetInteractionRefreshTime()
        {
            var refreshTime = DateTime.Today.AddDays(1);

            try
            {
                var dt = new DateTimeWithZone(refreshTime,
                    TimeZoneInfo.FindSystemTimeZoneById("W. Europe Standard Time"));

                return dt.LocalTime;
            }
            catch (Exception e)
            {
                Debug.LogWarning(
                    $"Failed to get W. Europe Standard Time timezone: {e.Message}. Falling back to UTC time.");

                return refreshTime;
            }
        }

        /// <summary>
        /// Maps each response kind to its entry in the localized string group and wraps it. An enum
        /// value not listed here throws ArgumentOutOfRangeException.
        /// </summary>
        public ILocalizedString GetLocalizedResponseString(LocalizedAIResponse response)
        {
            switch (response)
            {
                case LocalizedAIResponse.LATE_RESPONSE:
                    return new UnityLocalizedString(_localizedStrings[GroupedLocalizedString
                        .ECHO_AI_LATE_RESPONSE_MESSAGE]);
                case LocalizedAIResponse.TIMEOUT_RESPONSE:
                    return new UnityLocalizedString(_localizedStrings[GroupedLocalizedString
                        .ECHO_AI_RESPONSE_TIMEOUT_MESSAGE]);
                case LocalizedAIResponse.INTERACTION_LIMIT_REACHED_RESPONSE:
                    return new UnityLocalizedString(_localizedStrings[GroupedLocalizedString
                        .EXPLORE_AI_DAILY_INTERACTION_LIMIT_REACHED_MESSAGE]);
                case LocalizedAIResponse.INTERACTION_LIMIT_WAIT_TIME_RESPONSE:
                    return new UnityLocalizedString(_localizedStrings[GroupedLocalizedString
                        .EXPLORE_AI_DAILY_INTERACTION_LIMIT_REACHED_WAIT_TIME]);
                case LocalizedAIResponse.PRESENTATION_SETUP_RESPONSE:
                    return new UnityLocalizedString(_localizedStrings[GroupedLocalizedString
                        .ECHO_AI_PRESENTATION_SETUP_MESSAGE]);
                case LocalizedAIResponse.MAIL_PREPARATION_REPSONSE:
                    return new UnityLocalizedString(_localizedStrings[GroupedLocalizedString
                        .ECHO_AI_MAIL_PREPARATION_MESSAGE]);
                case LocalizedAIResponse.WEB_SEARCH_PREPARATION_RESPONSE:
                    return new UnityLocalizedString(_localizedStrings[GroupedLocalizedString
                        .ECHO_AI_WEB_SEARCH_PREPERATION_MESSAGE]);
                default:
                    throw new ArgumentOutOfRangeException(nameof(response), response, null);
            }
        }

        /// <summary>
        /// Resets loaded assistants, cached voices, character settings and both init flags. The
        /// clients, preset assistants, session data and LoadedVoiceData are kept, so a later
        /// InitializeElevenLabsAsync call builds a new client and prefetches the voices again.
        /// </summary>
        private void OnLoggedOut()
        {
            _loadedAssistants.Clear();
            _loadedVoices.Clear();
            CharacterSettings = null;
            InitializedOpenAI = false;
            InitializedElevenLabs = false;
        }

        /// <summary>
        /// Pairs one preset assistant id with the locale string that GetPresetAssistant compares
        /// against the character language.
        /// </summary>
        private struct LocalizedPresetAssistantInfo
        {
            public string assistantId;
            public string locale;

            public LocalizedPresetAssistantInfo(string assistantId, string locale)
            {
                this.assistantId = assistantId;
                this.locale = locale;
            }
        }
    }
}
