/*
 * Drives the local desktop player. A PlayerInputDriver, rebuilt whenever the control scheme
 * changes, moves this transform in Update and LateUpdate unless CantUpdateDriver blocks it, while
 * the Ctrl key and a configurable menu action lock and unlock the cursor within limits set by the
 * current explore state and session type. Photon events, multiplayer room callbacks and explore
 * state changes feed the same handlers to join or leave a session, pick controls, set the camera
 * field of view and capture the locally owned network proxy. In team sessions that proxy is eased
 * toward this transform and camera every LateUpdate. Start must run before the driver-dependent
 * public methods, because the driver only exists once SetRuntimeControls has created it.
 */
using Echo.Networking;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Echo.Shared.Player
{
    public class DesktopPlayerController : MonoBehaviour, IDesktopPlayerController
    {
        public static ButtonControl CursorControl => Keyboard.current.ctrlKey;

        /// <summary>
        /// Mouse-only schemes never lock the cursor here, so the Ctrl unlock handling and the
        /// unlocked-cursor block on driver updates do not apply to them.
        /// </summary>
        private bool IsUsingMouseOnlyControls =>
            _runtimeControls == DesktopPlayerControls.MOUSE_CAMERA_DRAG ||
            _runtimeControls == DesktopPlayerControls.MOUSE ||
            _runtimeControls == DesktopPlayerControls.NONE;

        private bool CantUpdateDriver
        {
            get
            {
                // Each check below blocks driver Update and LateUpdate on its own; the first one
                // that is true wins.
                if (_menuPopup.IsOpened)
                {
                    return true;
                }
                if (_runtimeControlOptions.enableInteraction && _interactionDriver.Interacting)
                {
                    return true;
                }
                if (
                    EchoExplore.CurrentState is ExploreState.LOADING_SCENARIO
                    or ExploreState.NONE
                    or ExploreState.LOADING_LOBBY
                    or ExploreState.UNLOADED_LOBBY
                )
                {
                    return true;
                }
                // Team play needs the proxy captured from the instantiation event, and
                // SynchronizeProxy relies on this check to never see a null proxy.
                if (EchoExplore.SessionType != ExploreSessionType.INDIVIDUAL && _proxy == null)
                {
                    return true;
                }
                if (EchoExplore.SessionType == ExploreSessionType.INDIVIDUAL)
                {
                    // Relies on ExploreState values being ordered, so only states from
                    // LOADED_SCENARIO up to but not including PAUSED_SCENARIO count as active
                    // play.
                    if (EchoExplore.CurrentState < ExploreState.LOADED_SCENARIO ||
                        EchoExplore.CurrentState >= ExploreState.PAUSED_SCENARIO)
                    {
                        return true;
                    }
                }
                if (_conversationBehaviour.IsInputtingText)
                {
                    return true;
                }
                // Don't update the desktop player's controls if a mouse control option is active and the cursor is unlocked
                if (!IsUsingMouseOnlyControls && _cursorUnlocked)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Decides whether the cursor may be locked. Session types not listed in the switch fall
        /// through and allow locking.
        /// </summary>
        private bool CantLockCursor
        {
            get
            {
                if (_menuPopup.IsOpened)
                {
                    return true;
                }
                if (EchoExplore.multiplayer.IsLeavingGuide)
                {
                    return true;
                }
                ExploreState state = EchoExplore.CurrentState;
                switch (EchoExplore.SessionType)
                {
                    case ExploreSessionType.NONE:
                        return true;
                    case ExploreSessionType.INDIVIDUAL:
                        if (
                            state < ExploreState.LOADED_SCENARIO ||
                            state >= ExploreState.PAUSED_SCENARIO
                        )
                        {
                            return true;
                        }
                        break;
                    // Team sessions may already lock the cursor in the lobby, from
                    // LOBBY_INITIALIZED onward, not only once the scenario has loaded.
                    case ExploreSessionType.TEAM:
                        if (
                            state < ExploreState.LOBBY_INITIALIZED ||
                            state >= ExploreState.PAUSED_SCENARIO
                        )
                        {
                            return true;
                        }
                        break;
                }
                return false;
            }
        }

        /// <summary>
        /// Same gates as CantLockCursor but with no upper state bound, so the cursor can still be
        /// freed once the scenario is paused or later, while it can no longer be locked there.
        /// </summary>
        private bool CantUnlockCursor
        {
            get {
                if (_menuPopup.IsOpened)
                {
                    return true;
                }
                if (EchoExplore.multiplayer.IsLeavingGuide)
                {
                    return true;
                }
                ExploreState state = EchoExplore.CurrentState;
                switch (EchoExplore.SessionType)
                {
                    case ExploreSessionType.NONE:
                        return true;
                    case ExploreSessionType.INDIVIDUAL:
                        if (
                            state < ExploreState.LOADED_SCENARIO
                        )
                        {
                            return true;
                        }
                        break;
                    case ExploreSessionType.TEAM:
                        if (
                            state < ExploreState.LOBBY_INITIALIZED
                        )
                        {
                            return true;
                        }
                        break;
                }
                return false;
            }
        }

        /// <summary>
        /// Team sessions use the networked proxy, which is null until the instantiation event
        /// arrives; every other session type uses the standalone proxy.
        /// </summary>
        public IPlayerProxy Proxy => EchoExplore.SessionType switch
        {
            ExploreSessionType.TEAM => _proxy,
            _ => _standaloneProxy
        };

        public DesktopPlayerControls Controls => _runtimeControls;
        public Camera PlayerCamera => _camera;

        [Header("References")]
        [SerializeField]
        private Camera _camera;
        [SerializeField]
        private ExploreMainMenuPopup _menuPopup;
        [SerializeField]
        private PlayerConversationBehaviour _conversationBehaviour;
        [SerializeField]
        private DesktopPlayerInteractionDriver _interactionDriver;
        [SerializeField]
        private RectTransform _interactionCrosshair;

        [Header("Control Options")]
        [SerializeField]
        private DesktopPlayerControls _controls;
        [SerializeField]
        private PlayerInputControlOptions _options;

        [Header("Standalone")]
        [SerializeField]
        private StandalonePlayerProxy _standaloneProxy;

        private PlayerInputDriver _inputDriver;

        private PlayerProxyBehaviour _proxy;

        private Vector3 _startPosition;
        private Quaternion _startRotation;

        private DesktopPlayerControls _defaultControls;
        private DesktopPlayerControls _runtimeControls;

        private PlayerVisibility _defaultVisibility;
        private PlayerVisibility _runtimeVisibility;

        private InputAction _runtimeMenuAction;

        private PlayerInputControlOptions _runtimeControlOptions;

        private bool _inSession;
        private bool _cursorUnlocked;

        private Collider[] _colliders;

        /// <summary>
        /// Stores the spawn pose that ResetPlayerPosition returns to. Only colliders on active
        /// children at this point are cached for EnableCollision.
        /// </summary>
        private void Awake()
        {
            _startPosition = transform.position;
            _startRotation = transform.rotation;
            _colliders = GetComponentsInChildren<Collider>();
        }

        private void OnEnable()
        {
            // The driver is null on the first enable because Start has not created it yet.
            _inputDriver?.OnEnable();

            // Subscribes the default menu action every time the component is enabled; OnDisable
            // removes the subscription again.
            SetRuntimeMenuAction(_options.menuAction.action);
        }

        private void OnDisable()
        {
            _inputDriver?.OnDisable();

            if (_runtimeMenuAction != null)
            {
                _runtimeMenuAction.performed -= OnMenuActionPerformed;
                _runtimeMenuAction.Disable();
            }
        }

        private void Start()
        {
            // Options must be stored before SetRuntimeControls, because PlayerInputDriver.Create
            // reads _runtimeControlOptions.
            SetRuntimeOptions(_options);

            _menuPopup.Resumed += OnResumedFromMenuPopup;

            _interactionDriver.StartedSelecting += OnStartedSelecting;
            _interactionDriver.StoppedSelecting += OnStoppedSelecting;

            _interactionDriver.StoppedInteracting += OnStoppedInteracting;

            // The default scheme has to be resolved against the connected devices before the first
            // driver is built from it.
            DetermineDefaultControls();
            SetRuntimeControls(_defaultControls);

            EchoExplore.ExploreStateChanged += OnExploreStateChanged;

            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
            EchoExplore.multiplayer.JoinedRoom += OnJoinedSession;
            EchoExplore.multiplayer.LeftRoom += OnLeftSession;
            EchoExplore.multiplayer.GuideLeftRoom += ResetPlayerPosition;
        }

        private void Update()
        {
            // Runs before the driver gate so Ctrl can still lock or unlock the cursor while
            // movement is blocked.
            UpdateMouseCursorState();

            if (CantUpdateDriver)
            {
                return;
            }
            _inputDriver.OnUpdate(transform);
        }

        private void LateUpdate()
        {
            if (CantUpdateDriver)
            {
                return;
            }
            _inputDriver.OnLateUpdate(transform);

            if (EchoExplore.SessionType == ExploreSessionType.TEAM)
            {
                // Team sessions reach this point only with a proxy set, since CantUpdateDriver
                // returns true otherwise.
                SynchronizeProxy();
            }
        }

        private void UpdateMouseCursorState()
        {
            if (IsUsingMouseOnlyControls)
            {
                return;
            }
            // Pressing Ctrl frees the cursor for UI use; releasing it locks the cursor again and
            // recentres the crosshair.
            if (CursorControl.wasPressedThisFrame && !CantUnlockCursor)
            {
                UnlockCursor();
            }
            else if (CursorControl.wasReleasedThisFrame && !CantLockCursor)
            {
                LockCursor();
                ResetCrosshairPosition();
            }

            // While the cursor is visible, the crosshair follows the mouse instead of staying at
            // the screen centre.
            if (Cursor.visible)
            {
                _interactionCrosshair.anchoredPosition = Mouse.current.position.ReadValue();
            }
        }

        public void OverrideDesktopControls(DesktopPlayerControls controls)
        {
            if (controls == _runtimeControls)
            {
                return;
            }

            // An unsupported scheme is only logged as a warning and is applied anyway.
            if (!PlayerInputDriver.HasRequiredDevices(controls))
            {
                Debug.LogWarning(
                    $"Controls {controls} does not have required devices. This might cause problems."
                );
            }
            SetRuntimeControls(controls);
        }

        public void ResetDesktopControls()
        {
            if (_runtimeControls == _defaultControls)
            {
                return;
            }
            SetRuntimeControls(_defaultControls);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            // Goes through the driver rather than the transform, presumably so the driver's own
            // pose state stays in step.
            _inputDriver.SetPositionAndRotation(position, rotation);
        }

        public void ResetFromScenarioReload()
        {
            _inputDriver.Reset();
        }

        public void EnableCollision(bool value)
        {
            // Toggles only the colliders cached in Awake.
            foreach (Collider c in _colliders)
            {
                c.enabled = value;
            }
        }

        /// <summary>
        /// Change the menu action.
        /// </summary>
        /// <param name="action">
        /// The action to change to. Pass null to disable the menu action (useful if the player should
        /// not be able to exit the menu).
        /// </param>
        public void OverrideMenuAction(InputAction action)
        {
            // Passing null unsubscribes and disables the current action, leaving no menu action
            // until one is set again.
            if (action == null)
            {
                if (_runtimeMenuAction != null)
                {
                    _runtimeMenuAction.performed -= OnMenuActionPerformed;
                    _runtimeMenuAction.Disable();
                }
                _runtimeMenuAction = null;
                return;
            }

            SetRuntimeMenuAction(action);
        }

        public void OverrideInputControlOptions(PlayerInputControlOptions options)
        {
            // Stores the options and toggles interaction first, then passes the same options to
            // the driver and swaps to their menu action.
            SetRuntimeOptions(options);

            _inputDriver.OverrideInputControlOptions(options);
            OverrideMenuAction(options.menuAction.action);
        }

        public void ResetMenuAction()
        {
            SetRuntimeMenuAction(_options.menuAction.action);
        }

        public void ResetInputControlOptions()
        {
            // Mirrors OverrideInputControlOptions with the serialized defaults.
            SetRuntimeOptions(_options);

            _inputDriver.OverrideInputControlOptions(_options);
            ResetMenuAction();
        }

        private void OnStartedSelecting()
        {
            _interactionCrosshair.gameObject.SetActive(false);
        }

        private void OnStoppedSelecting()
        {
            // Leaves the crosshair hidden when selection ends because an interaction began.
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

        private void ResetCrosshairPosition()
        {
            // Anchored position is set to half the screen size, for example (960, 540) on a
            // 1920x1080 screen, which places the crosshair at the centre if its anchor is the
            // lower-left corner.
            _interactionCrosshair.anchoredPosition =
                new(Screen.width * 0.5f, Screen.height * 0.5f);
        }

        private void SetRuntimeMenuAction(InputAction action)
        {
            // Removes the old action's handler first so toggles do not fire twice.
            if (_runtimeMenuAction != null)
            {
                _runtimeMenuAction.performed -= OnMenuActionPerformed;
                _runtimeMenuAction.Disable();
            }

            // Closes any open menu before switching actions, and relocks the cursor in session so
            // play does not stay stuck with a free cursor.
            if (_menuPopup.IsOpened)
            {
                _menuPopup.Close();
                if (_inSession)
                {
                    LockCursor();
                }
            }

            _runtimeMenuAction = action;
            // The action must be non-null here; OverrideMenuAction handles null before reaching
            // this method.
            _runtimeMenuAction.Enable();
            _runtimeMenuAction.performed += OnMenuActionPerformed;
        }

        private void OnMenuActionPerformed(InputAction.CallbackContext context)
        {
            // After the menu closes, relocks the cursor through OnResumedFromMenuPopup, but only
            // while in a session.
            void ResetState()
            {
                if (_inSession)
                {
                    OnResumedFromMenuPopup();
                }
            }

            if (_menuPopup.IsOpened)
            {
                _menuPopup.Close();
                ResetState();
                return;
            }

            _menuPopup.Open();
            // The popup's cancel button runs the same reset as closing the menu with the action.
            _menuPopup.onButtonCancel += ResetState;
            if (_inSession)
            {
                UnlockCursor();
            }
        }

        private void OnResumedFromMenuPopup()
        {
            // Relocks only when the current state permits it, so closing the menu while loading
            // leaves the cursor free.
            if (!CantLockCursor)
            {
                LockCursor();
            }
        }

        private void OnEvent(ExitGames.Client.Photon.EventData data)
        {
            // The Photon event code is read as a MultiplayerEvent; codes not handled in the switch
            // are ignored.
            var code = (MultiplayerEvent)data.Code;
            switch (code)
            {
                case MultiplayerEvent.GUIDE_INITIALIZED_SCENARIO_SCENE:
                    SetCameraFovForScenario();
                    break;
                case MultiplayerEvent.STARTED_SCENARIO:
                    OnScenarioStarted();
                    break;
                case MultiplayerEvent.INSTANTIATION:
                    OnMultiplayerInstantiationEvent(data);
                    break;
            }
        }

        private void OnMultiplayerInstantiationEvent(ExitGames.Client.Photon.EventData data)
        {
            // The first int of the event payload is taken as the PhotonView ID of the spawned
            // object.
            PhotonView view = PhotonView.Find(((int[])data.CustomData)[0]);
            if (view == null)
            {
                return;
            }
            if (!view.TryGetComponent(out PlayerProxyBehaviour proxy))
            {
                return;
            }
            // Only the proxy owned by this client is adopted; other players' proxies are skipped.
            if (!proxy.View.IsMine)
            {
                return;
            }
            OnProxyInstantiated(proxy);
        }

        private void OnProxyInstantiated(PlayerProxyBehaviour proxy)
        {
            _proxy = proxy;
            // A screen fade is started once the proxy exists, because the driver can now run in
            // team sessions.
            EchoExplore.screen.Fade.FadeScreen(true);
        }

        private void SynchronizeProxy()
        {
            // With a factor of Time.deltaTime * 10, a 60 fps frame gives about 0.167, so the proxy
            // closes roughly a sixth of the remaining gap each frame and trails the player
            // smoothly.
            _proxy.transform.position =
                Vector3.Lerp(_proxy.transform.position, transform.position, Time.deltaTime * 10f);
            _proxy.transform.rotation =
                Quaternion.Slerp(_proxy.transform.rotation, transform.rotation, Time.deltaTime * 10f);

            // The proxy's head copies the camera's rotation so others see where this player is
            // looking.
            _proxy.Head.transform.rotation =
                Quaternion.Slerp(_proxy.Head.transform.rotation, _camera.transform.rotation, Time.deltaTime * 10f);
        }

        public void ResetPlayerPosition()
        {
            // The pose is restored through the driver and then the driver is reset. This also runs
            // when the guide leaves the room and when the player leaves a session.
            _inputDriver.SetPositionAndRotation(_startPosition, _startRotation);
            _inputDriver.Reset();
        }

        private void OnExploreStateChanged(ExploreState newState)
        {
            // Only individual sessions are driven by state changes; team sessions use the
            // multiplayer room callbacks and Photon events hooked up in Start.
            if (EchoExplore.SessionType != ExploreSessionType.INDIVIDUAL)
            {
                return;
            }
            switch (newState)
            {
                case ExploreState.LOADED_LOBBY:
                    OnLeftSession();
                    break;
                case ExploreState.LOADED_SCENARIO:
                    OnJoinedSession();
                    SetCameraFovForScenario();
                    break;
                case ExploreState.PLAYING_SCENARIO:
                    OnScenarioStarted();
                    break;
            }
        }

        private void OnScenarioStarted()
        {
            // In individual sessions controls are chosen when the scenario starts; team sessions
            // already chose them on join.
            if (EchoExplore.SessionType == ExploreSessionType.INDIVIDUAL)
            {
                SetRuntimeControlsForIndividualSession();
            }

            // The crosshair should be active by default in keyboard and mouse mode.
            if (_runtimeControls == DesktopPlayerControls.KEYBOARD_AND_MOUSE)
            {
                _interactionCrosshair.gameObject.SetActive(true);
            }
            ResetCrosshairPosition();
        }

        private void OnJoinedSession()
        {
            _inSession = true;

            // Team sessions pick controls and lock the cursor on join; individual sessions wait
            // for the scenario to start.
            if (EchoExplore.SessionType == ExploreSessionType.TEAM)
            {
                SetRuntimeControlsForTeamSession();

                LockCursor();
            }
        }

        private void OnLeftSession()
        {
            // Clearing this flag stops menu toggles from locking or unlocking the cursor outside a
            // session.
            _inSession = false;

            _interactionCrosshair.gameObject.SetActive(false);

            UnlockCursor();

            ResetPlayerPosition();
        }

        private void SetRuntimeControlsForIndividualSession()
        {
            Scenario.ScenarioData scenario = EchoExplore.scenario.SelectedScenario;

            Scenario.ModelData model = EchoExplore.models.GetLoadedModelByIdentifier(
                scenario.modelIdentifier
            );

            // Conversational scenarios and 2D models get NONE; everything else uses the configured
            // _controls directly, without the device fallback applied in DetermineDefaultControls.
            DesktopPlayerControls controls = scenario.IsConversational() || model.Is2D()
                ? DesktopPlayerControls.NONE : _controls;

            SetRuntimeControls(controls);
        }

        private void SetRuntimeControlsForTeamSession()
        {
            ScenarioLoadInfo info = EchoExplore.multiplayer.SharedScenarioLoadInfo;

            Scenario.ModelData model = info.model;

            // Same rule as in individual sessions, read from the shared load info that every team
            // member sees.
            DesktopPlayerControls controls = info.IsConversational() || model.Is2D()
                ? DesktopPlayerControls.NONE : _controls;

            SetRuntimeControls(controls);
        }

        private void SetRuntimeControls(DesktopPlayerControls controls)
        {
            // An unchanged scheme keeps the existing driver and its state.
            if (controls == _runtimeControls)
            {
                return;
            }

            _runtimeControls = controls;

            // The previous driver is destroyed before the new one is built from the current
            // runtime options, then initialised with this transform and camera and enabled.
            _inputDriver?.OnDestroy();
            _inputDriver = PlayerInputDriver.Create(controls, _runtimeControlOptions);

            _inputDriver.OnAwake(transform, _camera);
            _inputDriver.OnEnable();
        }

        private void SetRuntimeOptions(PlayerInputControlOptions options)
        {
            _runtimeControlOptions = options;
            // The interaction driver is switched on or off together with the options.
            _interactionDriver.Enable(options.enableInteraction);
        }

        private void DetermineDefaultControls()
        {
            // Starts from the configured scheme and steps down one enum value at a time until
            // PlayerInputDriver reports that the required devices are present.
            _defaultControls = _controls;
            while (!PlayerInputDriver.HasRequiredDevices(_defaultControls))
            {
                _defaultControls--;
            }
        }

        /// <summary>
        /// Lock the cursor to the center of the screen and hide it from view.
        /// </summary>
        public void LockCursor()
        {
            // Mouse-only schemes keep the cursor free, so locking is skipped and _cursorUnlocked
            // is left as it is.
            if (IsUsingMouseOnlyControls)
            {
                return;
            }
            Debug.Log($"[{nameof(DesktopPlayerController)}] Locking cursor.");
            CursorUtility.LockCursor();
            _cursorUnlocked = false;
        }

        /// <summary>
        /// Unlock the cursor so that the mouse can interact with UI.
        /// </summary>
        private void UnlockCursor()
        {
            Debug.Log($"[{nameof(DesktopPlayerController)}] Unlocking cursor.");
            /*
             * Workaround to Windows builds not restoring the cursor position when
             * unlocking the cursor in first person view.
             * https://discussions.unity.com/t/unity-prevent-mouse-position-reset-on-unlock/935107
             */
            CursorUtility.UnlockCursor();
            // CantUpdateDriver reads this flag to pause keyboard-based movement while the cursor
            // is free.
            _cursorUnlocked = true;
        }

        private void SetCameraFovForScenario()
        {
            // Sessions of type NONE keep the non-conversational value.
            bool isLinear = false;
            switch (EchoExplore.SessionType)
            {
                case ExploreSessionType.INDIVIDUAL:
                    isLinear = EchoExplore.scenario.SelectedScenario.IsConversational();
                    break;
                case ExploreSessionType.TEAM:
                    isLinear = EchoExplore.multiplayer.SharedScenarioLoadInfo.IsConversational();
                    break;
            }
            // Linear scenarios do not rotate the desktop player's camera. Increase the field of view to see more.
            float value = isLinear ? 35f : 60f;
            SetCameraFov(value);
        }

        private void SetCameraFov(float fov)
        {
            _camera.fieldOfView = fov;
        }
    }
}
