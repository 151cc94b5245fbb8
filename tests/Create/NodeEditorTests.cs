using System.Linq;
using Echo.Create.UI;
using Echo.Scenario;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Xunit;

namespace Echo.Tests
{
    public class NodeEditorTests : CreateEditorTestBase
    {
        private static CreateNodeBase DropOnGrid(CreateNodeEditor nodeEditor, CreateDataEntry entry, Vector2 position)
        {
            var thumbnail = new GameObject("Thumbnail").AddComponent<DraggableThumbnail>();
            thumbnail.DataEntry = entry;
            int nodes = nodeEditor.GetComponentsInChildren<CreateNodeBase>().Length;
            nodeEditor.OnDrop(new PointerEventData(null) { pointerDrag = thumbnail.gameObject, position = position });
            return nodeEditor.GetComponentsInChildren<CreateNodeBase>().Skip(nodes).FirstOrDefault();
        }

        /// <summary>The relation editor's list, loading screen and toggle; its list holds a pooled relation entry with its default condition and action.</summary>
        private static RelationEditor WireRelationEditor(ScenarioEditorUIManager editor)
        {
            RelationEditor relationEditor = editor.RelationEditor;
            GameObject editorObject = relationEditor.gameObject;
            var scrollView = UI<ScrollRect>(editorObject, "Scroll View");
            scrollView.content = UI<RectTransform>(scrollView.gameObject, "Content");
            var entry = UI<RelationListEntry>(scrollView.content.gameObject, "Relation");
            entry.gameObject.SetActive(false);
            for (int i = 0; i < 6; i++)
            {
                UI<RectTransform>(scrollView.content.gameObject, "List Footer " + i);
            }

            Set(relationEditor, "_scrollRect", scrollView);
            Set(relationEditor, "_toggle", UI<Toggle>(editorObject, "Toggle"));
            Set(relationEditor, "_loadingScreen", UI<CanvasGroup>(editorObject, "Loading Screen").gameObject.AddComponent<FadeableElement>());
            Set(relationEditor, "_relationList", UI<CanvasGroup>(editorObject, "Relation List"));
            Set(relationEditor, "_loadingText", UI<TextMeshProUGUI>(editorObject, "Loading Text"));
            Set(relationEditor, "_loadingImage", UI<Image>(editorObject, "Loading Image"));
            Set(relationEditor, "_scenarioEditorUIManager", editor);

            GameObject prefab = entry.gameObject;
            prefab.AddComponent<LayoutElement>();
            Set(entry, "_titleText", UI<TextMeshProUGUI>(prefab, "Title"));
            var condition = UI<RelationConditionListEntry>(UI<RectTransform>(prefab, "Conditions").gameObject, "Condition");
            var action = UI<RelationActionListEntry>(UI<RectTransform>(prefab, "Actions").gameObject, "Action");
            foreach (string dropdown in new[] { "_interactableDropdown", "_parameterDropdown", "_comparisonDropdown" })
            {
                Set(condition, dropdown, UI<TMP_Dropdown>(condition.gameObject, dropdown));
            }

            Set(condition, "_valueInputField", DynamicField(condition.gameObject, "Value"));
            foreach (string toggle in new[] { "_conditionalAnd", "_conditionalOr" })
            {
                Set(condition, toggle + "Toggle", UI<Toggle>(condition.gameObject, toggle));
                Set(condition, toggle + "LabelToggle", UI<SetColorPresetToggle>(condition.gameObject, toggle + "Label"));
            }

            foreach (string dropdown in new[] { "_interactableDropdown", "_parameterDropdown", "_behaviourDropdown" })
            {
                Set(action, dropdown, UI<TMP_Dropdown>(action.gameObject, dropdown));
            }

            var progressTypes = UI<TMP_Dropdown>(action.gameObject, "Progress Types");
            progressTypes.AddOptions(new System.Collections.Generic.List<string> { "Duration", "Speed" });
            Set(action, "_dropdownProgressType", progressTypes);
            var duration = UI<TMP_InputField>(action.gameObject, "Duration");
            duration.placeholder = UI<TextMeshProUGUI>(duration.gameObject, "Placeholder");
            Set(action, "_inputDurationOrSpeedValue", duration);
            Set(action, "_inputDelayValue", UI<TMP_InputField>(action.gameObject, "Delay"));
            Set(action, "_inputEndValue", DynamicField(action.gameObject, "End"));
            Set(action, "_endValueLabelText", UI<TextMeshProUGUI>(action.gameObject, "End Label"));
            UI<Button>(condition.transform.parent.gameObject, "Add Condition");
            UI<Button>(action.transform.parent.gameObject, "Add Action");
            Set(entry, "_conditionsList", condition.transform.parent);
            Set(entry, "_actionsList", action.transform.parent);
            Set(entry, "_conditionEntry", condition.gameObject);
            Set(entry, "_actionEntry", action.gameObject);
            Set(entry, "_defaultConditionEntry", condition);
            Set(entry, "_defaultActionEntry", action);
            return relationEditor;
        }

