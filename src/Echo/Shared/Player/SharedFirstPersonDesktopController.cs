/*
 * First-person desktop player controller that hands movement and look to a PlayerInputDriver built
 * from a DesktopPlayerControls scheme and a PlayerInputControlOptions set. Start records the spawn
 * pose, subscribes to the interaction driver, applies the serialized options, picks the first
 * scheme at or below the serialized one whose devices are present, builds the driver and locks the
 * cursor. Every scheme change destroys the old driver and creates a new one with the current
 * runtime options. While the interaction driver reports an interaction, per-frame movement and
 * cursor handling pause, and the crosshair is hidden during selection.
 */
using Echo.Scenario;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Serialization;

namespace Echo.Shared.Player
{
    public class SharedFirstPersonDesktopController : SharedPlayerController, IDesktopPlayerController, IPlayerController
    {
        [Header("References")]
        [SerializeField]
        private Camera _camera;

        [SerializeField]
        private DesktopPlayerInteractionDriver _interactionDriver;

        [SerializeField]
        private RectTransform _interactionCrosshair;

        [Header("Control Options")]
        [SerializeField]
        private DesktopPlayerControls _controls;

        [SerializeField]
        private PlayerInputControlOptions _options;

        private PlayerInputDriver _inputDriver;

        /// <summary>
        /// Options currently in force; each newly created driver receives them, so they must be set
        /// before the first SetRuntimeControls.
        /// </summary>
        private PlayerInputControlOptions _runtimeControlOptions;

        /// <summary>
        /// Serialized scheme stepped down until its devices are present; computed once in Start.
        /// </summary>
        private DesktopPlayerControls _defaultControls;
        
        private DesktopPlayerControls _runtimeControls;

        /// <summary>
        /// Pose captured in Start and restored on scenario reset.
        /// </summary>
        private Vector3 _initialPosition;

        private Quaternion _initialRotation;

        /// <summary>
        /// Holding Ctrl frees the cursor and releasing it locks the cursor again; see
        /// UpdateMouseCursorState.
        /// </summary>
        public static ButtonControl CursorControl => Keyboard.current.ctrlKey;

        public DesktopPlayerControls Controls => _runtimeControls;

        public Camera PlayerCamera => _camera;

        private void Start()
        {
            _initialPosition = transform.position;
            _initialRotation = transform.rotation;

            _interactionDriver.StartedSelecting += OnStartedSelecting;
            _interactionDriver.StoppedSelecting += OnStoppedSelecting;
            _interactionDriver.StoppedInteracting += OnStoppedInteracting;
            
            // Options come first because PlayerInputDriver.Create reads _runtimeControlOptions.
            SetRuntimeOptions(_options);
            DetermineDefaultControls();
            SetRuntimeControls(_defaultControls);
            
            CursorUtility.LockCursor();
        }

        private void OnValidate()
        {
            // Rebuilds the driver when _controls is edited in the inspector during play; didStart
            // stops this from running before Start has built the first driver.
            if (Application.isPlaying && didStart && _runtimeControls != _controls)
            {
                SetRuntimeControls(_controls);
            }
        }

        private void Update()
        {
            // An interaction takes over input, so movement and cursor handling wait until it ends.
            if (_interactionDriver.Interacting)
            {
                return;
            }
            
            UpdateMouseCursorState();
            _inputDriver.OnUpdate(transform);
        }
        
        private void LateUpdate()
        {
            if (_interactionDriver.Interacting)
            {
                return;
            }
            
            _inputDriver.OnLateUpdate(transform);
        }

        private void UpdateMouseCursorState()
        {
            if (CursorControl.wasPressedThisFrame)
            {
                CursorUtility.UnlockCursor();
            }
            else if (CursorControl.wasReleasedThisFrame)
            {
                CursorUtility.LockCursor();
                // On re-lock the crosshair goes back to the screen centre, e.g. (960, 540) on a
                // 1920x1080 screen.
                _interactionCrosshair.anchoredPosition = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            }
            
            // While the cursor is free, the crosshair follows the mouse every frame.
            if (Cursor.lockState != CursorLockMode.Locked)
            {
                _interactionCrosshair.anchoredPosition = Mouse.current!.position.ReadValue();
            }
        }

