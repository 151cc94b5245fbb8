using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using Echo.AI;
using Echo.Example;
using Echo.Generated;
using Echo.Scenario;
using Echo.Shared;
using Echo.Shared.AI;
using Echo.Shared.Settings;
using Newtonsoft.Json.Linq;
using OpenAI.Assistants;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Xunit;

namespace Echo.Tests.AI
{
    public class AICharacterConversationTests : BackendTestBase
    {
        /// <summary>The app's platform data as ExploreDataProvider gives it (that one needs the Explore app root).</summary>
        private class Platform : MonoBehaviour, IPlatformDataProvider
        {
            public UserInOrganization user;
#pragma warning disable CS0067
            public event System.Action ContentLoaded;
#pragma warning restore CS0067
            public JObject GetUserData() => JObject.FromObject(user);
            public bool IsVRPlatform() => false;
            public EchoAppType GetAppType() => EchoAppType.EXPLORE;
            public SubscriptionTier GetSubscriptionTier() => SubscriptionTier.TEAM;
        }

        /// <summary>The player's side as PlayerConversationBehaviour offers it (that one needs the Explore app root).</summary>
        private class Player : MonoBehaviour, IPlayerConversationBehaviour
        {
            public Transform EyesTransform => transform;
            public bool IsInputtingText => false;
        }

        private AISystem _ai;
        private UserInOrganization _user;
        private AIChatMessageBoard _board;
        private AIChatViewer _viewer;
        private AILocalCharacterComponent _character;
        private AudioSource _voice;
        private Animator _animator;

        private void BuildScene()
        {
            GameObject app = Start(AppRoots.BuildExplore());
            app.transform.Find("AI").gameObject.SetActive(false); // the standalone character scene below has its own
            var authentication = app.GetComponent<AuthenticationSystem>();
            SignIn(authentication, ANNA_TOKEN);
            _user = authentication.currentUser;

            LocalizationSettings.AvailableLocales.AddLocale(Locale.CreateLocale("en"));
            foreach (GroupedLocalizedString key in new[] { GroupedLocalizedString.ECHO_AI_LATE_RESPONSE_MESSAGE,
                GroupedLocalizedString.ECHO_AI_RESPONSE_TIMEOUT_MESSAGE, GroupedLocalizedString.EXPLORE_AI_DAILY_INTERACTION_LIMIT_REACHED_MESSAGE,
                GroupedLocalizedString.EXPLORE_AI_DAILY_INTERACTION_LIMIT_REACHED_WAIT_TIME, GroupedLocalizedString.ECHO_AI_PRESENTATION_SETUP_MESSAGE,
                GroupedLocalizedString.ECHO_AI_MAIL_PREPARATION_MESSAGE, GroupedLocalizedString.ECHO_AI_WEB_SEARCH_PREPERATION_MESSAGE })
            {
                LocalizationSettings.AddStringEntry("AI", ((long)key).ToString(), "en", key + " text.");
            }

            var strings = ScriptableObject.CreateInstance<LocalizedStringGroup>();
            Set(strings, "_table", new LocalizedStringTable("AI"));
            var assistantSettings = ScriptableObject.CreateInstance<AssistantSettings>();
            assistantSettings.instructions = new List<string>();

            var ai = new GameObject("AI") { tag = "AI" };
            ai.SetActive(false);
            ai.transform.SetParent(app.transform);
            _ai = ai.AddComponent<AISystem>();
            Set(_ai, "_baseAssistantSettings", assistantSettings);
            Set(_ai, "_localizedStrings", strings);
            var chat = ai.AddComponent<AIChatSystem>();
            var board = new GameObject("Chat");
            board.transform.SetParent(ai.transform);
            _board = board.AddComponent<AIChatMessageBoard>();
            Set(chat, "_messageBoard", _board);
            var viewer = new GameObject("Viewer");
            viewer.transform.SetParent(board.transform);
            var input = new GameObject("Input").AddComponent<TMP_InputField>();
            input.placeholder = new GameObject("Hint").AddComponent<TextMeshProUGUI>();
            _viewer = viewer.AddComponent<AIChatViewer>();
            Set(_viewer, "_messageBoard", _board);
            Set(_viewer, "_inputField", input);
            Set(_viewer, "_messageContainer", viewer.transform);
            Set(_viewer, "_messagePrefab", new GameObject("Message").AddComponent<TextMeshProUGUI>());
            ai.SetActive(true);

            var provider = new GameObject("Provider") { tag = "Provider" };
            provider.AddComponent<Platform>().user = _user;
            provider.AddComponent<StandaloneScenarioDataProvider>();

            AICharacterVoice[] voices = null;
            _ai.DownloadVoiceData(_user, result => voices = result.data);
            WaitFor(() => voices != null);
            WaitFor(_ai.InitializeOpenAIAsync(_user.organization_content.openAiKey));
            WaitFor(_ai.InitializeElevenLabsAsync(_user.organization_content.elevenLabsKey));
        }

