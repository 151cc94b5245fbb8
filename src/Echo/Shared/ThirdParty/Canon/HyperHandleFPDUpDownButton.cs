/*
 * Redirects the physical press, hold and release of a device button to a sibling button while
 * ceiling travel is on. Awake subscribes to four walk nodes so the node the player last started
 * moving to is remembered. GetButtonToInvoke uses the ceiling-travel toggle, this button's slot in
 * _others and that camera position to choose whose events fire. OnReInitialize resets the camera
 * to the left node.
 */
using Echo.Scenario;
using Echo.Scenario.InputProviders;
using System;
using UnityEngine;

namespace Echo.Shared.ThirdParty.Canon
{
    public class HyperHandleFPDUpDownButton : DeviceButtonInputProvider
    {
        /// <summary>
        /// Siblings matched by input action. The array order defines what a shift of one slot
        /// means, and if no entry shares this button's action, FindIndex yields -1, which wraps to
        /// the last entry.
        /// </summary>
        [Header("Other Buttons")]
        [SerializeField] private HyperHandleFPDUpDownButton[] _others;

        [Header("Ceiling Travel")]
        [SerializeField] private ParameterDeviceToggleButton _ceilingTravel;

        [Header("Camera Position")]
        [SerializeField] private ScenarioWalkNode _cameraLeft, _cameraRear, _cameraTop, _cameraRight;

        /// <summary>
        /// Holds one of the four constants below; it starts at left before any walk node fires.
        /// </summary>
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
        /// The chosen button may be another instance, so the press, hold or release is raised on
        /// it, tagged as physical input.
        /// </summary>
        protected override void OnButtonPressed(UnityEngine.InputSystem.InputAction.CallbackContext context) => GetButtonToInvoke().InvokePressEvent(ParameterInputSource.PHYSICAL);
        protected override void OnButtonHeld(UnityEngine.InputSystem.InputAction.CallbackContext context) => GetButtonToInvoke().InvokeHeldEvent(ParameterInputSource.PHYSICAL);
        protected override void OnButtonReleased(UnityEngine.InputSystem.InputAction.CallbackContext context) => GetButtonToInvoke().InvokeReleaseEvent(ParameterInputSource.PHYSICAL);

        #endregion

        private void SetCurrentCameraPosition(string nameOfPosition)
        {
            _currentCameraPosition = nameOfPosition;
        }
        private HyperHandleFPDUpDownButton GetButtonToInvoke()
        {
            bool isCeilingTravelSelected = _ceilingTravel.Instance.currentValue;

            // With ceiling travel off, every physical input stays on this button and the camera
            // position is ignored.
            if (isCeilingTravelSelected == false)
                return this;

            int index = Array.FindIndex(_others, button => ReferenceEquals(button._inputAction, _inputAction));

            // Only the right camera shifts the target; left, rear and top keep the matched slot.
            // For example, Length 3 and slot 2 with camera right gives 3, which wraps to 0.
            if (_currentCameraPosition == CAMERA_RIGHT)
                index += 1;

            index = RotateIndex(index);
            return _others[index];
        }
        /// <summary>
        /// Index is rotate around the others button array.
        /// </summary>
        private int RotateIndex(int index)
        {
            // Corrects by one array length only, so inputs from -Length to 2*Length-1 land in
            // range. For example, with Length 3: -1 gives 2, 4 gives 1, and 0 to 2 pass through.
            if (index < 0)
                return _others.Length + index;

            if (index >= _others.Length)
                return index - _others.Length;

            return index;
        }
    }
}
