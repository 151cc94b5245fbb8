using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Echo.AI;
using Echo.Auth;
using Echo.Networking;
using Echo.Scenario;
using Echo.Shared;
using Echo.Shared.AI;
using Echo.Shared.Api;
using Echo.UI;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static Echo.Tests.ExploreTestKit;

namespace Echo.Tests
{
    /// <summary>
    /// An individual Explore session on the running Explore app: the selected scenario loaded behind the loading screen,
    /// played from the session page and left again.
    /// </summary>
    public class ExploreSessionTests : BackendTestBase
    {
        private readonly ExploreMenuManager _menu;
        private readonly ExploreMenuPage[] _pages;
        private readonly Auth0LoginManager _loginManager;
        private readonly ExploreLocalSessionLoadingScreen _loadingScreen;
        private readonly Image _loadingIndicator;
        private readonly ExploreIndividualSessionStatusUI _status;
        private int _left;
        private readonly ExploreConversationalSessionStatusUI _conversation;
        private int _loaded;
        private int _unloaded;

        public ExploreSessionTests()
        {
            GameObject app = StartExplore();
            SignIn(EchoExplore.authentication, ANNA_TOKEN);
            UserInOrganization user = EchoExplore.authentication.currentUser;
            DataRequestUpdate<ScenarioData>? scenarios = null;
            bool models = false, interactables = false;
            EchoExplore.scenario.DownloadScenarios(user, ScenarioDownloadOptions.ForUser(user), u => scenarios = u);
            EchoExplore.models.DownloadModels(user, callback: r => models = r.success);
            EchoExplore.interactables.DownloadInteractables(user, callback: r => interactables = r.success);
            Assert.True(WaitForBackend(() => scenarios?.IsDone == true && models && interactables));

            SceneManager.SetActiveScene(SceneManager.GetSceneByName(EchoExplore.SCENE_NAME));
            _menu = ExploreMenu(app, out _pages, out _loginManager, "[Scenarios]", "[LoadingScreen]", "[Session]", "[Login]", "[Conversation]");
            _loadingScreen = _pages[1].gameObject.AddComponent<ExploreLocalSessionLoadingScreen>();
            _loadingIndicator = Child<Image>("Fill", _pages[1].gameObject);
            Set(_loadingScreen, "loadingIndicator", _loadingIndicator);
            Set(_loadingScreen, "_menuManager", _menu);
            Set(_loadingScreen, "_loginManager", _loginManager);
            Set(_loadingScreen, "_interactableSessionPage", _pages[2]);
            var onLoaded = new UnityEvent();
            onLoaded.AddListener(() => _loaded++);
            Set(_loadingScreen, "onLoadingComplete", onLoaded);
            var onUnloaded = new UnityEvent();
            onUnloaded.AddListener(() => _unloaded++);
            Set(_loadingScreen, "onUnloadingComplete", onUnloaded);
            _status = _pages[2].gameObject.AddComponent<ExploreIndividualSessionStatusUI>();
            Set(_status, "statusText", Child<TMPro.TextMeshProUGUI>("Status", _pages[2].gameObject));
            foreach (var (field, key, text) in new[] { ("statusScenarioLoadedText", "status.loaded", "Ready to start"), ("statusScenarioStartText", "status.started", "Started"), ("statusScenarioStopText", "status.stopped", "Stopped") })
            {
                Set(_status, field, Localized(key, text));
            }

            var onLeave = new UnityEvent();
            onLeave.AddListener(() => _left++);
            Set(_status, "onLeaveSession", onLeave);
            Set(_loadingScreen, "_conversationalSessionPage", (Optional<MenuPage>)_pages[4]);
            _conversation = _pages[4].gameObject.AddComponent<ExploreConversationalSessionStatusUI>();
            Set(_pages[4].gameObject.AddComponent<ExploreConversationalSessionPageDecorator>(), "_statusUI", _conversation);
            _menu.gameObject.SetActive(true);
            EngineLoop.Run(30);

            Select("Monitor alarm");
            EchoExplore.SetSessionType(ExploreSessionType.INDIVIDUAL);
        }

