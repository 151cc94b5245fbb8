using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;

namespace Echo.Shared.Player
{
    /// <summary>
    /// This class is used to handle the interaction between the desktop and the scene.
    /// To be part of a VR gmae, the desktop interaction system is responsible for confining the interaction
    /// visual feedback to the UI Canvas. Only through it others objects can be queried.
    /// Therefore, it differs from the BNG's Grabber class since it does actually move or interact with the object.
    /// As such, any class that derives from this must implement these functionalities. E.G. Slider.
    /// </summary>
    public abstract class DesktopInteractionProvider : MonoBehaviour
    {
        [Header("Base Settings")]
        [SerializeField] private bool _disableCollisionOnActivation = true;
        [SerializeField] private Outline _outline;
        [SerializeField, FormerlySerializedAs("_deactivation")] private InteractionType _interactionType;
        [SerializeField] private Optional<float> _cursorScale;
        
        private Camera _eventCamera;
        private Optional<Collider> _collider;


        public InteractionType InteractionType => _interactionType;
        public float CursorScale => _cursorScale.HasValue ? _cursorScale.Value : 1.0f;
        public abstract bool IsBeingInteractedWith { get; }

        /// <summary>
        /// It controls whether it requires automatic deactivation or if it will be done via outside sources.
        /// </summary>
        public virtual bool RequiresAutomaticDeactivation => false;
        public bool Selected { get; private set; }
        public bool Activated { get; private set; }
        
        
        protected virtual void Awake()
        {
            if (TryGetComponent(out Collider component))
            {
                _collider = component;
            }
        }

        public void SetEventCamera(Camera eventCamera)
        {
            _eventCamera = eventCamera;
        }
        
        public void Select(bool value)
        {
            if (value == Selected) return;
            Selected = value;

            if (Selected)
            {
                OnSelect();
                _outline.enabled = true;

                return;
            }
            OnDeselect();
            _outline.enabled = false;
        }

        public void Activate(bool value)
        {
            if (value == Activated) return;
            Activated = value;

            if (Activated)
            {
                if (_disableCollisionOnActivation && _collider.HasValue)
                    _collider.Value.enabled = false;
                OnActivate(_eventCamera);
                return;
            }
            
            if (_disableCollisionOnActivation && _collider.HasValue)
                _collider.Value.enabled = true;
            OnDeactivate();
        }

        protected abstract void OnSelect();
        protected abstract void OnDeselect();
        
        protected abstract void OnActivate(Camera eventCamera);
        protected abstract void OnDeactivate();

    }
}
