using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BNG;

namespace Echo.Shared.VR
{
    /// <summary>
    /// Handles showing a cursor when pointing at a UI object in VR. Optionally, a LineRenderer can be used to show a line from the source object ( e.g. Pointer ).
    /// </summary>
    public abstract class VRUIPointer : MonoBehaviour
    {
        [Header("Settings")]
        [SerializeField] private GameObject _cursorPrefab;
        [Tooltip("If true the cursor and LineRenderer will be Hidden. Otherwise it will still be show at a fixed length")]
        [SerializeField] private bool _hidePointerIfNoObjectsFound = true;
        [Tooltip("How long the line / cursor should extend if no objects are found to point at")]
        [SerializeField] private float _fixedPointerLength = 0.5f;
        [Tooltip("Minimum scale of the Cursor object if CursorScaling is enabled")]
        [SerializeField] private float _cursorMinScale = 0.6f;
        [Tooltip("Maximum scale of the Cursor object if CursorScaling is enabled")]
        [SerializeField] private float _cursorMaxScale = 6;
        [Tooltip("LineRenderer to use when showing a valid UI Canvas.")]
        [SerializeField] private LineRenderer _lineRenderer;
        [SerializeField, Tooltip("Example : 0.5 = Line Goes Half Way. 1 = Line reaches end."), Range(-0.1f, 1)] private float _lineDistanceModifier = 0.8f;

        private Vector3 _initialCursorScale;
        private Optional<GameObject> _cursorInstance;
        private GameObject _objectPointingAt;

        /// <summary>
        /// Current position of the cursor object.
        /// </summary>
        public Vector3 CurrentCursorPosition
        {
            get
            {
                if (!_cursorInstance.HasValue)
                {
                    return Vector3.zero;
                }

                return _cursorInstance.Value.transform.position;
            }
        }

        protected virtual void Awake()
        {
            CreateCursorObject(_cursorPrefab);
        }

        /// <summary>
        /// Use a new prefab for the cursor
        /// </summary>
        public void SetCursorObject(GameObject cursorPrefab)
        {
            if (_cursorInstance.HasValue)
            {
                Destroy(_cursorInstance.Value);
                _cursorInstance = default;
            }

            CreateCursorObject(cursorPrefab);
        }

        /// <summary>
        /// Set Cursor position at a given location.
        /// </summary>
        protected void SetCursorPosition(PointerEventData data)
        {
            if (data == null || data.pointerCurrentRaycast.gameObject == null)
            {
                HideCursor();
                return;
            }

            // Check the object type we are hovering over.
            bool isGraphicRaycaster = data.pointerCurrentRaycast.module.GetType() == typeof(GraphicRaycaster);
            PointerEvents pointerEvents = data.pointerCurrentRaycast.gameObject.GetComponent<PointerEvents>();

            bool isValidPointerEvents = (pointerEvents != null);

            // If the pointer is too far away, disable it. Physical ray cast hits with no pointer events are ignored (e.g. walls)
            if (isValidPointerEvents && data.pointerCurrentRaycast.distance > pointerEvents.MaxDistance)
            {
                HideCursor();
                return;
            }

            // Hide if we aren't pointing at a pointer event object or a canvas
            if (!isGraphicRaycaster && !isValidPointerEvents)
            {
                HideCursor();
                return;
            }

            if (!_cursorInstance.HasValue)
            {
                HideCursor();
                return;
            }

            // Place the cursor at the point of the UI element we are hitting
            float distanceFromPointerToCanvas = Vector3.Distance(transform.position, data.pointerCurrentRaycast.worldPosition);
            var cachedTransform = _cursorInstance.Value.transform;
            cachedTransform.localPosition = new Vector3(0, 0, distanceFromPointerToCanvas - 0.0001f);
            cachedTransform.rotation = Quaternion.FromToRotation(Vector3.forward, data.pointerCurrentRaycast.worldNormal);

            // Scale the cursor
            float distanceFromCameraToCanvas = Vector3.Distance(Camera.main.transform.position, cachedTransform.position);
            cachedTransform.localScale = _initialCursorScale * Mathf.Clamp(distanceFromCameraToCanvas, _cursorMinScale, _cursorMaxScale);

            // If we move the pointer across multiple canvases, we need to reset it first.
            bool hasCursor = _cursorInstance.Value.activeSelf;
            bool hasHit = data.pointerCurrentRaycast.distance > 0;

            _cursorInstance.Value.SetActive(hasHit);

            // Show the Cursor. Call events
            if (!hasCursor && hasHit)
            {
                OnStartedPointingAt(data.pointerCurrentRaycast.gameObject);
            }
            // Hide the cursor. Call event.
            else if (hasCursor && !hasHit)
            {
                OnStoppedPointingAt(_objectPointingAt);
            }

            // Draw a Line Renderer
            _lineRenderer.useWorldSpace = false;
            _lineRenderer.SetPosition(0, Vector3.zero);
            _lineRenderer.SetPosition(1, new Vector3(0, 0, Vector3.Distance(transform.position, data.pointerCurrentRaycast.worldPosition) * _lineDistanceModifier));
            _lineRenderer.enabled = data.pointerCurrentRaycast.distance > 0;
        }

