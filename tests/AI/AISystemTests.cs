using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Echo.AI;
using Echo.Example;
using Echo.Networking;
using Echo.Scenario;
using OpenAI.Assistants;
using OpenUtility.Data;
using UnityEngine;
using Xunit;

namespace Echo.Tests.AI
{
    public class AISystemTests : BackendTestBase
    {
        private AISystem _ai;
        private UserInOrganization _user;

        private void StartAISystem()
        {
            GameObject app = Start(AppRoots.BuildExplore());
            var authentication = app.GetComponent<AuthenticationSystem>();
            SignIn(authentication, ANNA_TOKEN);
            _user = authentication.currentUser;
            _ai = app.GetComponentInChildren<AISystem>();
            var settings = ScriptableObject.CreateInstance<AssistantSettings>();
            settings.instructions = new List<string> { "Keep your answers short." };
            Set(_ai, "_baseAssistantSettings", settings);
        }

        private static ScenarioData ScenarioWithCharacter(string name)
        {
            ScenarioData scenario = ScenarioData.IndividualConversational;
            scenario.scenarioContent.meta.title = "Pump Room";
            AICharacterContent content = AICharacterContent.Default;
            content.name = name;
            content.language = "en";
            content.voiceIdentifier = "YUdpWWny7k5yb4QCeweX";
            content.backstory = "I keep the pumps running";
            content.mail.enabled = true;
            scenario.scenarioContent.aiCharacters.Add(AICharacterData.FromContent(content));
            return scenario;
        }

        private void Run(IEnumerator routine)
        {
            bool done = false;
            IEnumerator Wrap()
            {
                yield return routine;
                done = true;
            }

            _ai.StartCoroutine(Wrap());
            EngineLoop.RunUntil(() => done, 500);
            Assert.True(done);
        }

        private static T Await<T>(Task<T> task)
        {
            EngineLoop.RunUntil(() => task.IsCompleted, 500);
            return task.Result;
        }

        [Fact]
        public void OpenAIStartsOnlyWithTheOrganisationKey()
        {
            StartAISystem();

            Assert.False(Await(_ai.InitializeOpenAIAsync(string.Empty)).success);
            Assert.False(_ai.InitializedOpenAI);
            Assert.True(Await(_ai.InitializeOpenAIAsync(_user.organization_content.openAiKey)).success);
            Assert.Equal(_user.organization_content.openAiKey, _ai.AzureGPT4Configuration.ApiKey);
        }

        [Fact]
        public void AssistantsOfAScenarioAreCreatedModifiedAndDeletedWithItsCharacters()
        {
            StartAISystem();
            Await(_ai.InitializeOpenAIAsync(_user.organization_content.openAiKey));
            ScenarioData scenario = ScenarioWithCharacter("Sophie");

            Run(_ai.CreateOrModifyAssistantsForScenarioRoutine(_user.organization, scenario, CreateOrModifyAssistantOptions.Empty, null));

            AICharacterData character = scenario.scenarioContent.aiCharacters[0];
            AssistantResponse assistant = _ai.GetLoadedAssistantByCharacterId(character.characterIdentifier);
            Assert.Equal(assistant.Id, character.assistantIdentifier);
            Assert.Equal($"{_user.organization}_pump room_{character.characterIdentifier}", assistant.Name);
            Assert.StartsWith("Act as a person. Your name is Sophie. Your backstory is as follows (en): \"I keep the pumps running.\"", assistant.Instructions);
            Assert.EndsWith("Answer in English unless spoken to in another language.", assistant.Instructions);
            Assert.Equal(new[] { "do_presentation", "send_email" }, assistant.Tools.Select(tool => tool.Function.Name));

            character.characterContent.name = "Sophia";
            scenario.scenarioContent.aiCharacters[0] = character;
            Run(_ai.CreateOrModifyAssistantsForScenarioRoutine(_user.organization, scenario, CreateOrModifyAssistantOptions.Empty, null));
            Assert.Equal(assistant.Id, scenario.scenarioContent.aiCharacters[0].assistantIdentifier);
            Assert.Contains("Your name is Sophia.", _ai.GetLoadedAssistantByCharacterId(character.characterIdentifier).Instructions);

            Run(_ai.DeleteAssistantsOfAICharacters(scenario.scenarioContent.aiCharacters));
            Assert.Null(_ai.GetLoadedAssistantByCharacterId(character.characterIdentifier));
            Assert.Equal(new[] { assistant.Id }, _ai.DetectMissingAIAssistantsForScenarios(new[] { scenario }));
        }

