using System.Collections.Generic;
using System.Linq;
using Echo.Create.UI;
using Echo.Scenario;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Echo.Tests
{
    public class ScenarioBuilderTests : EngineTestBase
    {
        private static readonly InteractableData Monitor = JsonConvert.DeserializeObject<InteractableData>(@"{
            ""interactableIdentifier"": ""monitor"", ""modelIdentifier"": ""hospital_ward"",
            ""interactableContent"": { ""title"": ""Patient monitor"", ""parameters"": [
                { ""title"": ""Heart rate"", ""fields"": { ""configurable"": true, ""defaultValue"": 72.0, ""dataType"": 0 } } ] } }");

        private static CreateScenarioBuilder EmptyScenarioBuilder()
        {
            ScenarioData scenario = ScenarioData.Default;
            var builder = new CreateScenarioBuilder();
            builder.Initialize(scenario, new ScenarioCreationData { scenarioIdentifier = scenario.scenarioIdentifier });
            return builder;
        }

        [Fact]
        public void PlacedNodesAndTheirRelationsBuildTheScenarioAndItsLayout()
        {
            CreateScenarioBuilder builder = EmptyScenarioBuilder();
            builder.AddInteractable(Monitor);
            builder.AddInteractableCreationData(Monitor, new Vector2(100, -50));
            builder.AddSpiderCreationData(RelationLinkCreateData.Default, new Vector2(0, 25));
            builder.AddRelationCreationData(new RelationCreationData { parentIdentifier = "monitor", childIdentifier = RelationLinkCreateData.DEFAULT_IDENTIFIER, parentConnector = 1, childConnector = 3 });
            builder.UpdateStartOrEndValue(Monitor, "Heart rate", "endValue", 120f);
            builder.UpdateProgressType("monitor", "Heart rate", ParameterProgressType.ENDING_VALUE_WITH_SPEED);

            ScenarioBuildResult result = builder.Build();

            ParameterData heartRate = result.scenarioData.scenarioContent.interactables[0].interactableContent.parameters[0];
            Assert.Equal(72f, heartRate.fields["startValue"].Value<float>());
            Assert.Equal(120f, heartRate.fields["endValue"].Value<float>());
            InteractableCreationContent node = result.creationData.scenarioContent.interactables[0].interactableContent;
            Assert.Equal((int)ParameterProgressType.ENDING_VALUE_WITH_SPEED, node.parameters[0].progressType);
            Assert.Equal(new Vector2(100, -50), ParameterUtility.StringToVector2(node.nodePosition));
            Assert.Single(result.creationData.scenarioContent.spiders);
            Assert.Single(builder.GetRelationCreationDataForParent("monitor"));
            Assert.True(builder.HasChanges);
        }

        [Fact]
        public void ANodeIsPlacedOnceAndItsRelationsGoWithIt()
        {
            CreateScenarioBuilder builder = EmptyScenarioBuilder();
            var relation = new RelationCreationData { parentIdentifier = "monitor", childIdentifier = "link" };
            builder.AddInteractable(Monitor);
            builder.AddInteractable(Monitor);
            builder.AddRelationCreationData(relation);
            builder.AddRelationCreationData(relation);
            builder.AddRelation(new RelationData { relationIdentifier = "r", ownerIdentifier = "monitor", conditions = new JArray(), actions = new List<ConditionActionData>() });

            Assert.Single(builder.Build().scenarioData.scenarioContent.interactables);
            Assert.Single(builder.GetRelationCreationData());

            builder.RemoveRelationCreationData("monitor", "link");
            builder.RemoveOwnedRelations("monitor");
            builder.RemoveInteractable("monitor");

            ScenarioBuildResult result = builder.Build();
            Assert.Empty(result.scenarioData.scenarioContent.interactables);
            Assert.Empty(result.scenarioData.scenarioContent.relations);
            Assert.Empty(result.creationData.scenarioContent.relations);
        }

        private static CreateRelationBuilder RelationBuilderWithConditions(string titles)
        {
            var builder = new CreateRelationBuilder();
            builder.Initialize(new RelationData { relationIdentifier = "r", ownerIdentifier = "monitor", conditions = new JArray(), actions = new List<ConditionActionData>() });
            foreach (char title in titles)
            {
                builder.AddCondition(new ConditionContent { interactableTitle = title.ToString(), interactableIdentifier = title.ToString(), parameterTitle = "p", comparison = "==", fieldValue = new JValue(1) });
            }

            return builder;
        }

        private static string Titles(JToken conditions) => string.Concat(conditions.Select(c => c["conditions"] == null ? (string)c["interactableTitle"] : "(" + Titles(c["conditions"]) + ")"));

        [Fact]
        public void ConditionsJoinedByOrAndAndAreGroupedByTheirOperators()
        {
            CreateRelationBuilder builder = RelationBuilderWithConditions("ABC");
            builder.UpdateConditionalOperator(ConditionalOperator.OR, 1);
            JToken grouped = builder.Build().conditions;
            Assert.Equal("and", (string)grouped["conditional"]);
            Assert.Equal("or", (string)grouped["conditions"][0]["conditional"]);
            Assert.Equal("C", (string)grouped["conditions"][1]["interactableTitle"]);

            builder.RemoveCondition(2);
            JToken remaining = builder.Build().conditions["conditions"];
            Assert.Single(remaining);
            Assert.Equal("or", (string)remaining[0]["conditional"]);
            Assert.Equal(2, remaining[0]["conditions"].Count());
            Assert.True(builder.HasChanges);
        }

        [Fact]
        public void RemovingTheFirstOfTwoOrConditionsAtTheStartKeepsTheOther()
        {
            CreateRelationBuilder builder = RelationBuilderWithConditions("ABC");
            builder.UpdateConditionalOperator(ConditionalOperator.OR, 1);

            builder.RemoveCondition(0);

            Assert.Equal("BC", Titles(builder.Build().conditions["conditions"]));
        }

        [Fact]
        public void AnAndInsertedWithinALongOrGroupSplitsItWithoutLosingConditions()
        {
            CreateRelationBuilder builder = RelationBuilderWithConditions("ABCDEFG");
            for (int i = 1; i < 6; i++)
            {
                builder.UpdateConditionalOperator(ConditionalOperator.OR, i);
            }

            builder.UpdateConditionalOperator(ConditionalOperator.AND, 2);

            Assert.Equal("(AB)(CDEF)G", Titles(builder.Build().conditions["conditions"]));
        }
    }
}