        /// <summary>
        /// This pointer has started pointing at a new object.
        /// </summary>
        private void OnStartedPointingAt(GameObject other)
        {
            ReplaceCursorForCanvasIfNecessary(other);
            _objectPointingAt = other;
        }

        /// <summary>
        /// This pointer has stopped pointing at an object.
        /// </summary>
        private void OnStoppedPointingAt(GameObject other)
        {
            ResetCursorForCanvasIfNecessary();
            _objectPointingAt = null;
        }

        /// <summary>
        /// Disable the mesh and hide the line renderer when no longer pointing at a UI Button
        /// </summary>
        private void HideCursor()
        {
            if (_hidePointerIfNoObjectsFound)
            {
                if (_cursorInstance.HasValue)
                {
                    _cursorInstance.Value.SetActive(false);
                }
                _lineRenderer.enabled = false;
            }
            else
            {
                if (_cursorInstance.HasValue)
                {
                    _cursorInstance.Value.SetActive(false);
                }

                // Draw a Line Renderer of length 1
                _lineRenderer.useWorldSpace = false;
                _lineRenderer.SetPosition(0, Vector3.zero);
                _lineRenderer.SetPosition(1, new Vector3(0, 0, _fixedPointerLength * _lineDistanceModifier));
                _lineRenderer.enabled = true;
            }
        }

        /// <summary>
        /// Check if the current canvas needs a different cursor prefab (e.g. the way the object is held and how the line is rendered in and out of VR.)
        /// </summary>
        private void ReplaceCursorForCanvasIfNecessary(GameObject graphicObject)
        {
            Graphic graphic = graphicObject.GetComponent<Graphic>();
            if (graphic == null)
            {
                return;
            }

            VRUICanvas vrCanvas = graphic.canvas.GetComponent<VRUICanvas>();

            if (vrCanvas == null || !vrCanvas.CursorPrefab.HasValue)
            {
                return;
            }

            GameObject prefab = vrCanvas.CursorPrefab.Value;
            SetCursorObject(prefab);
        }

        /// <summary>
        /// Check if the current canvas needs a different cursor prefab (e.g. the way the object is held and how the line is rendered in and out of VR.)
        /// </summary>
        private void ResetCursorForCanvasIfNecessary()
        {
            Graphic graphic = _objectPointingAt.GetComponent<Graphic>();
            if (graphic == null)
            {
                return;
            }

            VRUICanvas vrCanvas = graphic.canvas.GetComponent<VRUICanvas>();

            if (vrCanvas == null || !vrCanvas.CursorPrefab.HasValue)
            {
                return;
            }

            SetCursorObject(_cursorPrefab);
        }

        /// <summary>
        /// Creates the cursor object from the given prefab.
        /// </summary>
        private void CreateCursorObject(GameObject prefab)
        {
            AsyncInstantiateOperation<GameObject> operation = InstantiateAsync(prefab, transform);
            StartCoroutine(AwaitCursorObjectCreation(operation));
        }

        /// <summary>
        /// Waits for the cursor object to be created and initializes it.
        /// </summary>
        private IEnumerator AwaitCursorObjectCreation(AsyncInstantiateOperation<GameObject> operation)
        {
            yield return operation;

            GameObject instance = operation.Result[0];
            instance.name = "UIPointerCursor";

            _cursorInstance = instance;
            _initialCursorScale = instance.transform.localScale;
        }
    }
}
