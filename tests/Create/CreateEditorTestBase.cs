using System;
using System.Linq;
using Echo.Create.UI;
using Echo.Example;
using Echo.Networking;
using Echo.Scenario;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Xunit;

namespace Echo.Tests
{
    /// <summary>
    /// The Create app signed in (as Anna unless another user is named) with the organisation's data downloaded, and the parts of its scenario editor page.
    /// </summary>
    public abstract class CreateEditorTestBase : BackendTestBase
    {
        /// <summary>The simulation scenario whose creation data places the patient monitor at 100,-50.</summary>
        protected const string SIMULATION = "b605869decac46509c8818cadf22b873";
        protected const string MONITOR = "1e5612a862e744bea2445a9716ddae31";
        protected const string PUMP = "85f0816a489347aea068befc0b9b55e2";

        protected static void StartCreateWithOrganisationData(string token = ANNA_TOKEN)
        {
            Start(AppRoots.BuildCreate());
            SignIn(EchoCreate.authentication, token);
            ContentLoadOperation download = EchoCreate.content.DownloadOrganisationData(EchoCreate.authentication.currentUser);
            bool finished = false;
            download.Finished += () => finished = true;
            download.Start();
            Assert.True(EngineLoop.RunUntil(() => finished, 3000));
        }

        protected static T UI<T>(GameObject parent, string name) where T : Component => Element<T>(parent, name);

        /// <summary>A UI element: a child with a RectTransform and the given component.</summary>
        internal static T Element<T>(GameObject parent, string name) where T : Component
        {
            var element = new GameObject(name);
            element.transform.SetParent(parent.transform, false);
            element.AddComponent<RectTransform>();
            return element.AddComponent<T>();
        }

        /// <summary>A value field of the parameter panels: its input, dropdown, wildcard toggle and media button.</summary>
        protected static CreateDynamicInputField DynamicField(GameObject parent, string name)
        {
            GameObject fieldObject = UI<RectTransform>(parent, name).gameObject;
            var field = fieldObject.AddComponent<CreateDynamicInputField>();
            var input = UI<TMP_InputField>(fieldObject, "Input");
            input.placeholder = UI<TextMeshProUGUI>(input.gameObject, "Placeholder");
            Set(field, "_entryTypeInputField", input);
            Set(field, "_entryTypeDropdown", UI<TMP_Dropdown>(fieldObject, "Dropdown"));
            Set(field, "_wildcardToggle", UI<Toggle>(fieldObject, "Wildcard"));
            Set(field, "_wildcardToggleIcon", UI<Image>(fieldObject, "Wildcard Icon").gameObject);
            Set(field, "_mediaBrowserButton", UI<Button>(fieldObject, "Media"));
            Set(field, "_valueChanged", new UnityEvent<string>());
            return field;
        }

