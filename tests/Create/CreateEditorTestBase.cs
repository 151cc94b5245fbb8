using System;
using System.Linq;
using Echo.Create.UI;
using Echo.Example;
using Echo.Networking;
using Echo.Scenario;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Echo.Tests
{
    /// <summary>
    /// The Create app signed in as Anna with the organisation's data downloaded, and the parts of its scenario editor page.
    /// </summary>
    public abstract class CreateEditorTestBase : BackendTestBase
    {
        /// <summary>The simulation scenario whose creation data places the patient monitor at 100,-50.</summary>
        protected const string SIMULATION = "b605869decac46509c8818cadf22b873";
        protected const string MONITOR = "1e5612a862e744bea2445a9716ddae31";

        protected static void StartCreateWithOrganisationData()
        {
            Start(AppRoots.BuildCreate());
            SignIn(EchoCreate.authentication, ANNA_TOKEN);
            ContentLoadOperation download = EchoCreate.content.DownloadOrganisationData(EchoCreate.authentication.currentUser);
            bool finished = false;
            download.Finished += () => finished = true;
            download.Start();
            Assert.True(EngineLoop.RunUntil(() => finished, 3000));
        }

        protected static T UI<T>(GameObject parent, string name) where T : Component
        {
            var element = new GameObject(name);
            element.transform.SetParent(parent.transform, false);
            element.AddComponent<RectTransform>();
            return element.AddComponent<T>();
        }

        /// <summary>The editor page under a Create menu with its popup, holding the node editor and the data entry catalogue.</summary>
        protected static ScenarioEditorUIManager BuildEditor(string scenarioIdentifier)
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
            Set(nodeEditor, "_relationLinePrefab", RelationLinePrefab());

            Set(editor, "_createNodeEditor", nodeEditor);
            Set(editor, "_dataEntryManager", entries);
            menuObject.SetActive(true);
            EngineLoop.Run(1);
            return editor;
        }

        protected static Popup BuildPopup(GameObject parent)
        {
            var popup = UI<CanvasGroup>(parent, "Popup").gameObject.AddComponent<Popup>();
            Set(popup, "titleText", UI<TextMeshProUGUI>(popup.gameObject, "Title"));
            Set(popup, "popupText", UI<TextMeshProUGUI>(popup.gameObject, "Text"));
            Set(popup, "confirmButton", UI<Button>(popup.gameObject, "Confirm").gameObject);
            Set(popup, "cancelButton", UI<Button>(popup.gameObject, "Cancel").gameObject);
            return popup;
        }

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
