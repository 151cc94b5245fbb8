using System.Text;
using System.Threading.Tasks;
using Echo.AI;
using Newtonsoft.Json.Linq;
using OpenAI;
using OpenAI.Assistants;
using UnityEngine;
using Xunit;

namespace Echo.Tests.AI
{
    public class ConversationUtilityTests : EngineTestBase
    {
        [Fact]
        public void SentencesEndOutsideDecimalsAndBeforeClosingQuotes()
        {
            Assert.Equal(-1, new StringBuilder("It costs 3.5 euro").LastIndexOfAnyEndOfSentence());
            Assert.Equal(12, new StringBuilder("He said \"hi.\" Then").LastIndexOfAnyEndOfSentence());
            Assert.Equal(3, new StringBuilder("Yes! and").LastIndexOfAnyEndOfSentence());
        }

        [Fact]
        public void ActionsAreCutFromTextAndParsedFromTheirJson()
        {
            string text = "I will point at it.\n|{\"action\":\"point\"";
            ConversationUtility.RemoveActionFromTextIfNecessary(ref text);
            Assert.Equal("I will point at it.", text);

            Assert.True(AICharacterAction.TryParse("{\\\"action\\\": \\\"point\\\", \\\"objectName\\\": \\\"Valve\\\"}", out AICharacterAction action));
            Assert.Equal("point", action.action);
            Assert.Equal("Valve", action.objectName);
            Assert.False(AICharacterAction.TryParse("point at the valve", out _));
        }

        [Fact]
        public void ElevenLabsVoicesMapOntoOpenAIVoicesWithFableForOthers()
        {
            Assert.Same(Voice.Onyx, ConversationUtility.GetSpeechVoiceFromElevenLabsVoiceId("eQIVHCAcQuAFeJps0K5l"));
            Assert.Same(Voice.Fable, ConversationUtility.GetSpeechVoiceFromElevenLabsVoiceId("unknown"));
        }

        [Fact]
        public void CompactAssistantJsonLeavesOutInstructions()
        {
            var configuration = ScriptableObject.CreateInstance<OpenAIConfiguration>();
            configuration.ApiKey = "compact-json-key";
            Task<AssistantResponse> creation = new OpenAIClient(configuration).AssistantsEndpoint.CreateAssistantAsync(
                new CreateAssistantRequest(name: "org_scenario_character", instructions: "Act as a person."));
            EngineLoop.RunUntil(() => creation.IsCompleted);

            JObject json = JObject.Parse(creation.Result.AsCompactJson());
            Assert.Equal(creation.Result.Id, (string)json["id"]);
            Assert.Equal("org_scenario_character", (string)json["name"]);
            Assert.False(json.ContainsKey("instructions"));
            Assert.False(json.ContainsKey("response_format"));
        }

        [Fact]
        public void LongTextsGetBlankLinesBeforeCueWords()
        {
            string sentence = "The pump moves the water from the basin into the tank on the roof of the hall. ";
            string text = sentence + sentence + "However the valve must stay closed. " + sentence;

            string alineas = text.Alinealize("en");

            Assert.Equal((sentence + sentence).TrimEnd() + "\n\n" + text.Substring(2 * sentence.Length), alineas);
            Assert.Equal("A short text. However, it stays.", "A short text. However, it stays.".Alinealize("en"));
        }
    }
}