        /// <summary>The editor page under a Create menu with its popup, holding the node editor and the data entry catalogue.</summary>
        protected static ScenarioEditorUIManager BuildEditor(string scenarioIdentifier, bool withLibrary = false)
        {
            EchoCreate.scenarios.SetSelectedScenario(EchoCreate.scenarios.GetLoadedScenarios().First(s => s.scenarioIdentifier == scenarioIdentifier));

            var menuObject = new GameObject("Create Menu");
            menuObject.SetActive(false);
            var menu = menuObject.AddComponent<CreateMenuManager>();
            menu.defaultPopup = BuildPopup(menuObject);
            GameObject page = UI<RectTransform>(menuObject, "Scenario Editor Page").gameObject;
            var nodeEditor = UI<CreateNodeEditor>(page, "Node Editor");
            GameObject editorObject = UI<ToggleGroup>(page, "Scenario Editor").gameObject;
            var editor = editorObject.AddComponent<ScenarioEditorUIManager>();
            var entries = editorObject.AddComponent<CreateDataEntryManager>();
            GameObject relationEditor = UI<RectTransform>(editorObject, "Relation Editor").gameObject;
            relationEditor.SetActive(false);
            Set(editor, "_relationEditor", relationEditor.AddComponent<RelationEditor>());

            var scrollView = UI<ScrollRect>(nodeEditor.gameObject, "Scroll View");
            scrollView.viewport = UI<RectTransform>(scrollView.gameObject, "Viewport");
            RectTransform grid = UI<Image>(scrollView.viewport.gameObject, "Grid").rectTransform;
            grid.sizeDelta = new Vector2(2000f, 2000f);
            scrollView.content = grid;
            Set(nodeEditor, "_nodeGrid", grid);
            Set(nodeEditor, "_nodeGridScrollview", scrollView);
            Set(nodeEditor, "_scenarioEditorUIManager", editor);
            Set(nodeEditor, "_interactableNodePrefab", NodePrefab<CreateInteractableNode>(node =>
            {
                Set(node, "_header", UI<TextMeshProUGUI>(node.gameObject, "Header"));
                Set(node, "_thumbnail", UI<Image>(node.gameObject, "Thumbnail"));
            }));
            Set(nodeEditor, "_spiderNodePrefab", NodePrefab<CreateRelationLinkNode>(node =>
            {
                Set(node, "_title", UI<TextMeshProUGUI>(node.gameObject, "Title"));
                Set(node, "_thumbnail", UI<Image>(node.gameObject, "Thumbnail").gameObject);
            }));
            Set(nodeEditor, "_aiCharacterNodePrefab", NodePrefab<CreateAICharacterNode>(node =>
            {
                Set(node, "_header", UI<TextMeshProUGUI>(node.gameObject, "Header"));
                Set(node, "_thumbnail", UI<Image>(node.gameObject, "Thumbnail"));
            }));
            Set(nodeEditor, "_relationLinePrefab", RelationLinePrefab());

            Set(editor, "_createNodeEditor", nodeEditor);
            Set(editor, "_dataEntryManager", entries);
            if (withLibrary)
            {
                Set(editor, "_libraryUIManager", BuildLibrary(page, editor));
            }

            menuObject.SetActive(true);
            EngineLoop.Run(1);
            return editor;
        }

        /// <summary>The library side panel: its browser starts hidden, with its rows and empty rows as prefabs.</summary>
        private static CreateLibraryUIManager BuildLibrary(GameObject page, ScenarioEditorUIManager editor)
        {
            var library = UI<CreateLibraryUIManager>(page, "Library");
            var browser = UI<CreateLibraryBrowser>(library.gameObject, "Browser");
            browser.gameObject.SetActive(false);
            var scrollView = UI<ScrollRect>(browser.gameObject, "Scroll View");
            scrollView.viewport = UI<RectTransform>(scrollView.gameObject, "Viewport");
            scrollView.content = UI<VerticalLayoutGroup>(scrollView.viewport.gameObject, "Content").GetComponent<RectTransform>();
            var imageSearch = UI<RawImage>(page, "Image Search").gameObject.AddComponent<ImageSearch>();
            imageSearch.gameObject.SetActive(false);
            Set(imageSearch, "_image", imageSearch.GetComponent<RawImage>());

            var groupRow = Prefab<InteractableGroupListEntry>("Group Row");
            Set(groupRow, "_title", UI<TextMeshProUGUI>(groupRow.gameObject, "Title"));
            Set(groupRow, "_folderIcon", UI<Image>(groupRow.gameObject, "Folder").gameObject);
            Set(groupRow, "_button", groupRow.gameObject.AddComponent<Button>());
            var libraryRow = Prefab<DraggableLibraryListEntry>("Library Row");
            Set(libraryRow, "_layoutElement", libraryRow.gameObject.AddComponent<LayoutElement>());
            Set(libraryRow, "_title", UI<TextMeshProUGUI>(libraryRow.gameObject, "Title"));
            var thumbnail = UI<RawImage>(libraryRow.gameObject, "Thumbnail");
            Set(libraryRow, "_thumbnail", thumbnail);
            Set(libraryRow, "_draggableThumbnail", thumbnail.gameObject.AddComponent<DraggableThumbnail>());
            Set(libraryRow, "_toggle", libraryRow.gameObject.AddComponent<Toggle>());
            var emptyRow = Prefab<EmptyLibraryListEntry>("Empty Row");
            Set(emptyRow, "_layoutElement", emptyRow.gameObject.AddComponent<LayoutElement>());

            Set(browser, "_interactableGroupListEntryPrefab", groupRow.gameObject);
            Set(browser, "_libraryListEntryPrefab", libraryRow.gameObject);
            Set(browser, "_emptyLibraryListEntryPrefab", emptyRow.gameObject);
            Set(browser, "_navigationSection", UI<RectTransform>(browser.gameObject, "Navigation").gameObject);
            Set(browser, "_selectedInteractableGroupTitle", UI<TextMeshProUGUI>(browser.gameObject, "Group Title"));
            Set(browser, "_scrollView", scrollView);
            Set(browser, "_optionsSection", UI<RectTransform>(browser.gameObject, "Options").gameObject);
            Set(browser, "_searchBar", UI<RectTransform>(browser.gameObject, "Search").gameObject);
            Set(browser, "_imageSearchToggle", UI<Toggle>(browser.gameObject, "Image Search Toggle"));
            Set(browser, "_libraryUIManager", library);
            Set(browser, "_scenarioEditorUIManager", editor);
            Set(browser, "_imageSearch", imageSearch);

            GameObject interactablePage = UI<RectTransform>(library.gameObject, "Interactable Page").gameObject;
            interactablePage.SetActive(false);
            Set(library, "_noSelectionPage", UI<RectTransform>(library.gameObject, "No Selection").gameObject);
            Set(library, "_browser", browser);
            Set(library, "_InteractablePage", interactablePage.AddComponent<CreateInteractableInformationPage>());
            return library;
        }

