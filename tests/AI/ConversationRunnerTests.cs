using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Echo.AI;
using Echo.Example;
using Echo.Scenario;
using OpenAI.Assistants;
using OpenAI.Audio;
using UnityEngine;
using Xunit;

namespace Echo.Tests.AI
{
    public class ConversationRunnerTests : BackendTestBase
    {
        private AISystem _ai;
        private UserInOrganization _user;
        private AssistantResponse _assistant;
        private AICharacterSessionData _session;
        private readonly List<string> _events = new List<string>();

        private void StartCharacter()
        {
            GameObject app = Start(AppRoots.BuildExplore());
            var authentication = app.GetComponent<AuthenticationSystem>();
            SignIn(authentication, ANNA_TOKEN);
            _user = authentication.currentUser;
            _ai = app.GetComponentInChildren<AISystem>();
            var settings = ScriptableObject.CreateInstance<AssistantSettings>();
            settings.instructions = new List<string>();
            Set(_ai, "_baseAssistantSettings", settings);
            AICharacterVoice[] voices = null;
            _ai.DownloadVoiceData(_user, result => voices = result.data);
            WaitFor(() => voices != null);
            WaitFor(_ai.InitializeOpenAIAsync(_user.organization_content.openAiKey));
            WaitFor(_ai.InitializeElevenLabsAsync(_user.organization_content.elevenLabsKey));

            ScenarioData scenario = ScenarioData.IndividualConversational;
            scenario.scenarioContent.meta.title = "Pump Room";
            AICharacterContent content = AICharacterContent.Default;
            content.name = "Sophie";
            content.language = "en";
            content.voiceIdentifier = "YUdpWWny7k5yb4QCeweX";
            scenario.scenarioContent.aiCharacters.Add(AICharacterData.FromContent(content));
            bool done = false;
            IEnumerator<object> Prepare()
            {
                yield return _ai.CreateOrModifyAssistantsForScenarioRoutine(_user.organization, scenario, CreateOrModifyAssistantOptions.Empty, null);
                yield return _ai.CreateSessionDataForScenarioRoutine(_user, scenario);
                done = true;
            }

            _ai.StartCoroutine(Prepare());
            WaitFor(() => done);
            string characterId = scenario.scenarioContent.aiCharacters[0].characterIdentifier;
            _assistant = _ai.GetLoadedAssistantByCharacterId(characterId);
            _session = _ai.GetLoadedSessionDataByCharacterId(characterId);
        }

        private ConversationProcessor Processor()
        {
            var processor = new ConversationProcessor(_ai);
            processor.QuestionTextProcessed += text => _events.Add("question " + text);
            processor.PartialResponseTextProcessed += text => _events.Add("partial " + text);
            processor.ResponseTextProcessed += text => _events.Add("response " + text);
            processor.PartialResponseAudioProcessed += clip => _events.Add("audio");
            processor.ResponseAudioProcessed += () => _events.Add("spoken");
            return processor;
        }

        /// <summary>Steps the player loop while time passes, for the runners' real-time waits.</summary>
        private static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 2000 && !condition(); i++)
            {
                EngineLoop.Step();
                Thread.Sleep(2);
            }

            Assert.True(condition());
        }

        private static void WaitFor(Task task)
        {
            WaitFor(() => task.IsCompleted);
            task.GetAwaiter().GetResult();
        }

        [Fact]
        public void TextExchangeStreamsTheThreadReplyWordByWord()
        {
            StartCharacter();

            WaitFor(Processor().GetTextExchanger(_assistant, "Where is the valve?", _session).RunAsync(CancellationToken.None));

            Assert.Equal(new[] { "partial You", "partial You said:", "partial You said: Where", "partial You said: Where is",
                "partial You said: Where is the", "partial You said: Where is the valve?", "response You said: Where is the valve?" }, _events);
        }

        [Fact]
        public void VoiceExchangeTranscribesTheRecordingAndSpeaksTheReply()
        {
            StartCharacter();
            AudioEndpoint.QueueTranscription("Open the valve.");
            AudioClip recording = AudioClip.Create("Recording", 44100, 1, 44100, false);

            WaitFor(Processor().GetVoiceExchanger(_user, _assistant, recording, _session).RunAsync(CancellationToken.None));

            Assert.Equal("question Open the valve.", _events[0]);
            Assert.Contains("response You said: Open the valve.", _events);
            Assert.Contains("audio", _events);
            Assert.Equal("spoken", _events[_events.Count - 1]);
        }
    }
}
