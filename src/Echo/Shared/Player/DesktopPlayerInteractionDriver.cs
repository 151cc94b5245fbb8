/*
 * Lets a desktop player point at scene objects and operate them with the mouse. Every
 * _interactionInterval seconds, Update casts a ray from the mouse position. A hit on a new object
 * is resolved, through its tagged Interactable parent and the DesktopInteractionUtility helpers,
 * to a DesktopInteractionProvider, which is selected and marked with a scaled cursor. A left click
 * activates the selected provider; a later click stops it once it no longer reports being in use,
 * while buttons are stopped by a coroutine instead. The cursor is created asynchronously, and
 * selection waits until it exists.
 */
using System;
using System.Collections;
using Echo.Scenario;
using Echo.Scenario.InputProviders;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Serialization;

namespace Echo.Shared.Player
{
    public class DesktopPlayerInteractionDriver : MonoBehaviour
    {
        [Header("Settings")]
        [SerializeField] private GameObject _cursorPrefab;
        [Tooltip("Minimum scale of the Cursor object if CursorScaling is enabled")]
        [SerializeField] private float _cursorMinScale = 2.0f;
        [Tooltip("Maximum scale of the Cursor object if CursorScaling is enabled")]
        [SerializeField] private float _cursorMaxScale = 8.0f;
        /// <summary>
        /// Seconds between raycasts; the default gives about 30 per second and the minimum caps the
        /// rate at about 60.
        /// </summary>
        [SerializeField, Min(1.0f / 60.0f)] private float _interactionInterval = 1.0f / 30.0f;
        [SerializeField] private LayerMask _layerMask;
        [SerializeField, Min(2.0f)] private float _detectionDistance = 2.0f;
        
        
        [Header("References")]
        [SerializeField] private Camera _camera;
        
        private Vector3 _initialCursorScale;
        
        /// <summary>
        /// Empty until the asynchronous instantiation finishes; DetectSelection does nothing until
        /// then.
        /// </summary>
        private Optional<GameObject> _cursorInstance;
        private Optional<GameObject> _objectPointingAt;
        /// <summary>
        /// The provider under the mouse, which is separate from _providerInteractingWith, the
        /// provider currently activated.
        /// </summary>
        private Optional<DesktopInteractionProvider> _selectedInteractionProvider;
        private Optional<DesktopInteractionProvider> _providerInteractingWith;
        public bool Enabled { get; private set; }
        public bool Interacting { get; private set; }

        private float _currentSelectionTime;
        
        private Mouse _mouse;

        public event Action StartedSelecting;
        public event Action StoppedSelecting;
        public event Action StoppedInteracting;
        
        private void Awake()
        {
            // Runs before the cursor is created; with no mouse it logs a warning and leaves
            // Enabled false, so Update does nothing.
            Enable(true);
            CreateCursorObject(_cursorPrefab);
        }

        private void Update()
        {
            if (!Enabled) return;
            
            DetectSelection();

            DetectInteraction();
        }

        private void DetectSelection()
        {
            if (!_cursorInstance.HasValue)
            {
                return;
            }

            // The accumulated time is reset to zero rather than reduced by the interval, so at 60
            // fps (about 0.0167 s per frame) with the 1/30 default, a ray is cast roughly every
            // second frame.
            _currentSelectionTime += Time.deltaTime;

            if (_currentSelectionTime < _interactionInterval)
            {
                return;
            }
            
            _currentSelectionTime = 0.0f;
            
            var ray = _camera.ScreenPointToRay(_mouse.position.ReadValue());
            // Only colliders on _layerMask within _detectionDistance are hit.
            if (Physics.Raycast(ray, out var hit, _detectionDistance, _layerMask))
            {
                OnSelectionRayHit(hit);
            }
            else
            {
                OnSelectionRayMiss();
            }
        }
        