        [Fact]
        public void TheEditorLaysOutTheScenarioAndADroppedLinkIsConnectedByDragging()
        {
            StartCreateWithOrganisationData();
            ScenarioEditorUIManager editor = BuildEditor(SIMULATION);
            CreateNodeEditor nodeEditor = editor.NodeEditor;

            CreateNodeBase monitor = nodeEditor.GetNode(MONITOR);
            Assert.Equal(new Vector2(100f, -50f), monitor.RectTransform.anchoredPosition);

            CreateDataEntry linkTool = editor.DataEntries.GetScenarioToolDataEntry(ScenarioTool.RelationLink);
            CreateNodeBase link = DropOnGrid(nodeEditor, linkTool, new Vector2(400f, 300f));
            Assert.IsType<CreateRelationLinkNode>(link);
            Assert.NotEqual(RelationLinkCreateData.DEFAULT_IDENTIFIER, link.DataEntry.Identifier);

            CreateRelationConnector from = monitor.GetConnectorAtSide(ConnectorSide.RIGHT);
            var drag = new PointerEventData(null) { position = new Vector2(400f, 300f) };
            drag.hovered.Add(link.GetConnectorAtSide(ConnectorSide.LEFT).gameObject);
            from.OnBeginDrag(drag);
            from.OnDrag(drag);
            from.OnEndDrag(drag);

            RelationCreationData relation = Assert.Single(nodeEditor.builder.GetRelationCreationDataForParent(MONITOR));
            Assert.Equal((link.DataEntry.Identifier, (int)ConnectorSide.RIGHT, (int)ConnectorSide.LEFT), (relation.childIdentifier, relation.parentConnector, relation.childConnector));
            ScenarioCreationData layout = nodeEditor.builder.Build().creationData;
            Assert.Equal(link.DataEntry.Identifier, Assert.Single(layout.scenarioContent.spiders).spiderIdentifier);
        }

        [Fact]
        public void ADuplicateInteractableIsRefusedAndTheGridZoomsWithinItsBounds()
        {
            StartCreateWithOrganisationData();
            ScenarioEditorUIManager editor = BuildEditor(SIMULATION);
            CreateNodeEditor nodeEditor = editor.NodeEditor;

            Assert.Null(DropOnGrid(nodeEditor, editor.DataEntries.GetDataEntry(MONITOR), new Vector2(200f, 200f)));
            Assert.True(nodeEditor.builder.HasChanges == false);

            RectTransform grid = nodeEditor.GetComponentInChildren<UnityEngine.UI.ScrollRect>().content;
            nodeEditor.ZoomGridIn();
            EngineLoop.Run(20);
            Assert.Equal(1f, grid.localScale.x);
            nodeEditor.ZoomGridOut();
            EngineLoop.Run(20);
            Assert.Equal(0.9f, grid.localScale.x, 3);
        }

