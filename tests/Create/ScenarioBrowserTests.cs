using System.Linq;
using Echo.Create.UI;
using Echo.Shared.Settings;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;
using Xunit;

namespace Echo.Tests
{
    public class ScenarioBrowserTests : CreateEditorTestBase
    {
        /// <summary>The concept scenario with the infusion pump.</summary>
        private const string INFUSION = "3106add207c9408aa3df9d7acea2216c";

        /// <summary>The entry prefab's call in the scene: its toggle selects the entry's scenario.</summary>
        private class EntryToggleCall : MonoBehaviour
        {
            private void Awake()
            {
                var entry = GetComponent<ScenarioBrowserEntryBase>();
                entry.scenarioEntryToggle.onValueChanged.AddListener(entry.SelectScenario);
            }
        }

        private static T Part<T>(Component owner, string field, string name) where T : Component
        {
            var part = UI<T>(owner.gameObject, name);
            Set(owner, field, part);
            return part;
        }

        private static GameObject EntryPrefab<T>(bool grid) where T : ScenarioBrowserEntryBase
        {
            var prefab = new GameObject(typeof(T).Name);
            prefab.SetActive(false);
            prefab.AddComponent<RectTransform>();
            prefab.AddComponent<LayoutElement>();
            T entry = prefab.AddComponent<T>();
            entry.scenarioEntryToggle = UI<Toggle>(prefab, "Toggle");
            prefab.AddComponent<EntryToggleCall>();
            Set(entry, "_scenarioEntryButtons", UI<RectTransform>(prefab, "Buttons").gameObject);
            Part<TMP_Dropdown>(entry, "_optionDots", "Options");
            Set(entry, "_scenarioEntryIcons", new[] { UI<Image>(prefab, "Simulation").gameObject, UI<Image>(prefab, "Conversation").gameObject });
            Part<TextMeshProUGUI>(entry, "_scenarioEntryTitle", "Title");
            if (grid)
            {
                Part<TextMeshProUGUI>(entry, "_scenarioEntrySummary", "Summary");
                Part<Image>(entry, "_scenarioEntryModelImage", "Model");
                Part<Image>(entry, "_scenarioEntryCharacterImage", "Character");
            }
            else
            {
                Part<TextMeshProUGUI>(entry, "_scenarioEntryModel", "Model");
                Part<TextMeshProUGUI>(entry, "_scenarioEntryDate", "Date");
            }

            return prefab;
        }

        private static GameObject EmptyPrefab<T>() where T : Component
        {
            var prefab = new GameObject(typeof(T).Name);
            prefab.SetActive(false);
            prefab.AddComponent<RectTransform>();
            Set(prefab.AddComponent<T>(), "_entryText", prefab.AddComponent<TextMeshProUGUI>());
            if (prefab.GetComponent<EmptyScenarioListEntry>() != null)
            {
                Set(prefab.GetComponent<EmptyScenarioListEntry>(), "_layoutElement", prefab.AddComponent<LayoutElement>());
            }

            return prefab;
        }

        private static ScrollRect ScrollView(GameObject parent, string name)
        {
            var scrollView = UI<ScrollRect>(parent, name);
            scrollView.content = UI<VerticalLayoutGroup>(scrollView.gameObject, "Content").GetComponent<RectTransform>();
            return scrollView;
        }

        private static Button IconButton(GameObject parent, string name)
        {
            var button = UI<Button>(parent, name);
            var icon = button.gameObject.AddComponent<ButtonIcon>();
            Set(icon, "_icon", button.gameObject.AddComponent<Image>());
            Set(icon, "_sprites", new Sprite[2]);
            return button;
        }

