using System.IO;
using System.Linq;
using Echo.AI;
using EchoBackend;
using Newtonsoft.Json.Linq;
using Echo.Example;
using Echo.My.UI;
using Echo.Networking;
using Echo.Scenario;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Echo.Tests
{
    public class MyEchoDashboardTests : BackendTestBase
    {
        private const string CHRIS_TOKEN = "individual.chris.b81e6f2a0c974d53";

        private static T UI<T>(GameObject parent, string name) where T : Component => CreateEditorTestBase.Element<T>(parent, name);

        private static GameObject Prefab<T>(System.Action<T> addParts) where T : Component
        {
            var prefab = new GameObject(typeof(T).Name);
            prefab.SetActive(false);
            prefab.AddComponent<RectTransform>();
            addParts(prefab.AddComponent<T>());
            return prefab;
        }

        private static MyEchoDashboardUIManager BuildDashboard()
        {
            var menuObject = new GameObject("MyEcho Menu");
            menuObject.SetActive(false);
            var menu = menuObject.AddComponent<MyEchoMenuManager>();
            menu.defaultPopup = CreateEditorTestBase.BuildPopup(menuObject);
            var tiles = UI<MyEchoScenarioTileList>(menuObject, "Scenario Tiles");
            var scrollView = UI<ScrollRect>(tiles.gameObject, "Scroll View");
            scrollView.content = UI<RectTransform>(scrollView.gameObject, "Content");
            Set(tiles, "_scenarioScrollview", scrollView);
            Set(tiles, "_searchInputField", UI<TMP_InputField>(tiles.gameObject, "Search"));
            Set(tiles, "_sortDropdown", UI<TMP_Dropdown>(tiles.gameObject, "Sort"));
            Set(tiles, "_scenarioTileObject", Prefab<MyEchoScenarioListEntry>(tile =>
            {
                Set(tile, "_scenarioModelImage", UI<Image>(tile.gameObject, "Model"));
                Set(tile, "_scenarioCharacterImage", UI<Image>(tile.gameObject, "Character"));
                Set(tile, "_scenarioCharacterNameText", UI<TextMeshProUGUI>(tile.gameObject, "Name"));
                Set(tile, "_scenarioSummaryText", UI<TextMeshProUGUI>(tile.gameObject, "Summary"));
                Set(tile, "_buttons", UI<RectTransform>(tile.gameObject, "Buttons").gameObject);
            }));
            Set(tiles, "_emptyScenarioTileObject", Prefab<EmptyScenarioTile>(tile => Set(tile, "_tileText", tile.gameObject.AddComponent<TextMeshProUGUI>())));
            var dashboardPage = UI<CanvasGroup>(menuObject, "[Dashboard]").gameObject.AddComponent<MyEchoMenuPage>();
            tiles.transform.SetParent(dashboardPage.transform, false);
            var dashboard = UI<MyEchoDashboardUIManager>(dashboardPage.gameObject, "Dashboard");
            Set(dashboard, "_scenarioTileList", tiles);
            Set(tiles, "_dashboardManager", dashboard);
            Set(menu, "_dashboard", dashboard);
            var wizardPage = UI<CanvasGroup>(menuObject, "[ScenarioWizardConversation]").gameObject.AddComponent<MyEchoMenuPage>();
            Set(menu, "_scenarioWizard", CreateEditorTestBase.AddWizard<MyEchoScenarioWizard>(wizardPage.gameObject));
            Set(menu, "menuPages", new[] { dashboardPage, wizardPage });
            menuObject.SetActive(true);
            return dashboard;
        }

        private BackendServer _changedBackend;

        public override void Dispose()
        {
            _changedBackend?.Dispose();
            base.Dispose();
        }

        /// <summary>Starts the backend anew over its data with chris's organisation changed.</summary>
        private void ChangeChrisesOrganisation(System.Action<JObject> change)
        {
            JObject data = Backend.Snapshot();
            change((JObject)data["organizations"][1]);
            string path = Path.GetTempFileName();
            File.WriteAllText(path, data.ToString());
            Backend.Dispose();
            _changedBackend = BackendServer.Start(path);
            File.Delete(path);
        }

        private static void StartSignedInAsChris()
        {
            Start(AppRoots.BuildMyEcho());
            SignIn(MyEcho.authentication, CHRIS_TOKEN);
            ContentLoadOperation download = MyEcho.content.DownloadOrganisationData(MyEcho.authentication.currentUser);
            bool downloaded = false;
            download.Finished += () => downloaded = true;
            download.Start();
            Assert.True(EngineLoop.RunUntil(() => downloaded, 3000));
        }

        [Fact]
        public void TheDashboardListsTheUsersConversationWithItsModelAfterTheContentDownload()
        {
            StartSignedInAsChris();

            MyEchoDashboardUIManager dashboard = BuildDashboard();
            Assert.True(EngineLoop.RunUntil(() => dashboard.scenarioList.Count == 1, 1000));
            MyEchoScenarioListEntry tile = dashboard.GetComponentInParent<MyEchoMenuManager>().GetComponentInChildren<MyEchoScenarioListEntry>();
            Assert.Equal(("Job interview practice", "Office"), (tile.name, tile.EntryData.modelName));
            Assert.NotNull(tile.GetComponentsInChildren<Image>().Single(image => image.name == "Model").sprite);
        }

        [Fact]
        public void TheDashboardListsTheUsersConversationsAndDeletesOneOnConfirmation()
        {
            StartSignedInAsChris();

            MyEchoDashboardUIManager dashboard = BuildDashboard();
            Assert.True(EngineLoop.RunUntil(() => dashboard.scenarioList.Count == 1, 1000));
            MyEchoScenarioListEntry tile = Assert.Single(dashboard.GetComponentInParent<MyEchoMenuManager>().GetComponentsInChildren<MyEchoScenarioListEntry>());
            Assert.Equal("Job interview practice", tile.name);

            tile.DeleteScenario();
            dashboard.GetComponentInParent<MyEchoMenuManager>().defaultPopup.Confirm();

            Assert.True(EngineLoop.RunUntil(() => dashboard.scenarioList.Count == 0, 1000));
            Assert.Empty(dashboard.GetComponentInParent<MyEchoMenuManager>().GetComponentsInChildren<MyEchoScenarioListEntry>());
            Assert.Empty(Backend.Snapshot()["organizations"][1]["scenarios"]);
        }

        [Fact]
        public void ANewConversationSavedInTheWizardGetsAnAssistantAndIsListed()
        {
            StartSignedInAsChris();
            MyEchoDashboardUIManager dashboard = BuildDashboard();
            MyEchoMenuManager menu = dashboard.GetComponentInParent<MyEchoMenuManager>();
            Assert.True(EngineLoop.RunUntil(() => dashboard.scenarioList.Count == 1, 1000));
            EngineLoop.Run(30);
            MyEchoScenarioWizard wizard = menu.GetComponentInChildren<MyEchoScenarioWizard>(true);
            wizard.SetupCreateMode();
            menu.OpenPageByName("[ScenarioWizardConversation]");
            EngineLoop.Run(30);

            wizard.UpdateModelIdentifier("office");
            wizard.UpdateCharacterType(AICharacterType.Female_Casual_0185);
            wizard.UpdateCharacterName("Nadia");
            wizard.UpdateCharacterBackstory("Nadia leads the sales team of a bicycle shop.");
            wizard.SaveScenario();

            Assert.True(EngineLoop.RunUntil(() => dashboard.scenarioList.Count == 2, 1000));
            AICharacterData nadia = dashboard.scenarioList.Single(entry => entry.data.scenarioContent.meta.title == "Nadia").data.scenarioContent.aiCharacters.Single();
            Assert.NotEmpty(nadia.assistantIdentifier);
            Assert.Equal(nadia.assistantIdentifier, MyEcho.ai.GetLoadedAssistantByCharacterId(nadia.characterIdentifier)?.Id);
        }

        [Fact]
        public void ATilesEditOpensTheWizardWithItsCharacterAndSavingUpdatesTheScenario()
        {
            StartSignedInAsChris();
            MyEchoDashboardUIManager dashboard = BuildDashboard();
            MyEchoMenuManager menu = dashboard.GetComponentInParent<MyEchoMenuManager>();
            Assert.True(EngineLoop.RunUntil(() => dashboard.scenarioList.Count == 1, 1000));
            EngineLoop.Run(30);

            menu.GetComponentsInChildren<MyEchoScenarioListEntry>().Single().EditScenario();
            EngineLoop.Run(30);

            MyEchoScenarioWizard wizard = menu.GetComponentInChildren<MyEchoScenarioWizard>();
            Assert.False(dashboard.gameObject.activeInHierarchy);
            Assert.Equal("Mark", wizard.CharacterContent.name);
            wizard.UpdateCharacterBackstory("Mark has hired engineers for twelve years.");
            wizard.UploadFile("hiring-guide.txt", new byte[] { 1, 2, 3 });
            wizard.SaveScenario();

            Assert.True(EngineLoop.RunUntil(() => dashboard.gameObject.activeInHierarchy && !wizard.gameObject.activeInHierarchy, 1000));
            JToken character = Backend.Snapshot()["organizations"][1]["scenarios"].Single()["scenarioContent"]["aiCharacters"].Single();
            Assert.Equal("Mark has hired engineers for twelve years.", (string)character["characterContent"]["backstory"]);
            Assert.Equal(new[] { "job_description.txt", "hiring-guide.txt" },
                Backend.Snapshot()["organizations"][1]["assistantFiles"]["asst_individual_recruiter"].Select(file => (string)file["file_name"]));
        }

        [Fact]
        public void ATilesEditOpensTheWizardForAConversationWithoutAFile()
        {
            ChangeChrisesOrganisation(chris => chris.Remove("assistantFiles"));
            StartSignedInAsChris();
            MyEchoDashboardUIManager dashboard = BuildDashboard();
            Assert.True(EngineLoop.RunUntil(() => dashboard.scenarioList.Count == 1, 1000));
            EngineLoop.Run(30);

            MyEchoMenuManager menu = dashboard.GetComponentInParent<MyEchoMenuManager>();
            menu.GetComponentInChildren<MyEchoScenarioListEntry>().EditScenario();
            EngineLoop.Run(30);

            MyEchoScenarioWizard wizard = menu.GetComponentInChildren<MyEchoScenarioWizard>();
            Assert.Equal("Mark", wizard.CharacterContent.name);
            Assert.Null(wizard.FileToDisplay);
        }

        [Fact]
        public void TheTilesByDateAreNewestFirst()
        {
            ChangeChrisesOrganisation(chris =>
            {
                var scenarios = (JArray)chris["scenarios"];
                foreach (var (title, date) in new[] { ("Salary talk", "2025-06-02T09:00:00"), ("Customer call", "2025-04-07T15:30:00") })
                {
                    var scenario = (JObject)scenarios[0].DeepClone();
                    scenario["scenarioIdentifier"] = System.Guid.NewGuid().ToString("N");
                    scenario["lastUpdated"] = date;
                    scenario["scenarioContent"]["meta"]["title"] = title;
                    scenarios.Add(scenario);
                }
            });
            StartSignedInAsChris();

            MyEchoDashboardUIManager dashboard = BuildDashboard();
            Assert.True(EngineLoop.RunUntil(() => dashboard.scenarioList.Count == 3, 1000));
            EngineLoop.Run(30);

            Assert.Equal(new[] { "Salary talk", "Job interview practice", "Customer call" },
                dashboard.GetComponentInParent<MyEchoMenuManager>().GetComponentsInChildren<MyEchoScenarioListEntry>().Select(tile => tile.name));
        }
    }
}