        public void OverrideDesktopControls(DesktopPlayerControls controls)
        {
            // Choosing the current scheme again keeps the existing driver instead of rebuilding
            // it.
            if (controls == _runtimeControls)
            {
                return;
            }
            
            // Missing devices only produce a warning; the scheme is applied anyway.
            if (!PlayerInputDriver.HasRequiredDevices(controls))
            {
                Debug.LogWarning($"Controls {controls} does not have required devices. " +
                                 $"This might cause problems.");
            }
            
            SetRuntimeControls(controls);
        }
        
        private void OnStartedSelecting()
        {
            _interactionCrosshair.gameObject.SetActive(false);
            // Recentred while hidden so that it reappears in the middle.
            _interactionCrosshair.anchoredPosition = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
        }
 
        private void OnStoppedSelecting()
        {
            // If selection ended because an interaction began, the crosshair stays hidden until
            // OnStoppedInteracting.
            if (_interactionDriver.Interacting)
            {
                return;
            }
            
            _interactionCrosshair.gameObject.SetActive(true);
        }

        private void OnStoppedInteracting()
        {
            _interactionCrosshair.gameObject.SetActive(true);
        }

        protected override void OnScenarioReset(IScenarioDataProvider dataProvider)
        {
            base.OnScenarioReset(dataProvider);
            
            // Puts the driver back at the Start pose, then clears its state.
            _inputDriver.SetPositionAndRotation(_initialPosition, _initialRotation);
            _inputDriver.Reset();
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            _inputDriver.SetPositionAndRotation(position, rotation);
        }

        public void ResetFromScenarioReload()
        {
            _inputDriver.Reset();
        }

        public void EnableCollision(bool value)
        {
            // GetComponentsInChildren without includeInactive only reaches colliders on active
            // objects, so colliders under inactive children keep their state.
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                c.enabled = value;
            }
        }
        
        private void SetRuntimeControls(DesktopPlayerControls controls)
        {
            _runtimeControls = controls;

            // The old driver is torn down before its replacement is created; the new one then gets
            // OnAwake and OnEnable in that order.
            if (_inputDriver != null)
            {
                _inputDriver.OnDestroy();
            }
            
            _inputDriver = PlayerInputDriver.Create(controls, _runtimeControlOptions);
            _inputDriver.OnAwake(transform, _camera);
            _inputDriver.OnEnable();
        }

        public void ResetDesktopControls()
        {
            // Returns to the serialized scheme, not to the device-checked default picked in Start.
            if (_runtimeControls == _controls)
            {
                return;
            }

            SetRuntimeControls(_controls);
        }
        
        /// <summary>
        /// Determines the default controls based on the required input devices.
        /// </summary>
        private void DetermineDefaultControls()
        {
            _defaultControls = _controls;
            
            // Relies on the enum's integer order, stepping down one value at a time until
            // HasRequiredDevices accepts it, e.g. from 3 it tries 2 and then 1.
            while (!PlayerInputDriver.HasRequiredDevices(_defaultControls))
            {
                _defaultControls = (DesktopPlayerControls)((int)_defaultControls - 1);
            }
        }
        
        /// <summary>
        /// Empty, so menu action overrides and resets have no effect on this controller.
        /// </summary>
        public void OverrideMenuAction(InputAction action)
        {
        }
        
        private void SetRuntimeOptions(PlayerInputControlOptions options)
        {
            _runtimeControlOptions = options;
            // Interaction is switched on or off together with the options.
            _interactionDriver.Enable(options.enableInteraction);
        }
        
        public void OverrideInputControlOptions(PlayerInputControlOptions options)
        {
            SetRuntimeOptions(options);
            // The current driver is updated too, since _runtimeControlOptions only reaches drivers
            // created later.
            _inputDriver.OverrideInputControlOptions(options);
        }

        /// <summary>
        /// Empty, like OverrideMenuAction.
        /// </summary>
        public void ResetMenuAction()
        {
        }
        
        public void ResetInputControlOptions()
        {
            OverrideInputControlOptions(_options);
        }
    }
}