        [Fact]
        public void SavingUploadsTheScenarioAndItsLayout()
        {
            StartCreateWithOrganisationData();
            ScenarioEditorUIManager editor = BuildEditor(SIMULATION);
            DropOnGrid(editor.NodeEditor, editor.DataEntries.GetDataEntry(PUMP), new Vector2(250f, 100f));

            editor.SaveScenario();
            editor.MenuManager.defaultPopup.Confirm();
            Assert.True(EngineLoop.RunUntil(() => !editor.NodeEditor.builder.HasChanges, 1000));

            JObject organization = (JObject)Backend.Snapshot()["organizations"][0];
            JToken scenario = organization["scenarios"].First(s => (string)s["scenarioIdentifier"] == SIMULATION);
            Assert.Contains(scenario["scenarioContent"]["interactables"], i => (string)i["interactableIdentifier"] == PUMP);
            JToken layout = organization["creationData"].First(c => (string)c["scenarioIdentifier"] == SIMULATION);
            Assert.Equal(2, layout["scenarioContent"]["interactables"].Count());
        }

        [Fact]
        public void AConversationOpensWithItsCharactersNode()
        {
            const string SOPHIE = "4b29c2cad14d444cb2ff7b0d516b5012";
            StartCreateWithOrganisationData();
            ScenarioEditorUIManager editor = BuildEditor("f8c4143260a94c0ea0756ac5274056f8");

            var node = Assert.IsType<CreateAICharacterNode>(editor.NodeEditor.GetNode(SOPHIE));
            Assert.Equal("Sophie", node.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
            Assert.NotNull(ExploreTestKit.Get<Image>(node, "_thumbnail").sprite);
            Assert.Equal(SOPHIE, Assert.Single(editor.NodeEditor.builder.Build().creationData.scenarioContent.aiCharacters).characterIdentifier);
        }

        [Fact]
        public void SavingAConversationKeepsItsCharactersAssistantAndSettings()
        {
            const string INTAKE = "f8c4143260a94c0ea0756ac5274056f8";
            StartCreateWithOrganisationData();
            ScenarioEditorUIManager editor = BuildEditor(INTAKE);
            JToken Intake() => Backend.Snapshot()["organizations"][0]["scenarios"].First(s => (string)s["scenarioIdentifier"] == INTAKE);
            string seeded = (string)Intake()["lastUpdated"];
            AICharacterData copy = Assert.Single(editor.NodeEditor.builder.Build().scenarioData.scenarioContent.aiCharacters);
            Assert.Equal("asst_demo_intake_nurse", copy.assistantIdentifier);

            editor.SaveScenario();
            editor.MenuManager.defaultPopup.Confirm();
            Assert.True(EngineLoop.RunUntil(() => (string)Intake()["lastUpdated"] != seeded, 1000));

            JToken sophie = Intake()["scenarioContent"]["aiCharacters"][0];
            Assert.Equal("asst_demo_intake_nurse", (string)sophie["assistantIdentifier"]);
            Assert.True((bool)sophie["characterContent"]["memory"]["enabled"]);
        }

        [Fact]
        public void TheSeedsMonitorNodeShowsItsRelation()
        {
            StartCreateWithOrganisationData();
            ScenarioEditorUIManager editor = BuildEditor(SIMULATION);
            RelationEditor relationEditor = WireRelationEditor(editor);

            editor.NodeEditor.SetSelectedNode(editor.NodeEditor.GetNode(MONITOR));
            relationEditor.ToggleWindow(true);

            Toggle toggle = relationEditor.GetComponentsInChildren<Toggle>().Single(t => t.name == "Toggle");
            Assert.True(EngineLoop.RunUntil(() => toggle.interactable, 200));
            RelationListEntry relation = relationEditor.GetComponentInChildren<RelationListEntry>();
            Assert.Equal(MONITOR, relation.RelationIdentifier);
            TMP_Dropdown[] dropdowns = relation.GetComponentsInChildren<TMP_Dropdown>().Where(d => d.name == "_parameterDropdown").ToArray();
            Assert.Equal(new[] { "Power", "Heart rate" }, dropdowns.Select(d => d.options[d.value].text));
            Assert.Equal("130", relation.GetComponentsInChildren<TMP_InputField>().Single(i => i.transform.parent.name == "End").text);
        }
    }
}