        private void DetectInteraction()
        {
            // Reacts only on the frame the left button goes down.
            if (!_mouse.leftButton.wasPressedThisFrame) return;
            
            // Starting returns immediately, so the same click cannot also stop the interaction it
            // just began.
            if (_selectedInteractionProvider.HasValue && !_selectedInteractionProvider.Value.Activated)
            {
                StartInteraction();
                return;
            }

            // A click ends the active interaction only when the provider reports it is not in use,
            // for example a handle whose slider is not being interacted with.
            if (_providerInteractingWith.HasValue && !_providerInteractingWith.Value.IsBeingInteractedWith)
            {
                StopInteractionWith(_providerInteractingWith.Value);
            }
        }
        
        public void Enable(bool value)
        {
            if (value)
            {
                _mouse = Mouse.current;
                // Without a mouse, Enabled keeps its previous value.
                if (_mouse is null)
                {
                    Debug.LogWarning("Mouse input is not available. Cannot enable DesktopInteractionProvider.");
                    return;
                }
            }
            else
            {
                // Disabling reads _cursorInstance.Value, so it expects the cursor to exist
                // already.
                _cursorInstance.Value.transform.localPosition = Vector3.zero;
            }
            
            Enabled = value;
        }

        private void StartInteraction()
        {
            Debug.Log("Started interaction with " + _selectedInteractionProvider.Value.name);

            // Only one provider is active at a time; the previous one is deactivated before the
            // switch.
            if (_providerInteractingWith.HasValue)
            {
                _providerInteractingWith.Value.Activate(false);
            }

            _providerInteractingWith = _selectedInteractionProvider;
            _providerInteractingWith.Value.Activate(true);
            
            // The cursor is hidden during an interaction; the next ray hit while a provider is
            // selected shows it again.
            _cursorInstance.Value.SetActive(false);

            // Buttons end on their own through the coroutine instead of needing a second click.
            if (_selectedInteractionProvider.Value.InteractionType == InteractionType.BUTTON)
            {
                StartCoroutine(HandleButtonInteraction());
            }
            
            Interacting = true;
        }

        private void StopInteractionWith(DesktopInteractionProvider provider)
        {
            Debug.Log("Stopped interaction with " + provider.name);
            
            provider.Activate(false);
            
            _providerInteractingWith = Optional<DesktopInteractionProvider>.None();

            Interacting = false;
            
            StoppedInteracting?.Invoke();
        }
        
        private IEnumerator HandleButtonInteraction()
        {
            // Captures the provider now because _selectedInteractionProvider can change while the
            // coroutine waits.
            var providerToDeactivate = _selectedInteractionProvider.Value;
            do
            {
                // The do-while waits at least one frame before checking; for a button,
                // RequiresAutomaticDeactivation becomes true once the left button is released.
                yield return null;
            } while (!providerToDeactivate.RequiresAutomaticDeactivation);
            
            StopInteractionWith(providerToDeactivate);
        }

        private void OnSelectionRayHit(RaycastHit hit)
        {
            var otherObject = hit.collider.gameObject;
            
            if (_objectPointingAt.HasValue)
            {
                // Required to prevent multiple calls per frame to the same object
                if (otherObject != _objectPointingAt.Value)
                {
                    OnStoppedPointingAt(_objectPointingAt.Value);
                    _objectPointingAt = otherObject;
                    OnStartedPointingAt(otherObject);
                }
            }
            else
            {
                _objectPointingAt = hit.collider.gameObject;
                OnStartedPointingAt(otherObject);
            }

            // The cursor is shown and moved only while a provider is selected.
            if (!_selectedInteractionProvider.HasValue) return;
            
            _cursorInstance.Value.SetActive(true);
            PlaceCursorOnHitObject(hit);
        }

        private void OnSelectionRayMiss()
        {
            if (_objectPointingAt.HasValue)
            {
                OnStoppedPointingAt(_objectPointingAt.Value);
            }

            // A miss also hides the cursor, even during an interaction.
            _cursorInstance.Value.SetActive(false);
            _objectPointingAt = Optional<GameObject>.None();
        }
        
