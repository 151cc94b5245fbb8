using Echo.Scenario;
using Echo.Scenario.Constraints;
using Echo.Scenario.Progress;
using Echo.Scenario.InputProviders;
using Echo.Scenario.OutputProviders;
using System.Reflection;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Echo.Tests.Scenario
{
    public class ScenarioPlayerTests : EngineTestBase
    {
        private readonly ScenarioScene _scene;

        public ScenarioPlayerTests()
        {
            _scene = new ScenarioScene();
        }

        private static JObject Fields(JToken defaultValue, ParameterDataType type, bool userValues = false)
        {
            return new JObject { ["defaultValue"] = defaultValue, ["dataType"] = (int)type, ["generatesUserValues"] = userValues };
        }

        private (ParameterToggleGameObjects lamp, GameObject light) AddLamp()
        {
            ParameterToggleGameObjects lamp = _scene.AddInteractable<ParameterToggleGameObjects>("Lamp", "Power", Fields(false, ParameterDataType.BOOLEAN), false, false);
            var light = new GameObject("Light");
            light.transform.SetParent(lamp.transform);
            Set(lamp, "_onGameObjects", new[] { light });
            return (lamp, light);
        }

        private (Button button, GameObject light) AddButtonThatSwitchesOnALight()
        {
            (ParameterToggleGameObjects lamp, GameObject light) = AddLamp();

            ParameterUIButton parameterButton = _scene.AddInteractable<ParameterUIButton>("Switch", "Button", Fields("Released", ParameterDataType.STRING, true), "Released", "Released");
            Button button = parameterButton.gameObject.AddComponent<Button>();
            UIButtonInputProvider provider = parameterButton.gameObject.AddComponent<UIButtonInputProvider>();
            Set(provider, "_button", button);
            Set(parameterButton, "_inputProvider", provider);

            _scene.AddRelation(
                new JObject { ["conditional"] = "and", ["conditions"] = new JArray(ScenarioScene.Condition(parameterButton, "equals", "Pressed")) },
                ScenarioScene.Action(lamp, true));

            return (button, light);
        }

        private ParameterScaleTransform AddTable(float start, float end, float duration)
        {
            var fields = Fields(0f, ParameterDataType.FLOAT);
            fields["minValue"] = 0f;
            fields["maxValue"] = 10f;
            ParameterScaleTransform table = _scene.AddInteractable<ParameterScaleTransform>("Table", "Height", fields, start, end, duration);
            Set(table, "_maxScale", 10f);
            return table;
        }

        private (ParameterDeviceButton button, InputAction action) AddDeviceButton()
        {
            ParameterDeviceButton button = _scene.AddInteractable<ParameterDeviceButton>("Pedal", "Button", Fields("Released", ParameterDataType.STRING, true), "Released", "Released");
            DeviceButtonInputProvider provider = button.gameObject.AddComponent<DeviceButtonInputProvider>();
            Set(button, "_inputProvider", provider);
            return (button, (InputAction)typeof(DeviceButtonInputProvider).GetField("_inputAction", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(provider));
        }

        /// <summary>
        /// While the button is held the table rises at 5 per second; letting go cancels the rise.
        /// </summary>
        private (ParameterDeviceButton button, InputAction action, ParameterScaleTransform table) AddButtonThatRaisesATableWhileHeld()
        {
            ParameterScaleTransform table = AddTable(0f, 0f, 0f);
            (ParameterDeviceButton button, InputAction action) = AddDeviceButton();
            JObject raise = ScenarioScene.Action(table, 10f);
            raise["progressType"] = (int)ParameterProgressType.ENDING_VALUE_WITH_SPEED;
            raise["speed"] = 5f;
            _scene.AddRelation(new JArray(ScenarioScene.Condition(button, "equals", "Held")), raise);
            return (button, action, table);
        }

        [Fact]
        public void TheScenarioActionsPlayPauseContinueStopAndReload()
        {
            ParameterScaleTransform table = AddTable(0f, 10f, 1f);
            _scene.root.AddComponent<App>();
            _scene.Load();
            Assert.Equal(ScenarioState.INITIALIZED_SCENARIO_VALUES, _scene.player.CurrentState);

            _scene.player.StartScenario();
            EngineLoop.Run(10);
            float height = table.transform.localScale.y;
            Assert.InRange(height, 1.5f, 2.5f);
            Assert.True(EchoApp.GetIsPlayingScenario());

            _scene.player.PauseScenario();
            EngineLoop.Run(10);
            Assert.Equal(height, table.transform.localScale.y);
            Assert.False(EchoApp.GetIsPlayingScenario());

            _scene.player.ContinueScenario();
            Assert.Equal(ScenarioState.STARTED, _scene.player.CurrentState);
            EngineLoop.Run(10);
            Assert.True(table.transform.localScale.y > height);

            _scene.player.StopScenario();
            height = table.transform.localScale.y;
            EngineLoop.Run(10);
            Assert.Equal(ScenarioState.STOPPED, _scene.player.CurrentState);
            Assert.Equal(height, table.transform.localScale.y);

            _scene.player.ReloadScenario(ScenarioReloadType.RESTART);
            Assert.Equal(ScenarioState.STARTED, _scene.player.CurrentState);
            Assert.Equal(0f, table.transform.localScale.y);
            EngineLoop.Run(60);
            Assert.Equal(10f, table.transform.localScale.y, 3);
        }

        [Fact]
        public void AHeldDeviceButtonRunsItsUserActionUntilReleased()
        {
            (ParameterDeviceButton button, InputAction action, ParameterScaleTransform table) = AddButtonThatRaisesATableWhileHeld();
            _scene.Load();
            _scene.player.StartScenario();

            action.Press();
            EngineLoop.Run(25);
            Assert.Equal("Held", button.Instance.currentValue);
            Assert.InRange(table.transform.localScale.y, 2f, 3f);

            action.Release();
            EngineLoop.Run(2);
            Assert.Equal(0f, table.transform.localScale.y);
        }

        [Fact]
        public void RemoteChangeAndCancelationRequestsApply()
        {
            (ParameterDeviceButton button, InputAction _, ParameterScaleTransform table) = AddButtonThatRaisesATableWhileHeld();
            _scene.Load();
            _scene.player.StartScenario();
            string id = ScenarioScene.IdOf(button);

            _scene.player.RequestScenarioChanges(ChangeInfo.FromJToken(new JObject
            {
                ["scenarioInstanceIndex"] = 0, ["ownerActorNumber"] = 2, ["interactableIdentifier"] = id, ["parameterTitle"] = "Button",
                ["fieldName"] = "currentValue", ["changeType"] = (int)ChangeType.USER_VALUE, ["value"] = "Held"
            }));
            EngineLoop.Run(25);
            Assert.InRange(table.transform.localScale.y, 2f, 3f);

            _scene.player.RequestChangeCancelation(ChangeCancelationInfo.FromJObject(new JObject
            {
                ["scenarioInstanceIndex"] = 0, ["interactableIdentifier"] = id, ["parameterTitle"] = "Button", ["fieldValue"] = "Held"
            }));
            EngineLoop.Run(2);
            Assert.Equal(0f, table.transform.localScale.y);
        }

        [Fact]
        public void TimedAndFallbackActionsReachTheOutputs()
        {
            ParameterUIToggle doorSwitch = _scene.AddInteractable<ParameterUIToggle>("Switch", "Toggle", Fields(false, ParameterDataType.BOOLEAN, true), false, false);
            Toggle toggle = doorSwitch.gameObject.AddComponent<Toggle>();
            UIToggleInputProvider provider = doorSwitch.gameObject.AddComponent<UIToggleInputProvider>();
            Set(provider, "_toggle", toggle);
            Set(doorSwitch, "_inputProvider", provider);

            var angle = Fields(0f, ParameterDataType.FLOAT);
            angle["minValue"] = 0f;
            angle["maxValue"] = 90f;
            ParameterRotateTransform door = _scene.AddInteractable<ParameterRotateTransform>("Door", "Angle", angle, 0f, 0f);
            Set(door, "_axis", TransformAxis.Y);
            Set(door, "_maxAngle", 90f);

            ParameterText sign = _scene.AddInteractable<ParameterText>("Sign", "Text", Fields("Closed", ParameterDataType.STRING), "Closed", "Closed");
            TMP_Text text = sign.gameObject.AddComponent<TextMeshProUGUI>();
            Set(sign, "_textMesh", text);

            _scene.AddRelation(new JArray(ScenarioScene.Condition(doorSwitch, "equals", true)),
                ScenarioScene.Action(door, 90f, duration: 1f, fallbackDuration: 0.5f), ScenarioScene.Action(sign, "Open"));
            _scene.Load();
            _scene.player.StartScenario();
            EngineLoop.Step();
            Assert.Equal("Closed", text.text);

            toggle.isOn = true;
            EngineLoop.Run(25);
            Assert.Equal("Open", text.text);
            Assert.InRange(door.transform.localEulerAngles.y, 40f, 50f);
            EngineLoop.Run(30);
            Assert.Equal(90f, door.transform.localEulerAngles.y, 2);

            toggle.isOn = false;
            EngineLoop.Run(13);
            Assert.Equal("Closed", text.text);
            Assert.InRange(door.transform.localEulerAngles.y, 40f, 50f);
            EngineLoop.Run(15);
            Assert.Equal(0f, door.transform.localEulerAngles.y, 2);
        }

        [Fact]
        public void ACollisionConstraintHoldsTheValueUntilItIsReleased()
        {
            (ParameterDeviceButton _, InputAction action, ParameterScaleTransform table) = AddButtonThatRaisesATableWhileHeld();
            RigidbodyCollisionStateProvider collisions = table.gameObject.AddComponent<RigidbodyCollisionStateProvider>();
            Collider tableCollider = table.gameObject.AddComponent<SphereCollider>();
            CollisionConstraint constraint = table.gameObject.AddComponent<CollisionConstraint>();
            Set(constraint, "_stateProviders", new CollisionStateProvider[] { collisions });
            var removeAction = new InputAction("Remove");
            Set(constraint, "_removeAction", removeAction);
            Collider ceiling = new GameObject("Ceiling").AddComponent<SphereCollider>();
            _scene.Load();
            _scene.player.StartScenario();

            action.Press();
            EngineLoop.Run(10);
            Physics.ReportContactEnter(tableCollider, ceiling);
            EngineLoop.Step();
            float held = table.transform.localScale.y;
            EngineLoop.Run(10);
            Assert.True(constraint.IsActive);
            Assert.Equal(held, table.transform.localScale.y);

            removeAction.Press();
            Assert.True(table.transform.localScale.y < held);

            Physics.ReportContactExit(tableCollider, ceiling);
            EngineLoop.Run(10);
            Assert.False(constraint.IsActive);
            Assert.True(table.transform.localScale.y > held);
        }

        private class App : EchoApp
        {
        }

        private class Player : IPlayer
        {
            public string Id { get; set; }
            public string Name => Id;
        }

        [Fact]
        public void ProgressTrackingRecordsThePlayTimeOfRecordedPlayers()
        {
            AddTable(0f, 10f, 1f);
            ProgressTracker tracker = _scene.root.AddComponent<ProgressTracker>();
            Set(tracker, "_scenarioPlayer", _scene.player);
            Set(tracker, "_tracking", ProgressTrackingType.PLAY_TIME);
            _scene.Load();
            var recorded = new Player { Id = "p1" };

            tracker.Record(recorded);
            _scene.player.StartScenario();
            tracker.Record(new Player { Id = "late" });
            EngineLoop.Run(260);
            _scene.player.StopScenario();

            Assert.True(tracker.HasReachedMinimumRecordingTime);
            PlayThroughContent content = tracker.GetPlayThroughContent(recorded);
            Assert.Equal("scenario-1", content.scenarioIdentifier);
            Assert.True(double.Parse(content.timings.timePlayed, EchoApp.culture) >= 0);
            Assert.Null(tracker.GetPlayThroughContent(new Player { Id = "late" }).scenarioIdentifier);
        }

        [Fact]
        public void OutputProvidersAndAReloadGoThroughTheStandaloneDataProvider()
        {
            ParameterText sign = _scene.AddInteractable<ParameterText>("Sign", "Text", Fields("Idle", ParameterDataType.STRING), "Idle", "Idle");
            Set(sign, "_textMesh", sign.gameObject.AddComponent<TextMeshProUGUI>());
            var providers = new GameObject("Providers") { tag = "Provider" };
            providers.transform.SetParent(_scene.root.transform);
            StandaloneScenarioDataProvider data = providers.AddComponent<StandaloneScenarioDataProvider>();
            ScenarioReloadProvider reload = providers.AddComponent<ScenarioReloadProvider>();
            var display = new GameObject("Display");
            display.transform.SetParent(_scene.root.transform);
            TMP_Text text = display.AddComponent<TextMeshProUGUI>();
            TextMeshOutputProvider output = display.AddComponent<TextMeshOutputProvider>();
            Set(output, "_parameter", sign);
            Set(output, "_textMesh", text);
            _scene.Load();
            data.Initialize(_scene.player);
            _scene.player.StartScenario();
            Assert.Equal("Idle", text.text);

            _scene.player.RequestScenarioChanges(ChangeInfo.FromJToken(new JObject
            {
                ["scenarioInstanceIndex"] = 0, ["ownerActorNumber"] = 2, ["interactableIdentifier"] = ScenarioScene.IdOf(sign), ["parameterTitle"] = "Text",
                ["fieldName"] = "currentValue", ["changeType"] = (int)ChangeType.USER_VALUE, ["value"] = "Busy"
            }));
            Assert.Equal("Busy", text.text);
            Assert.True(data.CompareToScenarioValue(ScenarioScene.IdOf(sign), "Text", ComparisonOperator.EQUALS, new JValue("Busy")));

            ((InputAction)typeof(ScenarioReloadProvider).GetField("_inputAction", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(reload)).Press();
            Assert.Equal(ScenarioState.RELOADED, _scene.player.CurrentState);
            Assert.Equal("Idle", text.text);
        }

        [Fact]
        public void ACollisionSwitchesTheOutputWhileItLasts()
        {
            (ParameterToggleGameObjects lamp, GameObject light) = AddLamp();
            ParameterCollision sensor = _scene.AddInteractable<ParameterCollision>("Sensor", "Collision", Fields("None", ParameterDataType.STRING, true), "None", "None");
            RigidbodyCollisionStateProvider collisions = sensor.gameObject.AddComponent<RigidbodyCollisionStateProvider>();
            Collider sensorCollider = sensor.gameObject.AddComponent<SphereCollider>();
            Set(sensor, "_stateProviders", new CollisionStateProvider[] { collisions });
            Collider hand = new GameObject("Hand").AddComponent<SphereCollider>();
            _scene.AddRelation(new JArray(ScenarioScene.Condition(sensor, "equals", "Colliding")), ScenarioScene.Action(lamp, true));
            _scene.Load();
            _ = _scene.player.StartScenarioAsync();
            Assert.True(EngineLoop.RunUntil(() => _scene.player.CurrentState == ScenarioState.STARTED, 10));

            Physics.ReportContactEnter(sensorCollider, hand);
            EngineLoop.Run(2);
            Assert.True(light.activeSelf);

            Physics.ReportContactExit(sensorCollider, hand);
            EngineLoop.Run(2);
            Assert.Equal("None", sensor.Instance.currentValue);
            Assert.False(light.activeSelf);
        }

        [Fact]
        public void AUIButtonPressReachesTheOutputThroughItsRelation()
        {
            (Button button, GameObject light) = AddButtonThatSwitchesOnALight();
            _scene.Load();
            _scene.player.StartScenario();
            EngineLoop.Step();

            Assert.Equal(ScenarioState.STARTED, _scene.player.CurrentState);
            Assert.False(light.activeSelf);

            button.onClick.Invoke();
            EngineLoop.Run(2);

            Assert.True(light.activeSelf);
        }
    }
}