        private static T Prefab<T>(string name) where T : Component
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            prefab.AddComponent<RectTransform>();
            return prefab.AddComponent<T>();
        }

        /// <summary>A conversational wizard on the given object, inactive until its page opens: five pages, the navigation, titles and breadcrumbs.</summary>
        internal static T AddWizard<T>(GameObject wizardObject) where T : Component
        {
            wizardObject.SetActive(false);
            var wizard = wizardObject.AddComponent<T>();
            Set(wizard, "_pages", Enumerable.Range(0, 5).Select(i => UI<RectTransform>(wizardObject, "Page " + i).gameObject).ToArray());
            Set(wizard, "_previousButton", UI<Button>(wizardObject, "Previous"));
            Set(wizard, "_nextButton", UI<Button>(wizardObject, "Next"));
            Set(wizard, "_saveButton", UI<Button>(wizardObject, "Save"));
            Set(wizard, "_title", UI<TextMeshProUGUI>(wizardObject, "Title"));
            Set(wizard, "_subTitle", UI<TextMeshProUGUI>(wizardObject, "Subtitle"));
            Set(wizard, "_breadcrumbs", Enumerable.Range(0, 9).Select(i => UI<Button>(wizardObject, "Crumb " + i)).ToArray());
            return wizard;
        }

        internal static Popup BuildPopup(GameObject parent) => AppRoots.MenuPopup(parent);

        private static GameObject NodePrefab<T>(Action<T> addParts) where T : CreateNodeBase
        {
            var prefab = new GameObject(typeof(T).Name);
            prefab.SetActive(false);
            prefab.AddComponent<RectTransform>();
            var node = prefab.AddComponent<T>();
            Set(node, "_removeButton", UI<Button>(prefab, "Remove").gameObject);
            Set(node, "_toggle", UI<Toggle>(prefab, "Toggle"));
            foreach (ConnectorSide side in new[] { ConnectorSide.LEFT, ConnectorSide.RIGHT })
            {
                Set(UI<CreateRelationConnector>(prefab, side.ToString()), "_side", side);
            }

            addParts(node);
            return prefab;
        }

        private static GameObject RelationLinePrefab()
        {
            var prefab = new GameObject("Relation Line");
            prefab.SetActive(false);
            prefab.AddComponent<RectTransform>();
            var line = prefab.AddComponent<CreateRelationLine>();
            Set(line, "_temporaryLine", UI<Image>(prefab, "Temporary").gameObject);
            Set(line, "_createdLine", UI<SetColorPresetToggle>(prefab, "Created").gameObject);
            Set(line, "_removeButton", UI<Button>(prefab, "Remove").gameObject);
            Set(line, "_toggle", UI<Toggle>(prefab, "Toggle"));
            return prefab;
        }
    }
}