        private void PlaceCursorOnHitObject(RaycastHit hit)
        {
            var cursorTransform = _cursorInstance.Value.transform;
            cursorTransform.position = hit.point;
            // Points the cursor's forward axis along the surface normal.
            cursorTransform.rotation = Quaternion.FromToRotation(Vector3.forward, hit.normal);
            
            var distance = Vector3.Distance(_camera.transform.position, cursorTransform.position);
            // The scale grows with distance within the bounds. With the defaults of 2 to 8, the
            // initial scale is multiplied by 5 at 5 units, by 2 at 1 unit and by 8 at 20 units,
            // then by the provider's CursorScale (1 when unset).
            var multiplier = Mathf.Clamp(distance, _cursorMinScale, _cursorMaxScale);
            var cursorScale = _initialCursorScale * multiplier;
            cursorTransform.localScale = cursorScale * _selectedInteractionProvider.Value.CursorScale;
        }
        
        private void OnStartedPointingAt(GameObject other)
        {
            // Objects without a parent tagged Interactable are ignored here, but the caller still
            // records them as pointed at.
            var parentWithTag = other.transform.GetParentWithTag("Interactable");
            if (parentWithTag == null)
            {
                return;
            }
            
            Debug.Log("Started pointing at " + parentWithTag.name);
            
            var result = parentWithTag.GetComponent<InteractableComponent>().TryGetParameterInputProviderFromInteraction(other, out var inputProvider);
            if (!result)
            {
                return;
            }
            
            var desktopInteractionProvider = inputProvider.GetDesktopInteractionProviderFromInteraction(other);
            
            if (desktopInteractionProvider is null)
            {
                Debug.LogWarning($"No DesktopInteractionProvider found on {inputProvider.name}. Cannot activate the object.");
                return;
            }

            // Pointing at a different provider during an interaction stops the interaction on the
            // previously selected provider.
            if (Interacting && _selectedInteractionProvider.HasValue && desktopInteractionProvider != _selectedInteractionProvider.Value)
            {
                StopInteractionWith(_selectedInteractionProvider.Value);
            }
            
            // The camera is stored before selection so that a later Activate can pass it to
            // OnActivate.
            desktopInteractionProvider.SetEventCamera(_camera);
            desktopInteractionProvider.Select(true);
            _selectedInteractionProvider = desktopInteractionProvider;
            _objectPointingAt = other;

            StartedSelecting?.Invoke();
        }
        
        private void OnStoppedPointingAt(GameObject other)
        {
            var parentWithTag = other.transform.GetParentWithTag("Interactable");
            if (parentWithTag == null)
            {
                return;
            }
            
            Debug.Log("Stopped pointing at " + parentWithTag.name);
            
            // Deselects and forgets whatever was selected, whether or not it belongs to the object
            // the ray just left.
            if (_selectedInteractionProvider.HasValue)
            {
                _selectedInteractionProvider.Value.Select(false);
                _selectedInteractionProvider = Optional<DesktopInteractionProvider>.None();
            }
            
            _objectPointingAt = Optional<GameObject>.None();
            
            StoppedSelecting?.Invoke();
        }
        
        private void CreateCursorObject(GameObject prefab)
        {
            // Instantiated as a child of this transform; the coroutine finishes the setup once the
            // operation completes.
            var instantiateOperation = InstantiateAsync(prefab, transform);
            StartCoroutine(AwaitCursorObjectCreation(instantiateOperation));
        }

        private IEnumerator AwaitCursorObjectCreation(AsyncInstantiateOperation<GameObject> operation)
        {
            yield return operation;

            // The operation returns an array, and one instance was requested, so the first element
            // is taken.
            var instance = operation.Result[0];
            instance.name = "DesktopInteractionCursor";
            _cursorInstance = instance;
            // Saved before any scaling, as the base scale that PlaceCursorOnHitObject multiplies.
            _initialCursorScale = instance.transform.localScale;
        }
    }
}
