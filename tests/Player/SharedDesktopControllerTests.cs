using Echo.Scenario;
using Echo.Shared.Player;
using Echo.Tests.Scenario;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static Echo.Tests.Scenario.ScenarioScene;

namespace Echo.Tests.Player
{
    public class SharedDesktopControllerTests : EngineTestBase
    {
        private readonly GameObject _player;
        private readonly SharedFirstPersonDesktopController _controller;
        private readonly PlayerInputControlOptions _options = new PlayerInputControlOptions { enableInteraction = true };

        public SharedDesktopControllerTests()
        {
            _player = new GameObject("Player") { tag = "Player" };
            _player.SetActive(false);
            _player.AddComponent<CharacterController>();
            Camera camera = new GameObject("Camera").AddComponent<Camera>();
            camera.transform.SetParent(_player.transform);
            var driver = _player.AddComponent<DesktopPlayerInteractionDriver>();
            Set(driver, "_camera", camera);
            Set(driver, "_cursorPrefab", new GameObject("CursorPrefab"));
            _controller = _player.AddComponent<SharedFirstPersonDesktopController>();
            Set(_controller, "_camera", camera);
            Set(_controller, "_interactionDriver", driver);
            Set(_controller, "_interactionCrosshair", new GameObject("Crosshair").AddComponent<RectTransform>());
            Set(_controller, "_controls", DesktopPlayerControls.KEYBOARD_AND_MOUSE);
            Set(_controller, "_options", _options);
        }

        private ScenarioScene LoadScenario()
        {
            var scene = new ScenarioScene();
            StandaloneScenarioDataProvider data = new GameObject("Providers") { tag = "Provider" }.AddComponent<StandaloneScenarioDataProvider>();
            data.transform.SetParent(scene.root.transform);
            scene.Load();
            data.Initialize(scene.player);
            scene.player.StartScenario();
            return scene;
        }

        [Fact]
        public void DesktopPlayerWalksAndIsPutBackWhenTheScenarioReloads()
        {
            _player.SetActive(true);
            EngineLoop.Step();
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.Equal(DesktopPlayerControls.KEYBOARD_AND_MOUSE, _controller.Controls);
            ScenarioScene scene = LoadScenario();

            _options.moveAction.action.Press(new Vector2(0f, 1f));
            EngineLoop.Run(10);
            _options.moveAction.action.Release();
            Assert.True(_player.transform.position.z > 0.2f);

            scene.player.ReloadScenario(ScenarioReloadType.RESTART);
            Assert.Equal(Vector3.zero, _player.transform.position);
        }

        [Fact]
        public void ScenarioOverridesHoldUntilTheirSceneGoes()
        {
            _player.SetActive(true);
            EngineLoop.Step();
            var overrides = new GameObject("Overrides");
            overrides.SetActive(false);
            Set(overrides.AddComponent<DesktopPlayerControlsOverride>(), "_controls", DesktopPlayerControls.KEYBOARD);
            var fastOptions = new PlayerInputControlOptions
            {
                enableInteraction = true, movementSpeed = 10f, moveAction = new InputActionProperty(_options.moveAction.action)
            };
            Set(overrides.AddComponent<PlayerInputControlOptionsOverride>(), "_options", fastOptions);
            var guideOnly = new GameObject("GuideOnly");
            guideOnly.transform.SetParent(overrides.transform);
            Set(guideOnly.AddComponent<EnableForPlayers>(), "_playerNumbers", new[] { 2 });
            var uiActions = ScriptableObject.CreateInstance<InputActionAsset>();
            Set(overrides.AddComponent<InputActionsAssetOverride>(), "_actionsAsset", uiActions);
            var uiInput = new GameObject("EventSystem");
            uiInput.AddComponent<UnityEngine.EventSystems.EventSystem>();
            var module = uiInput.AddComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>();
            overrides.SetActive(true);
            LoadScenario();

            Assert.Equal(DesktopPlayerControls.KEYBOARD, _controller.Controls);
            Assert.False(guideOnly.activeSelf);
            _options.moveAction.action.Press(new Vector2(0f, 1f));
            EngineLoop.Step();
            Assert.Equal(10f * Time.deltaTime, _player.transform.position.z, 3);
            Assert.Same(uiActions, module.actionsAsset);

            Object.DestroyImmediate(overrides);
            Assert.Equal(DesktopPlayerControls.KEYBOARD_AND_MOUSE, _controller.Controls);
        }

        [Fact]
        public void DefaultControlsFallBackToTheDevicesThereAre()
        {
            InputSystem.RemoveDevice(Mouse.current);
            _player.SetActive(true);
            EngineLoop.Step();

            Assert.Equal(DesktopPlayerControls.KEYBOARD, _controller.Controls);

            _controller.OverrideDesktopControls(DesktopPlayerControls.MOUSE);
            Assert.Equal(DesktopPlayerControls.MOUSE, _controller.Controls);
        }
    }
}
