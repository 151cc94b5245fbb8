using System.Collections.Generic;
using System.Linq;
using Echo.Example;
using Echo.Scenario;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Echo.Tests.Scenario
{
    public class ScenarioRuleTests : EngineTestBase
    {
        private readonly List<InteractableInstance> _instances = new List<InteractableInstance>();
        private readonly Dictionary<string, ParameterScaleTransform> _components = new Dictionary<string, ParameterScaleTransform>();

        public ScenarioRuleTests()
        {
            var scene = new ScenarioScene();
            foreach (string name in new[] { "A", "B" })
            {
                _components[name] = scene.AddInteractable<ParameterScaleTransform>(name, "Value", new JObject(), 0f, 0f);
            }

            scene.root.SetActive(true);
            _instances.AddRange(_components.Values.Select(c => InteractableInstance.FromComponent(c.GetComponent<InteractableComponent>())));
        }

        private FloatInstance Value(string name) => (FloatInstance)_instances[name == "A" ? 0 : 1].GetParameter("Value");

        /// <summary>An interactable as the scene holds it, with a float parameter of each title.</summary>
        private static InteractableInstance Device(string title, params string[] parameterTitles)
        {
            var device = new GameObject(title) { tag = InteractableComponent.TAG_NAME };
            var parameters = new ParameterComponentBase[parameterTitles.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                parameters[i] = device.AddComponent<ParameterScaleTransform>();
                AppRoots.Set(parameters[i].GetBaseInstance(), "title", parameterTitles[i]);
            }

            var component = device.AddComponent<InteractableComponent>();
            AppRoots.Set(component.Instance, "_interactableIdentifier", System.Guid.NewGuid().ToString("N"));
            AppRoots.Set(component, "_parameterComponents", parameters);
            return InteractableInstance.FromComponent(component);
        }

        [Fact]
        public void TheBiplanePivotTurnsTo180OnlyWithTheBiplaneAtItsLongitudinalEnd()
        {
            InteractableInstance biplane = Device("Biplane", "Base Longitudinal Position", "Arm Rotation", "Pivot Rotation");
            InteractableInstance corePlus = Device("Core+", "Base Rotation", "Pivot Rotation", "Column Rotation");
            var autoPosition = new Echo.Shared.ThirdParty.Canon.BiplaneAutoPosition71(corePlus, biplane);

            autoPosition.SetAction(biplane.GetParameter("Pivot Rotation"), new ConditionActionData { parameterTitle = "Pivot Rotation", newEndValue = new JValue(180f) });
            Assert.True(autoPosition.IsConstrained);

            ((FloatInstance)biplane.GetParameter("Base Longitudinal Position")).currentValue = 75f;
            Assert.False(autoPosition.IsConstrained);
        }

        /// <summary>
        /// Conditions written as "A greater_than 3": the interactable, the comparison and the number.
        /// </summary>
        private JToken Conditions(string tree)
        {
            JToken token = JToken.Parse(tree);
            foreach (JValue value in token.SelectTokens("$..c").OfType<JValue>().ToList())
            {
                string[] parts = ((string)value).Split(' ');
                ((JProperty)value.Parent).Parent.Replace(ScenarioScene.Condition(_components[parts[0]], parts[1], float.Parse(parts[2])));
            }

            return token;
        }

        private bool Evaluate(string tree)
        {
            var relation = new RelationData { conditions = Conditions(tree), actions = new List<ConditionActionData>() };
            return RelationUtility.EvaluateCondition(relation, _instances);
        }

        [Theory]
        [InlineData("[{c:'A greater_than 3'},{c:'B less_than 2'}]", true)]
        [InlineData("[{c:'A greater_than 3'},{c:'B greater_than 2'}]", false)]
        [InlineData("{conditional:'or',conditions:[{c:'A less_than 3'},{c:'B less_than_or_equal_to 1'}]}", true)]
        [InlineData("{conditional:'or',conditions:[{c:'A less_than 3'},{c:'B not_equals 1'}]}", false)]
        [InlineData("{conditional:'and',conditions:[{c:'A greater_than_or_equal_to 5'},{conditional:'or',conditions:[{c:'B equals 9'},{c:'A equals 5'}]}]}", true)]
        [InlineData("{conditional:'or',conditions:[{c:'B equals 9'},{conditional:'and',conditions:[{c:'A equals 5'},{c:'B equals 2'}]}]}", false)]
        public void ConditionTreesCombineTheirOperators(string tree, bool expected)
        {
            Value("A").currentValue = 5f;
            Value("B").currentValue = 1f;

            Assert.Equal(expected, Evaluate(tree));
        }

        [Fact]
        public void AnEqualsConditionHoldsWhenTheValuePassedItSinceTheLastEvaluation()
        {
            Value("A").currentValue = 5f;
            _instances.ForEach(i => i.OnEvaluationFinished());
            Value("A").currentValue = 7f;
            Assert.True(Evaluate("[{c:'A equals 6'}]"));

            _instances.ForEach(i => i.OnEvaluationFinished());
            Value("A").currentValue = 8f;
            Assert.False(Evaluate("[{c:'A equals 6'}]"));
        }

        [Theory]
        [InlineData("{conditions:[{c:'A equals 1'}]}")]
        [InlineData("{conditional:'and'}")]
        [InlineData("[]")]
        [InlineData("[1]")]
        [InlineData("[{conditional:'or',conditions:[{conditional:'and',conditions:[{c:'A equals 1'}]}]}]")]
        [InlineData("'A'")]
        public void CorruptedConditionLayoutsMakeAScenarioInvalid(string tree)
        {
            ScenarioData scenario = ScenarioData.Default;
            scenario.scenarioContent.relations = new[]
            {
                new RelationData { conditions = Conditions("[{conditional:'or',conditions:[{c:'A equals 1'},{c:'B equals 1'}]}]") },
                new RelationData { conditions = Conditions(tree) }
            };

            Assert.False(scenario.CheckContentValidity(out int code));
            Assert.Equal(ScenarioData.CORRUPTED_CONDITION_LAYOUT_CODE, code);
            scenario.scenarioContent.relations = scenario.scenarioContent.relations.Take(1).ToArray();
            Assert.True(scenario.CheckContentValidity(out _));
        }

        [Theory]
        [InlineData(5f, 5f, false)]
        [InlineData(-3f, 0f, true)]
        [InlineData(12f, 10f, true)]
        public void ValuesAreClampedToTheParametersRange(float value, float expected, bool clamped)
        {
            var data = new ParameterData { title = "Value", fields = new JObject { ["minValue"] = 0f, ["maxValue"] = 10f } };

            Assert.Equal(clamped, data.TryClampValue(value, out float result));
            Assert.Equal(expected, result);
            Assert.Equal(clamped, data.TryClampValue((int)value, out int intResult));
            Assert.Equal((int)expected, intResult);
        }

        [Theory]
        [InlineData(90f, 0.5f)]
        [InlineData(0f, 0f)]
        [InlineData(float.PositiveInfinity, 0f)]
        public void AFallbackToABooleanFloatIsImmediate(float newEndValue, float expected)
        {
            var action = new ConditionActionData { newEndValue = new JValue(newEndValue), fallbackDuration = 0.5f };

            Assert.Equal(expected, action.GetRuntimeFallbackDuration());
        }
    }
}