        private static void Select(string title)
        {
            EchoExplore.scenario.SetSelectedScenario(EchoExplore.scenario.GetLoadedScenarios().First(s => s.scenarioContent.meta.title == title));
        }

        private void RegisterScenesOfSelectedModel()
        {
            var loadInfo = new ScenarioLoadInfo { model = EchoExplore.models.GetLoadedModelByIdentifier(EchoExplore.scenario.SelectedScenario.modelIdentifier) };
            Addressables.RegisterScene(ContentSystem.GetFullCatalogInteractableSceneKey(loadInfo));
            Addressables.RegisterScene(ContentSystem.GetFullCatalogModelSceneKey(loadInfo));
        }

        /// <summary>The intake conversation, with its AI prepared behind the licence check, loaded and played by a signed-in user.</summary>
        private ScenarioData PlayIntakeConversation()
        {
            Select("Intake conversation");
            RegisterScenesOfSelectedModel();
            Set(_loginManager, "_currentLoginState", LoginState.stateLoggedIn);
            ScenarioData scenario = EchoExplore.scenario.SelectedScenario;
            PrepareAI(scenario);

            EchoExplore.authentication.LoginSuccess(); // as the login manager reports the sign-in: a registered user's session
            _menu.OpenPageByName("[LoadingScreen]");
            Assert.True(EngineLoop.RunUntil(() => EchoExplore.CurrentState == ExploreState.PLAYING_SCENARIO, 500));
            return scenario;
        }