        private void SpawnCharacter()
        {
            ScenarioData scenario = ScenarioData.IndividualConversational;
            scenario.scenarioContent.meta.title = "Pump Room";
            AICharacterContent content = AICharacterContent.Default;
            content.name = "Sophie";
            content.language = "en";
            content.voiceIdentifier = "YUdpWWny7k5yb4QCeweX";
            scenario.scenarioContent.aiCharacters.Add(AICharacterData.FromContent(content));
            bool prepared = false;
            IEnumerator<object> Prepare()
            {
                yield return _ai.CreateOrModifyAssistantsForScenarioRoutine(_user.organization, scenario, CreateOrModifyAssistantOptions.Empty, null);
                yield return _ai.CreateSessionDataForScenarioRoutine(_user, scenario);
                prepared = true;
            }

            _ai.StartCoroutine(Prepare());
            WaitFor(() => prepared);
            AICharacterData data = scenario.scenarioContent.aiCharacters[0];

            _character = ExploreTestKit.LocalAICharacter("Sophie");
            _animator = _character.GetComponentInChildren<Animator>(true);
            _voice = _character.LocalAudioSource;
            _character.gameObject.SetActive(true);
            EngineLoop.Step();

            _character.OnLocalInstantiate(_ai.GetLoadedAssistantByCharacterId(data.characterIdentifier), data,
                _ai.GetLoadedSessionDataByCharacterId(data.characterIdentifier));
            WaitFor(() => !_character.IsInitializing);
        }

        private JObject DialogueParameters()
        {
            AICharacterSessionData session = _character.SessionData;
            return new JObject
            {
                ["api_key"] = _ai.AzureGPT4Configuration.ApiKey,
                ["thread_id"] = session.threadId,
                ["assistant_id"] = session.assistantId,
                ["voice_id"] = session.voiceId,
                ["language"] = session.language
            };
        }

        private static void WaitFor(System.Func<bool> condition, int frames = 2000)
        {
            for (int i = 0; i < frames && !condition(); i++)
            {
                EngineLoop.Step();
                Thread.Sleep(1);
            }

            Assert.True(condition());
        }

        private static void WaitFor(Task task)
        {
            WaitFor(() => task.IsCompleted);
            task.GetAwaiter().GetResult();
        }

        [Fact]
        public void CharacterAnswersTypedTextInTheChatWhileTalkingItsVoice()
        {
            BuildScene();
            SpawnCharacter();
            ChatUser player = ChatUser.Player(_user.name);
            _viewer.SetInputUser(player);
            _viewer.Open();
            _character.StartConversation(new GameObject("Player").AddComponent<Player>());
            Assert.Equal(AICharacterState.IN_CONVERSATION, _character.State);

            _board.PostMessageAsPlayer(player, "Where is the valve?");
            Task exchange = AICharacterAPI.CreateDialogueAsync(_user.streaming_api_url + "thread_run/text", "Where is the valve?",
                DialogueParameters(), CancellationToken.None).AsTask();
            WaitFor(() => _animator.GetBool("Talk"));
            Assert.True(_voice.isPlaying);
            WaitFor(exchange);
            WaitFor(() => !_character.IsBusy);

            Assert.False(_animator.GetBool("Talk"));
            Assert.Equal(new[] { "Where is the valve?", "You said: Where is the valve?" },
                _board.GetAIMessages(_character.ConversationBehaviour.ChatUser).Select(message => message.text));
            Assert.EndsWith(": You said: Where is the valve?", _viewer.transform.GetChild(_viewer.transform.childCount - 1).GetComponent<TMP_Text>().text);

            _character.EndConversation();
            WaitFor(() => _character.State == AICharacterState.IDLE);
        }

        [Fact]
        public void AConversationEndedBeforeAnyExchangeEnds()
        {
            BuildScene();
            SpawnCharacter();
            _viewer.Open();
            _character.StartConversation(new GameObject("Player").AddComponent<Player>());

            _character.EndConversation();
            WaitFor(() => _character.State == AICharacterState.IDLE);
        }

        [Fact]
        public void CharacterGivesItsLateReactionWhenTheAnswerTakesLong()
        {
            BuildScene();
            SpawnCharacter();
            _viewer.Open();
            _character.StartConversation(new GameObject("Player").AddComponent<Player>());

            _character.ConversationBehaviour.OnExchangeStarted(MessageType.TEXT);
            EngineLoop.Run(Mathf.CeilToInt(5.9f / EngineLoop.FrameTime));
            Assert.False(_voice.isPlaying);
            EngineLoop.Run(10);

            Assert.True(_voice.isPlaying);
            Assert.True(_character.IsBusy);
        }
    }
}