        private static ScenarioBrowserManager BuildBrowser()
        {
            var menuObject = new GameObject("Create Menu");
            menuObject.SetActive(false);
            var menu = menuObject.AddComponent<CreateMenuManager>();
            menu.defaultPopup = BuildPopup(menuObject);
            var browser = UI<ScenarioBrowserManager>(menuObject, "Scenario Browser");

            var list = UI<ToggleGroup>(browser.gameObject, "Scenario List").gameObject.AddComponent<CreateScenarioList>();
            Set(list, "scenarioList", UI<RectTransform>(list.gameObject, "List").gameObject);
            Set(list, "scenarioGrid", UI<RectTransform>(list.gameObject, "Grid").gameObject);
            Set(list, "scenarioListScrollview", ScrollView(list.gameObject, "List View"));
            Set(list, "scenarioGridScrollview", ScrollView(list.gameObject, "Grid View"));
            Set(list, "scenarioListEntryObject", EntryPrefab<ScenarioBrowserListEntry>(false));
            Set(list, "scenarioGridEntryObject", EntryPrefab<ScenarioBrowserGridEntry>(true));
            Set(list, "emptyScenarioListEntryObject", EmptyPrefab<EmptyScenarioListEntry>());
            Set(list, "emptyScenarioGridEntryObject", EmptyPrefab<EmptyScenarioGridEntry>());
            Set(list, "scenarioBrowserManager", browser);
            var searchBar = UI<SearchBar>(list.gameObject, "Search Bar");
            searchBar.searchInputField = UI<TMP_InputField>(searchBar.gameObject, "Search");
            searchBar.sortingDropdown = UI<TMP_Dropdown>(searchBar.gameObject, "Sorting");
            searchBar.typesDropdown = UI<TMP_Dropdown>(searchBar.gameObject, "Types");
            searchBar.typesDropdown.AddOptions(new[] { "Concept", "Templates", "Live" }.ToList());
            searchBar.typesDropdown.onValueChanged.AddListener(list.FilterScenarioListByType);
            Set(searchBar, "_clearButton", UI<Button>(searchBar.gameObject, "Clear").gameObject);
            Set(list, "_searchBar", searchBar);

            var info = UI<CreateScenarioInfo>(browser.gameObject, "Scenario Info");
            Part<TMP_InputField>(info, "_scenarioTitleText", "Title");
            Part<TMP_InputField>(info, "_descriptionText", "Description");
            Part<TextMeshProUGUI>(info, "_modelTitleText", "Model");
            Part<Image>(info, "_modelImage", "Model Image");
            Part<Image>(info, "_characterImage", "Character");
            Set(info, "_editTitleButtons", new[] { UI<Button>(info.gameObject, "Edit Title").gameObject });
            Set(info, "_editDescriptionButtons", new[] { UI<Button>(info.gameObject, "Edit Description").gameObject });
            Set(info, "_editButton", IconButton(info.gameObject, "Edit"));
            Set(info, "_publishButton", IconButton(info.gameObject, "Publish"));
            Set(info, "_unpublishButton", IconButton(info.gameObject, "Unpublish"));

            Set(browser, "_scenarioList", list);
            browser.scenarioInfo = info;
            Set(browser, "_noScenarioObject", UI<RectTransform>(browser.gameObject, "No Scenario").gameObject);
            var strings = ScriptableObject.CreateInstance<LocalizedStringGroup>();
            Set(strings, "_table", new LocalizedStringTable("EchoCreate"));
            Set(browser, "_localizedStrings", strings);
            menuObject.SetActive(true);
            EngineLoop.Run(1);
            return browser;
        }

        private static string[] ListedTitles(ScenarioBrowserManager browser)
        {
            return browser.GetComponentsInChildren<ScenarioBrowserListEntry>()
                .OrderBy(entry => entry.transform.GetSiblingIndex())
                .Select(entry => entry.scenarioEntryData.data.scenarioContent.meta.title)
                .ToArray();
        }