        [Fact]
        public void LoadingScreenLoadsTheSelectedScenarioOpensTheSessionAndUnloadsItAgain()
        {
            RegisterScenesOfSelectedModel();

            _menu.OpenPageByName("[LoadingScreen]");
            Assert.True(EngineLoop.RunUntil(() => _loaded == 1, 500));
            EngineLoop.Run(30);

            Assert.True(_loadingIndicator.fillAmount >= 0.5f);
            Assert.True(_pages[2].gameObject.activeSelf);
            Assert.False(_pages[1].gameObject.activeSelf);
            Assert.Equal(ExploreState.LOADED_SCENARIO, EchoExplore.CurrentState);
            Assert.Equal(ScenarioPlayMode.LOCAL, EchoExplore.scenarioPlaying.CurrentPlayMode);
            Assert.True(EchoExplore.HasLoadedOrIsLoadingScenarioScenes);
            Assert.Equal("Ready to start", Text(_status, "statusText"));

            EchoExplore.scenarioPlaying.StartScenario();
            Assert.True(EngineLoop.RunUntil(() => EchoExplore.CurrentState == ExploreState.PLAYING_SCENARIO, 200));
            Assert.Equal("Started", Text(_status, "statusText"));
            _status.OnBackButtonPressed();
            Assert.Equal(1, _left);
            Assert.Equal(ExploreState.STOPPED_SCENARIO, EchoExplore.CurrentState);
            Assert.Equal(ScenarioState.NONE, EchoExplore.scenarioPlaying.CurrentState);

            Set(_loginManager, "_currentLoginState", LoginState.stateLoggedIn);
            _menu.OpenPageByName("[LoadingScreen]");
            Assert.True(EngineLoop.RunUntil(() => _unloaded == 1, 500));
            Assert.False(EchoExplore.HasLoadedOrIsLoadingScenarioScenes);
            Assert.Equal(EchoApp.DEFAULT_LOBBY_SCENE_NAME, SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void AConversationStartsByItselfAndGoingBackStopsItAndUnloadsItsScenes()
        {
            Select("Intake conversation");
            RegisterScenesOfSelectedModel();
            Set(_loginManager, "_currentLoginState", LoginState.stateLoggedIn);

            _menu.OpenPageByName("[LoadingScreen]");
            Assert.True(EngineLoop.RunUntil(() => EchoExplore.CurrentState == ExploreState.PLAYING_SCENARIO, 500));
            EngineLoop.Run(30);
            Assert.True(_pages[4].gameObject.activeSelf);
            Assert.False(_pages[2].gameObject.activeSelf);

            _menu.PreviousPage();
            Assert.Equal(ScenarioState.NONE, EchoExplore.scenarioPlaying.CurrentState);
            Assert.True(EngineLoop.RunUntil(() => _unloaded == 1, 500));
            Assert.False(EchoExplore.HasLoadedOrIsLoadingScenarioScenes);
        }

        [Fact]
        public void AnAIInteractionOfTheSessionIsCountedAndTheChatInputComesBack()
        {
            // Behind the licence check: the AI keys, assistants and threads that the loading screen prepares once it passes.
            Select("Intake conversation");
            ScenarioData scenario = EchoExplore.scenario.SelectedScenario;
            UserInOrganization user = EchoExplore.authentication.currentUser;
            AISystem ai = EchoExplore.ai;
            Task openAI = ai.InitializeOpenAIAsync(user.organization_content.openAiKey);
            Task elevenLabs = ai.InitializeElevenLabsAsync(user.organization_content.elevenLabsKey);
            Assert.True(WaitForBackend(() => openAI.IsCompleted && elevenLabs.IsCompleted));
            bool prepared = false;
            IEnumerator<object> Prepare()
            {
                yield return ai.CreateOrModifyAssistantsForScenarioRoutine(user.organization, scenario, CreateOrModifyAssistantOptions.Empty, null);
                yield return ai.CreateSessionDataForScenarioRoutine(user, scenario);
                prepared = true;
            }

            ai.StartCoroutine(Prepare());
            Assert.True(WaitForBackend(() => prepared));

            EchoExplore.authentication.LoginSuccess(); // as the login manager reports the sign-in: a registered user's session
            RegisterScenesOfSelectedModel();
            Set(_loginManager, "_currentLoginState", LoginState.stateLoggedIn);
            _menu.OpenPageByName("[LoadingScreen]");
            Assert.True(EngineLoop.RunUntil(() => EchoExplore.CurrentState == ExploreState.PLAYING_SCENARIO, 500));

            AIChatViewer chat = EchoExplore.aiChat.ChatViewer;

            // The nurse where the spawn system would place her, in sight of the player (a bare character: the start has no prefab).
            AICharacterData nurse = scenario.scenarioContent.aiCharacters[0];
            var character = new GameObject("Nurse");
            character.SetActive(false);
            var component = character.AddComponent<AILocalCharacterComponent>();
            Set(component, "_skin", Child<CrazyMinnow.SALSA.Eyes>("Skin", character).gameObject);
            Set(component, "_audioSource", Child<AudioSource>("Voice", character));
            character.transform.SetParent(TaggedGameObjects.AI.GetComponent<Transform>());
            Transform eyes = TaggedGameObjects.Player.GetComponent<PlayerConversationBehaviour>().EyesTransform;
            character.transform.position = eyes.position + eyes.forward * 2f;
            character.SetActive(true);
            component.OnLocalInstantiate(ai.GetLoadedAssistantByCharacterId(nurse.characterIdentifier), nurse,
                ai.GetLoadedSessionDataByCharacterId(nurse.characterIdentifier));
            Assert.True(EngineLoop.RunUntil(() => chat.IsOpened && component.State == AICharacterState.IN_CONVERSATION, 100));

            var input = Get<TMPro.TMP_InputField>(chat, "_inputField");
            input.onSubmit.Invoke("I have had a headache for two days.");
            Assert.False(input.interactable);
            Assert.True(WaitForBackend(() => input.interactable));
            Assert.True(WaitForBackend(() => EchoExplore.analytics.AICharacterInteractionAmount == 1));
        }

        [Fact]
        public void AConversationWithTheCharacterEndsWithItsPlaythroughUploadedALogbookRowAndItsDialoguesExported()
        {
            Transform logbook = LogbookPage(_menu, out GameObject logbookPage);
            logbookPage.SetActive(true);
            Assert.True(WaitForBackend(() => logbook.GetComponentsInChildren<LogbookListEntry>().Length == 1));
            logbookPage.SetActive(false);

            ScenarioData scenario = PlayIntakeConversation();
            // Behind the licence check: the chat's export, as the chat system enables it once a licence allows the AI.
            EchoExplore.aiChat.GetComponentInChildren<AIChatMessageBoard>().EnableExport(EchoExplore.authentication.currentUser,
                EchoExplore.aiChat.GetComponent<AIChatExporter>());
            SpawnInFrontOfPlayer(scenario.scenarioContent.aiCharacters[0]);
            AIChatViewer window = EchoExplore.aiChat.ChatViewer;
            Assert.True(WaitForBackend(() => window.IsOpened));
            var input = Get<TMP_InputField>(window, "_inputField");
            input.onSubmit.Invoke("I have had a headache for two days.");
            Assert.True(WaitForBackend(() => input.interactable));
            EngineLoop.Run(Mathf.CeilToInt(5f / EngineLoop.FrameTime)); // the progress tracker's minimum recording time

            _conversation.OnBackButtonPressed();
            JArray playthroughs = null;
            Assert.True(WaitForBackend(() => (playthroughs = (JArray)Backend.Snapshot()["organizations"][0]["playthroughs"]).Count == 2
                && ((JArray)playthroughs[1]["dialogues"]).Count == 1));
            Assert.Equal(scenario.scenarioIdentifier, (string)playthroughs[1]["playThroughContent"]["scenarioIdentifier"]);
            Assert.Contains("I have had a headache for two days.", (string)playthroughs[1]["dialogues"][0]["content"]);
            logbookPage.SetActive(true);
            EngineLoop.Run(1);
            Assert.Equal(2, logbook.GetComponentsInChildren<LogbookListEntry>().Length);
            Assert.Equal("Intake conversation", Text(logbook.GetChild(0).GetComponent<LogbookListEntry>(), "_logbookEntryScenario"));
        }

        [Fact]
        public void AFailedSceneLoadReturnsASignedOutUserToTheLogin()
        {
            _menu.OpenPageByName("[LoadingScreen]");
            Assert.True(EngineLoop.RunUntil(() => _pages[3].gameObject.activeSelf, 500));
            EngineLoop.Run(30);

            Assert.Equal(0, _loaded);
            Assert.False(_pages[1].gameObject.activeSelf);
            Assert.Equal(ScenarioState.NONE, EchoExplore.scenarioPlaying.CurrentState);
        }

        [Fact]
        public void ATraineeWhoAsksTheCharacterForAPresentationSeesItsSlideInTheChatWindowAndTheCharacterIsFreeAfterItsReply()
        {
            AICharacterData nurse = PlayIntakeConversation().scenarioContent.aiCharacters[0];
            Assert.Equal(nurse.assistantIdentifier, EchoExplore.ai.GetLoadedAssistantByCharacterId(nurse.characterIdentifier)?.Id);

            AILocalCharacterComponent character = SpawnInFrontOfPlayer(nurse);
            AIChatViewer window = EchoExplore.aiChat.ChatViewer;
            Assert.True(WaitForBackend(() => window.IsOpened && character.State == AICharacterState.IN_CONVERSATION));

            var input = Get<TMP_InputField>(window, "_inputField");
            input.onSubmit.Invoke("Could you give me a presentation in bullet points, topic: the admission?");
            Transform slides = Get<GameObject>(window.GetComponent<AIPresentationViewer>(), "_presentationContent").transform;
            Assert.True(WaitForBackend(() => slides.childCount == 1));
            Assert.True(EngineLoop.RunUntil(() => !character.IsBusy && input.interactable, 2000));

            Assert.Same(window.GetComponent<AIPresentationViewer>(), EchoExplore.aiChat.GetComponent<ExploreAIPresentationSystem>().PresentationViewer);
            Transform slide = slides.GetChild(0);
            Assert.True(slide.gameObject.activeInHierarchy);
            Assert.Equal("the admission", slide.GetChild(0).GetComponent<TMP_Text>().text);
            string bulletPoints = slide.GetChild(1).GetComponent<TMP_Text>().text;
            Assert.StartsWith("- The topic: the admission", bulletPoints);
            string[] replies = EchoExplore.aiChat.MessageBoard.GetAIMessages(character.ConversationBehaviour.ChatUser).Skip(1).Select(m => m.text).ToArray();
            Assert.Equal(new[] { EchoExplore.ai.GetLocalizedResponseString(LocalizedAIResponse.PRESENTATION_SETUP_RESPONSE).GetLocalizedString(), "You said: " + bulletPoints }, replies);
            Assert.False(EchoExplore.aiChat.MessageBoard.HasPendingPartialText);
        }
    }
}
