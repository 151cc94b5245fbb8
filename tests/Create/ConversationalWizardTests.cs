using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Echo.AI;
using Echo.Create.UI;
using Echo.Scenario;
using Newtonsoft.Json.Linq;
using OpenAI.Files;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Echo.Tests
{
    public class ConversationalWizardTests : CreateEditorTestBase
    {
        /// <summary>Anna's conversational scenario whose character has two backstory versions.</summary>
        private const string CONVERSATION = "f8c4143260a94c0ea0756ac5274056f8";

        /// <summary>Chris's interview practice, whose recruiter keeps a job description as its knowledge file.</summary>
        private const string INTERVIEW = "7fd372b4204d49eba965427038a72d74";
        private const string CHRIS_TOKEN = "individual.chris.b81e6f2a0c974d53";

        private static ConversationalScenarioWizard BuildWizard()
        {
            var menuObject = new GameObject("Create Menu");
            var menu = menuObject.AddComponent<CreateMenuManager>();
            menu.defaultPopup = BuildPopup(menuObject);
            return AddWizard<ConversationalScenarioWizard>(UI<RectTransform>(menuObject, "[ScenarioWizardConversation]").gameObject);
        }

        private JToken[] Saved(string collection, string titleOrIdentifier)
        {
            return Backend.Snapshot()["organizations"][0][collection]
                .Where(s => (string)s["scenarioContent"]["meta"]?["title"] == titleOrIdentifier || (string)s["scenarioIdentifier"] == titleOrIdentifier)
                .ToArray();
        }

        [Fact]
        public void ANewConversationIsSavedWithItsCharacterAndFirstBackstoryVersionOnce()
        {
            StartCreateWithOrganisationData();
            ConversationalScenarioWizard wizard = BuildWizard();
            wizard.SetupCreateMode();
            wizard.gameObject.SetActive(true);
            bool saved = false;
            wizard.ScenarioSaved += () => saved = true;

            wizard.UpdateModelIdentifier("hospital_ward");
            wizard.UpdateCharacterType(AICharacterType.Female_Casual_0185);
            wizard.UpdateCharacterName("Sophie");
            wizard.UpdateCharacterDescription("A night nurse on the ward.");
            wizard.UpdateCharacterBackstory("Sophie has worked nights on the ward for ten years.");
            wizard.SetCharacterBackstoryConcept();
            wizard.ValidateSavingAvailability();
            Assert.True(wizard.GetComponentsInChildren<Button>().First(b => b.name == "Save").interactable);

            wizard.SaveScenario();
            Assert.True(EngineLoop.RunUntil(() => saved, 1000));

            JToken scenario = Assert.Single(Saved("scenarios", "Sophie"));
            Assert.Equal("conversational", (string)scenario["scenarioContent"]["meta"]["interactionType"]);
            JToken character = scenario["scenarioContent"]["aiCharacters"].Single();
            Assert.Equal("Sophie", (string)character["characterContent"]["name"]);
            JToken layout = Assert.Single(Saved("creationData", (string)scenario["scenarioIdentifier"]));
            JToken version = layout["scenarioContent"]["aiCharacters"].Single()["characterContent"]["backstoryVersions"].Single();
            Assert.Equal((1, "Sophie has worked nights on the ward for ten years."), ((int)version["number"], (string)version["content"]));

            wizard.SetupCreateMode();
            wizard.UpdateCharacterName("Sophie");
            wizard.SaveScenario();
            EngineLoop.Run(50);
            Assert.Single(Saved("scenarios", "Sophie"));
        }

        [Fact]
        public void EditingAConversationAddsTheNextBackstoryVersion()
        {
            StartCreateWithOrganisationData();
            ConversationalScenarioWizard wizard = BuildWizard();
            var entry = new AICharacterScenarioEntry { data = EchoCreate.scenarios.GetLoadedScenarios().First(s => s.scenarioIdentifier == CONVERSATION) };
            wizard.SetupEditMode(entry);
            wizard.gameObject.SetActive(true);
            bool saved = false;
            wizard.ScenarioSaved += () => saved = true;
            Assert.Equal(2, wizard.CreationData.scenarioContent.aiCharacters[0].characterContent.backstoryVersions.Count);

            wizard.UpdateCharacterBackstory("Sophie is the senior nurse of the night shift.");
            wizard.SetCharacterBackstoryConcept();
            wizard.SaveScenario();

            Assert.True(EngineLoop.RunUntil(() => saved, 1000));
            JToken versions = Saved("creationData", CONVERSATION).Single()["scenarioContent"]["aiCharacters"][0]["characterContent"]["backstoryVersions"];
            Assert.Equal((3, "Sophie is the senior nurse of the night shift."), ((int)versions.Last()["number"], (string)versions.Last()["content"]));
            Assert.Equal(3, wizard.CreationData.scenarioContent.aiCharacters[0].characterContent.backstoryVersions.Count);
        }

        [Fact]
        public void TheKnowledgeFileOfADownloadedCharacterIsReplaced()
        {
            StartCreateWithOrganisationData(CHRIS_TOKEN);
            ScenarioData scenario = EchoCreate.scenarios.GetLoadedScenarios().First(s => s.scenarioIdentifier == INTERVIEW);
            AICharacterData character = scenario.scenarioContent.aiCharacters[0];
            string assistantId = character.assistantIdentifier;
            Assert.Equal(assistantId, EchoCreate.ai.GetLoadedAssistantByCharacterId(character.characterIdentifier)?.Id);
            Assert.Equal(new[] { "job_description.txt" }, EchoCreate.ai.GetLoadedFilesForAssistant(assistantId));
            ConversationalScenarioWizard wizard = BuildWizard();
            wizard.SetupEditMode(new AICharacterScenarioEntry { data = scenario });
            wizard.gameObject.SetActive(true);
            bool saved = false;
            wizard.ScenarioSaved += () => saved = true;

            bool deleted = false;
            IEnumerator Delete()
            {
                yield return wizard.DeleteFileRoutine();
                deleted = true;
            }

            wizard.StartCoroutine(Delete());
            Assert.True(EngineLoop.RunUntil(() => deleted, 1000));
            wizard.UploadFile("interview_questions.txt", Encoding.UTF8.GetBytes("Tell me about a project you are proud of."));
            wizard.SaveScenario();
            Assert.True(EngineLoop.RunUntil(() => saved, 1000));

            Assert.Equal(new[] { "interview_questions.txt" }, EchoCreate.ai.GetLoadedFilesForAssistant(assistantId));
            Task<IReadOnlyList<FileResponse>> files = EchoCreate.ai.AzureGPT4Client.FilesEndpoint.ListFilesAsync("assistants");
            Assert.True(EngineLoop.RunUntil(() => files.IsCompleted, 100));
            Assert.Equal(new[] { assistantId + "_interview_questions.txt" }, files.Result.Select(f => f.FileName).Where(name => name.StartsWith(assistantId)));
            Assert.EndsWith("File 1: interview_questions.txt.  Answer in your language of choice unless spoken to in another language.",
                EchoCreate.ai.GetLoadedAssistantByCharacterId(character.characterIdentifier).Instructions);
            JToken stored = Backend.Snapshot()["organizations"].Single(o => (string)o["organization"] == EchoCreate.authentication.currentUser.organization);
            Assert.Equal(new[] { "interview_questions.txt" }, stored["assistantFiles"][assistantId].Select(f => (string)f["file_name"]));
        }
    }
}