        [Fact]
        public void SessionThreadsAreRememberedUntilClearedAndLeftoversDeletedOnTheNextStart()
        {
            StartAISystem();
            Await(_ai.InitializeOpenAIAsync(_user.organization_content.openAiKey));
            ScenarioData scenario = ScenarioWithCharacter("Sophie");
            Run(_ai.CreateOrModifyAssistantsForScenarioRoutine(_user.organization, scenario, CreateOrModifyAssistantOptions.Empty, null));
            string characterId = scenario.scenarioContent.aiCharacters[0].characterIdentifier;

            Run(_ai.CreateSessionDataForScenarioRoutine(_user, scenario));

            AICharacterSessionData session = _ai.GetLoadedSessionDataByCharacterId(characterId);
            Assert.True(session.IsValid());
            Assert.Equal("YUdpWWny7k5yb4QCeweX", session.voiceId);
            Assert.Contains(session.threadId, PlayerPrefUtility.GetStrings(AISystem.CREATED_THREAD_IDS_KEY));
            Assert.NotNull(Await(_ai.AzureGPT4Client.ThreadsEndpoint.RetrieveThreadAsync(session.threadId)));

            StartAISystem();
            Await(_ai.InitializeOpenAIAsync(_user.organization_content.openAiKey));
            Task<OpenAI.Threads.ThreadResponse> leftover = _ai.AzureGPT4Client.ThreadsEndpoint.RetrieveThreadAsync(session.threadId);
            EngineLoop.RunUntil(() => leftover.IsCompleted, 500);
            Assert.True(leftover.IsFaulted);
            Assert.Empty(PlayerPrefUtility.GetStrings(AISystem.CREATED_THREAD_IDS_KEY));
        }

        /// <summary>The signed-in user's organisation download, as the Explore's content manager starts it.</summary>
        private void DownloadOrganisationData()
        {
            _user = EchoExplore.authentication.currentUser;
            ContentLoadOperation download = EchoExplore.content.DownloadOrganisationData(_user);
            string failure = null;
            bool finished = false;
            download.Failed += error => failure = error;
            download.Finished += () => finished = true;
            download.Start();
            Assert.True(ExploreTestKit.WaitForBackend(() => finished || failure != null));
            Assert.Null(failure);
        }

        [Fact]
        public void AfterALogoutTheNextOrganisationsCharacterAnswersWithItsOwnAssistant()
        {
            StartAISystem();
            DownloadOrganisationData();
            Assert.Equal(_user.organization_content.openAiKey, _ai.AzureGPT4Configuration.ApiKey);
            EchoExplore.authentication.Logout();
            SignIn(EchoExplore.authentication, "individual.chris.b81e6f2a0c974d53");
            DownloadOrganisationData();

            // Behind the licence check: the session's threads, as the loading screen prepares them once it passes.
            ScenarioData scenario = EchoExplore.scenario.GetLoadedScenarios().Single();
            Run(_ai.CreateSessionDataForScenarioRoutine(_user, scenario));
            string mark = scenario.scenarioContent.aiCharacters[0].characterIdentifier;
            AssistantResponse assistant = _ai.GetLoadedAssistantByCharacterId(mark);
            Assert.Equal("asst_individual_recruiter", assistant.Id);
            string answer = null;
            var processor = new ConversationProcessor(_ai);
            processor.ResponseTextProcessed += text => answer = text;
            Task exchange = processor.GetTextExchanger(assistant, "Why this job?", _ai.GetLoadedSessionDataByCharacterId(mark)).RunAsync(CancellationToken.None);
            Assert.True(ExploreTestKit.WaitForBackend(() => exchange.IsCompleted));
            Assert.Equal("You said: Why this job?", answer);
        }

        [Fact]
        public void TheOrganisationDownloadFinishesWhenAStoredCharacterHasNoAssistantYet()
        {
            StartAISystem();
            DownloadOrganisationData();
            ScenarioData draft = ScenarioWithCharacter("Sophie");
            RequestResult? saved = null;
            EchoExplore.scenario.StartCoroutine(EchoExplore.scenario.UploadScenarioRoutine(_user, draft, result => saved = result));
            Assert.True(ExploreTestKit.WaitForBackend(() => saved?.success == true));

            DownloadOrganisationData();

            Assert.Null(EchoExplore.scenario.GetScenarioByIdentifier(draft.scenarioIdentifier).scenarioContent.aiCharacters[0].assistantIdentifier);
            Assert.Equal("asst_demo_intake_nurse", _ai.GetLoadedAssistantByCharacterId("4b29c2cad14d444cb2ff7b0d516b5012").Id);
        }

        [Fact]
        public void VoicesComeFromThePlatformAndAreLoadedWhenElevenLabsStarts()
        {
            StartAISystem();
            AICharacterVoice[] voices = null;
            _ai.DownloadVoiceData(_user, result => voices = result.data);
            EngineLoop.RunUntil(() => voices != null, 500);

            Assert.Equal(_ai.LoadedVoiceData, voices);
            Assert.Equal("Nova", _ai.GetLoadedVoiceDataById("YUdpWWny7k5yb4QCeweX").name);
            Assert.Null(_ai.GetLoadedVoiceDataById("unknown").voiceIdentifier);
            Assert.True(Await(_ai.InitializeElevenLabsAsync(_user.organization_content.elevenLabsKey)).success);
            Assert.All(voices, voice => Assert.Equal(voice.voiceIdentifier, _ai.GetLoadedVoiceById(voice.voiceIdentifier).Id));
        }
    }
}
