/*
 * This turns a click or tap on the guide's view port into a networked pointer event in the
 * scenario world. The input position is converted into a normalized point inside the active view
 * port and cast as a ray from the matching camera. That camera is the overwatch camera by default,
 * or the focused spectator client's camera in spectator mode. The first hit on _layerMask within
 * _maxRayDistance is sent through the network player. Clicks are ignored until the lobby or
 * scenario scenes are loaded, within _minClickInterval of the last sent event, or when neither a
 * touchscreen nor a mouse is present.
 */
using Echo.Networking;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Echo
{
    public class ScenarioPointerDriver : MonoBehaviour
    {
        [Header("Scenario")]
        [SerializeField]
        private ScenarioNetworkPlayer _networkPlayer;
        [SerializeField]
        private SpectatorSystem _spectatorSystem;

        [Header("Settings")]
        [SerializeField]
        private LayerMask _layerMask;
        [SerializeField]
        private float _maxRayDistance = 100f;
        [SerializeField]
        private float _minClickInterval = 0.5f;

        [Header("UI")]
        [SerializeField]
        private Camera _overwatchCamera;
        [SerializeField]
        private RectTransform _overwatchViewPort;
        [SerializeField]
        private RectTransform _clientViewPort;
        [SerializeField]
        private SpectatorViewGrid _viewGrid;

        private Camera _cameraToUse;
        private RectTransform _viewPortToUse;

        private Touchscreen _touch;
        private Mouse _mouse;

        private float _lastClickTime;

        /// <summary>
        /// Devices are read only once in Awake, so one connected later is not seen.
        /// </summary>
        private bool HasInputControls => _touch != null || _mouse != null;

        private void Awake()
        {
            _touch = Touchscreen.current;
            _mouse = Mouse.current;

            // Starts in overwatch mode, matching OnViewModeSetToOverWatch.
            _cameraToUse = _overwatchCamera;
            _viewPortToUse = _overwatchViewPort;
        }

        public void OnViewPortClicked()
        {
            if (!EchoGuide.HasLoadedLobbyScene && !EchoGuide.HasLoadedScenarioScenes)
            {
                return;
            }

            // Example: with the last event sent at 10.0 s and an interval of 0.5, clicks before
            // 10.5 s are ignored. Because _lastClickTime starts at 0, clicks in the first 0.5 s of
            // play are ignored as well.
            if ((_lastClickTime + _minClickInterval) > Time.time)
            {
                return;
            }

            if (!HasInputControls)
            {
                return;
            }

            if (_cameraToUse == null)
            {
                return;
            }

            Vector2 screenPosition = GetScreenInputPosition();

            OnScreenInteraction(screenPosition);
        }

        public void OnViewModeToggled(bool value)
        {
            CameraViewMode mode = CameraViewModeToggle.ToMode(value);

            // Modes other than these two leave the camera and view port unchanged.
            switch (mode)
            {
                case CameraViewMode.Overwatch:
                    OnViewModeSetToOverWatch();
                    break;
                case CameraViewMode.Spectator:
                    OnViewModeSetToSpectator();
                    break;
            }
        }

        private void OnViewModeSetToSpectator()
        {
            int focusedClientNr = _spectatorSystem.FocusedClientNr;

            // -1 means no client is focused; the current camera and view port are then kept, for
            // example the overwatch pair.
            if (focusedClientNr == -1)
            {
                return;
            }

            SpectatorClient client = _spectatorSystem.GetSpectatorClient(focusedClientNr);

            _cameraToUse = client.SpectatorCamera;
            // The client camera is paired with the client view port, so the normalized point is
            // computed against the rect that shows that camera.
            _viewPortToUse = _clientViewPort;
        }

        private void OnViewModeSetToOverWatch()
        {
            _cameraToUse = _overwatchCamera;
            _viewPortToUse = _overwatchViewPort;
        }

        private void OnScreenInteraction(Vector2 screenPosition)
        {
            // Points outside the active view port are dropped before any conversion.
            bool rectContainedInScreenPoint = RectTransformUtility.RectangleContainsScreenPoint(
                _viewPortToUse,
                screenPosition
            );

            if (!rectContainedInScreenPoint)
            {
                return;
            }

            // The null camera argument treats the view port as lying on a Screen Space Overlay
            // canvas.
            bool isScreenPointInRect = RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _viewPortToUse,
                screenPosition,
                null,
                out Vector2 localPoint
            );

            if (!isScreenPointInRect)
            {
                return;
            }

            // Example: a rect starting at (-200, -100) with size 400x200 maps the local point (0,
            // 0) to (0.5, 0.5), which ViewportPointToRay reads as the centre of the camera view.
            Vector2 normalizedPoint = Rect.PointToNormalized(_viewPortToUse.rect, localPoint);

            bool isRayHit = Physics.Raycast(
                _cameraToUse.ViewportPointToRay(normalizedPoint),
                out RaycastHit hit,
                _maxRayDistance,
                _layerMask
            );

            if (!isRayHit)
            {
                return;
            }

            if (hit.collider == null)
            {
                return;
            }

            // Hit point and normal are in world space.
            ScenarioPointerEventData eventData = new()
            {
                position = hit.point,
                normal = hit.normal
            };

            _networkPlayer.RaisePointerClickedEvent(eventData);

            // The cooldown starts only when an event was sent, so a click that misses does not
            // block the next one.
            _lastClickTime = Time.time;
        }

        private Vector2 GetScreenInputPosition()
        {
            // A touch counts only on the frame it is released; otherwise the mouse position is
            // used.
            if (_touch != null && _touch.press.wasReleasedThisFrame)
            {
                return _touch.position.ReadValue();
            }

            return _mouse.position.ReadValue();
        }
    }
}
