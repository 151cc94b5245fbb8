using System.Linq;
using Echo.AI;
using Echo.Create.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Echo.Tests
{
    public class ConversationalWizardTests : CreateEditorTestBase
    {
        /// <summary>Anna's conversational scenario whose character has two backstory versions.</summary>
        private const string CONVERSATION = "f8c4143260a94c0ea0756ac5274056f8";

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
    }
}
