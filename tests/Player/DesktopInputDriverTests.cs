using Echo.Shared.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Echo.Tests.Player
{
    public class DesktopInputDriverTests : EngineTestBase
    {
        private readonly GameObject _player;
        private readonly Camera _camera;
        private readonly PlayerInputControlOptions _options = new PlayerInputControlOptions();

        public DesktopInputDriverTests()
        {
            _player = new GameObject("Player");
            _player.AddComponent<CharacterController>();
            _camera = new GameObject("Camera").AddComponent<Camera>();
            _camera.transform.SetParent(_player.transform);
        }

        private PlayerInputDriver Create(DesktopPlayerControls controls)
        {
            PlayerInputDriver driver = PlayerInputDriver.Create(controls, _options);
            driver.OnAwake(_player.transform, _camera);
            driver.OnEnable();
            return driver;
        }

        [Fact]
        public void KeyboardAndMouseDriverWalksWhereThePlayerLooks()
        {
            PlayerInputDriver driver = Create(DesktopPlayerControls.KEYBOARD_AND_MOUSE);

            _options.moveAction.action.Press(new Vector2(0f, 1f));
            _options.lookAction.action.Press(new Vector2(90f, 100f));
            driver.OnUpdate(_player.transform);
            _options.lookAction.action.Release();
            driver.OnUpdate(_player.transform);

            float step = 1.5f * Time.deltaTime;
            Assert.Equal(step, _player.transform.position.x, 3);
            Assert.Equal(step, _player.transform.position.z, 3);
            Assert.Equal(90f, _player.transform.eulerAngles.y, 1);
            Assert.Equal(-60f, Mathf.DeltaAngle(0f, _camera.transform.localEulerAngles.x), 1);
        }

        [Fact]
        public void CameraDriversKeepTheirLimits()
        {
            PlayerInputDriver drag = Create(DesktopPlayerControls.MOUSE_CAMERA_DRAG);
            Mouse.current.leftButton.SetPressed(true);
            for (int i = 0; i < 5; i++)
            {
                Mouse.current.delta.SetValue(new Vector2(100f, -100f));
                drag.OnUpdate(_player.transform);
            }

            Assert.False(Cursor.visible);
            Assert.Equal(45f, _camera.transform.localEulerAngles.x, 1);
            Assert.Equal(90f, _camera.transform.localEulerAngles.y, 1);

            _camera.fieldOfView = 60f;
            PlayerInputDriver zoom = Create(DesktopPlayerControls.KEYBOARD_CAMERA_ZOOM);
            _options.moveAction.action.Press(new Vector2(-100f, 0f));
            zoom.OnUpdate(_player.transform);
            Assert.Equal(70f, _camera.fieldOfView);

            zoom.Reset();
            Assert.Equal(60f, _camera.fieldOfView);
        }

        [Fact]
        public void EachControlsModeHasItsDriverAndDevices()
        {
            Assert.IsType<PlayerKeyboardDriver>(PlayerInputDriver.Create(DesktopPlayerControls.KEYBOARD, _options));
            Assert.IsType<PlayerMouseDriver>(PlayerInputDriver.Create(DesktopPlayerControls.MOUSE, _options));
            Assert.IsType<PlayerMouseCameraDragDriver>(PlayerInputDriver.Create(DesktopPlayerControls.MOUSE_CAMERA_DRAG, _options));

            InputSystem.RemoveDevice(Mouse.current);
            Assert.False(PlayerInputDriver.HasRequiredDevices(DesktopPlayerControls.KEYBOARD_AND_MOUSE));
            Assert.False(PlayerInputDriver.HasRequiredDevices(DesktopPlayerControls.MOUSE));
            Assert.True(PlayerInputDriver.HasRequiredDevices(DesktopPlayerControls.KEYBOARD));

            PlayerInputDriver frozen = Create(DesktopPlayerControls.NONE);
            var controller = _player.GetComponent<CharacterController>();
            Assert.False(controller.enabled);
            frozen.SetPositionAndRotation(new Vector3(1f, 2f, 3f), Quaternion.identity);
            Assert.Equal(new Vector3(1f, 2f, 3f), _player.transform.position);
            frozen.OnDestroy();
            Assert.True(controller.enabled);
        }
    }
}