        [Fact]
        public void TheBrowserListsTheScenariosByStateAndSortsAndSearchesThem()
        {
            StartCreateWithOrganisationData();
            ScenarioBrowserManager browser = BuildBrowser();
            CreateScenarioList list = browser.GetComponentInChildren<CreateScenarioList>();

            browser.InitializeScenarioList();
            Assert.Equal(new[] { "Infusion setup" }, ListedTitles(browser));

            list.FilterScenarioListByType((int)ScenarioListFilterType.LIVE);
            Assert.Equal(new[] { "Intake conversation", "Monitor alarm" }, ListedTitles(browser));
            list.SortItemsFromDropdown((int)ScenarioListSortMode.TYPE);
            Assert.Equal(new[] { "Monitor alarm", "Intake conversation" }, ListedTitles(browser));

            list.SortItemsFromSearchQuery("intake convrsation");
            Assert.Equal(new[] { "Intake conversation" }, ListedTitles(browser));

            ScenarioBrowserListEntry intake = browser.GetComponentInChildren<ScenarioBrowserListEntry>();
            intake.SelectScenario(true);
            Assert.IsType<AICharacterScenarioEntry>(browser.scenarioInfo.DisplayedEntry);
            Assert.Equal("Intake conversation", browser.scenarioInfo.GetComponentInChildren<TMP_InputField>().text);
        }

        private JToken Stored(string scenarioIdentifier)
        {
            return Backend.Snapshot()["organizations"][0]["scenarios"].Single(s => (string)s["scenarioIdentifier"] == scenarioIdentifier);
        }

        private static Popup SelectInfusionConcept(ScenarioBrowserManager browser)
        {
            browser.InitializeScenarioList();
            browser.GetComponentsInChildren<ScenarioBrowserListEntry>().Single().scenarioEntryToggle.isOn = true;
            return browser.GetComponentInParent<CreateMenuManager>().defaultPopup;
        }

        [Fact]
        public void APublishedConceptIsShownLiveAndUnpublishesBackToTheConcepts()
        {
            StartCreateWithOrganisationData();
            ScenarioBrowserManager browser = BuildBrowser();
            Popup popup = SelectInfusionConcept(browser);

            browser.ActivateScenario();
            popup.Confirm();
            Assert.True(EngineLoop.RunUntil(() => (bool)Stored(INFUSION)["published"] && browser.scenarioInfo.DisplayedEntry.data.published, 500));
            Assert.Equal(new[] { "Intake conversation", "Infusion setup", "Monitor alarm" }, ListedTitles(browser));

            browser.DeactivateScenario();
            popup.Confirm();
            Assert.True(EngineLoop.RunUntil(() => !(bool)Stored(INFUSION)["published"] && ListedTitles(browser).Length == 1, 500));
            Assert.Equal(INFUSION, browser.scenarioInfo.DisplayedEntry.data.scenarioIdentifier);
        }

        [Fact]
        public void ARenameToATakenTitleIsCancelledAndALaterRenameAndDescriptionAreBothStored()
        {
            StartCreateWithOrganisationData();
            ScenarioBrowserManager browser = BuildBrowser();
            Popup popup = SelectInfusionConcept(browser);
            CreateScenarioInfo info = browser.scenarioInfo;
            TMP_InputField title = info.GetComponentsInChildren<TMP_InputField>().First(field => field.name == "Title");

            title.text = "Monitor alarm";
            info.SaveTitle();
            popup.Cancel();
            Assert.Equal("Infusion setup", title.text);

            title.text = "Infusion pump setup";
            info.SaveTitle();
            Assert.True(EngineLoop.RunUntil(() => info.DisplayedEntry.data.scenarioContent.meta.title == "Infusion pump setup", 500));
            info.GetComponentsInChildren<TMP_InputField>().First(field => field.name == "Description").text = "Set up the pump for a new patient.";
            info.SaveDescription();

            Assert.True(EngineLoop.RunUntil(() => (string)Stored(INFUSION)["scenarioContent"]["meta"]["description"] == "Set up the pump for a new patient.", 500));
            Assert.Equal("Infusion pump setup", (string)Stored(INFUSION)["scenarioContent"]["meta"]["title"]);
        }
    }
}
