/*
 * Picks which sibling joystick button receives a physical press, hold or release by shifting this
 * button's slot in _others according to scanner state and camera position. The shift combines the
 * 4DCT and ceiling-travel toggles, the rotation parameters at or beyond ±45 when neither sky
 * scanner nor biplane mode is active, and the walk node the player last started moving to.
 * RotateIndex then wraps the result into the array. Awake wires the walk-node events and
 * OnReInitialize resets the camera to left.
 */
using Echo.Scenario;
using Echo.Scenario.InputProviders;
using System;
using System.Linq;
using UnityEngine;

namespace Echo.Shared.ThirdParty.Canon
{
    public class HyperHandleJoystickButton : DeviceButtonInputProvider
    {
        [Header("Other Buttons")]
        [SerializeField] private HyperHandleJoystickButton[] _others;

        [Header("Scanner Rotation")]
        [SerializeField] private ParameterRotateTransform[] _parameters;

        [Header("4DCT")]
        [SerializeField] private ParameterToggleGameObjects _4dctActivity;

        [Header("Sky Scanners")]
        [SerializeField] private ParameterToggleGameObjects _skyPlusActivity;
        [SerializeField] private ParameterToggleGameObjects _skyActivity;
        /// <summary>
        /// Gates the other toggles: 4DCT shifts the slot only while this is off, and the sky and
        /// biplane toggles count only while it is on.
        /// </summary>
        [SerializeField] private ParameterDeviceToggleButton _ceilingTravel;

        [Header("Biplane")]
        [SerializeField] private ParameterToggleGameObjects _biplaneActivity;

        [Header("Camera Position")]
        [SerializeField] private ScenarioWalkNode _cameraLeft, _cameraRear, _cameraTop, _cameraRight;

        private string _currentCameraPosition = CAMERA_LEFT;
        private const string CAMERA_LEFT = "CameraLeft", CAMERA_REAR = "CameraRear", CAMERA_TOP = "CameraTop", CAMERA_RIGHT = "CameraRight";

        /// <summary>
        /// Each handler records its node's constant as soon as the player starts moving to that
        /// node.
        /// </summary>
        private void Awake()
        {
            _cameraLeft.PlayerStartedMove += () => { SetCurrentCameraPosition(CAMERA_LEFT); };
            _cameraRear.PlayerStartedMove += () => { SetCurrentCameraPosition(CAMERA_REAR); };
            _cameraTop.PlayerStartedMove += () => { SetCurrentCameraPosition(CAMERA_TOP); };
            _cameraRight.PlayerStartedMove += () => { SetCurrentCameraPosition(CAMERA_RIGHT); };
        }

        public override void OnReInitialize()
        {
            base.OnReInitialize();

            _currentCameraPosition = CAMERA_LEFT;
        }

        #region Listen for Physical Input

        /// <summary>
        /// The chosen button may be another instance, so the event is raised there, tagged as
        /// physical input.
        /// </summary>
        protected override void OnButtonPressed(UnityEngine.InputSystem.InputAction.CallbackContext context) => GetButtonToInvoke().InvokePressEvent(ParameterInputSource.PHYSICAL);
        protected override void OnButtonHeld(UnityEngine.InputSystem.InputAction.CallbackContext context) => GetButtonToInvoke().InvokeHeldEvent(ParameterInputSource.PHYSICAL);
        protected override void OnButtonReleased(UnityEngine.InputSystem.InputAction.CallbackContext context) => GetButtonToInvoke().InvokeReleaseEvent(ParameterInputSource.PHYSICAL);

        #endregion

        private void SetCurrentCameraPosition(string nameOfPosition)
        {
            _currentCameraPosition = nameOfPosition;
        }
        private HyperHandleJoystickButton GetButtonToInvoke()
        {
            // Unlike the FPD button, there is no early return, so every joystick input goes
            // through _others even with all toggles off.
            int index = Array.FindIndex(_others, button => ReferenceEquals(button._inputAction, _inputAction));

            bool isCeilingTravelSelected = _ceilingTravel.Instance.currentValue;

            if (_4dctActivity.Instance.currentValue && isCeilingTravelSelected == false)
                index -= 1;

            bool isBiplaneEnabled = _biplaneActivity.Instance.currentValue && isCeilingTravelSelected;

            bool isSkyScannersEnabled = (_skyPlusActivity.Instance.currentValue || _skyActivity.Instance.currentValue) &&
                                        isCeilingTravelSelected;

            // This is an else-if, so when one parameter is at 45 or more and another at -45 or
            // less, only the -1 shift applies.
            if (_parameters.Any(parameter => parameter.Instance.currentValue >= 45f) && !isSkyScannersEnabled && !isBiplaneEnabled)
                index += -1;
            else if (_parameters.Any(parameter => parameter.Instance.currentValue <= -45f) && !isSkyScannersEnabled && !isBiplaneEnabled)
                index += 1;

            // Left adds nothing. For example, with Length 4, slot 0, 4DCT on, ceiling off, a
            // parameter at 50 and camera right, the shifts give 0 - 1 - 1 + 2 = 0.
            switch (_currentCameraPosition)
            {
                case CAMERA_REAR:
                case CAMERA_TOP:
                    index += -1;
                    break;

                case CAMERA_RIGHT:
                    index += 2;
                    break;
            }

            // The combined shift ranges from -3 (4DCT, rotation and rear) to +3 (rotation at -45
            // and right). With a single wrap, the result stays in range as long as _others has at
            // least three entries.
            index = RotateIndex(index);
            return _others[index];
        }
        /// <summary>
        /// Index is rotate around the others button array.
        /// </summary>
        private int RotateIndex(int index)
        {
            // Wraps by one length only: with Length 4, -3 gives 1 and 6 gives 2.
            if (index < 0)
                return _others.Length + index;

            if (index >= _others.Length)
                return index - _others.Length;

            return index;
        }
    }
}
