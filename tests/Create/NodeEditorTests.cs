using System.Linq;
using Echo.Create.UI;
using Echo.Scenario;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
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
            Assert.Equal(SOPHIE, Assert.Single(editor.NodeEditor.builder.Build().creationData.scenarioContent.aiCharacters).characterIdentifier);
        }
    }
}
