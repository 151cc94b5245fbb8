using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Echo.Shared.UI
{
    /// <summary>
    /// Represents a UI element that can be dragged and dropped into a snap zone.
    /// </summary>
    public abstract class DraggableSnapZone : MonoBehaviour
    {
        [Header("Base Settings")]
        [SerializeField] private Color _enterColor = UIUtility.enterColor;
        [SerializeField] protected Image _graphic;
        
        private RectTransform _rectTransform;
        
        public bool IsOccupied { get; private set; } = false;
        
        public event System.Action Occupied;

        protected Color _defaultGraphicColor;

        private void Awake()
        {
            // Captured once here, so OnSnapZoneExit always restores the color the image had at
            // Awake; _graphic must be assigned before then.
            _defaultGraphicColor = _graphic.color;
            // The cast throws InvalidCastException if this object has a plain Transform rather
            // than a RectTransform.
            _rectTransform = (RectTransform)transform;
        }

        /// <summary>
        /// Checks if the point is within the rectangle's bounds (e.g. UI element, image, etc.).
        /// </summary>
        public bool CheckRange(Camera eventCamera, Vector2 screenPoint)
        {
            // eventCamera should be null when the canvas is Screen Space - Overlay.
            return RectTransformUtility.RectangleContainsScreenPoint(_rectTransform, screenPoint, eventCamera);
        }

        /// <summary>
        /// Called when being dragged from outside the snap zone into it.
        /// </summary>
        public void OnSnapZoneEnter()
        {
            _graphic.color = _enterColor;
        }

        /// <summary>
        /// Called when being dragged from inside the snap zone out of it.
        /// </summary>
        public void OnSnapZoneExit()
        {
            _graphic.color = _defaultGraphicColor;
        }

        /// <summary>
        /// Reserve this snap zone for another rect transform. This is usually called when dragging is done.
        /// </summary>
        public bool Occupy(RectTransform otherTransform)
        {
            // An already occupied zone rejects without consulting AllowsOccupationOf or calling
            // OnOccupationDeclined.
            if (IsOccupied)
            {
                Debug.LogWarning("Trying to occupy an already occupied snap zone.", this);
                return false;
            }

            // Additional logic that may decline the occupation.
            if (!AllowsOccupationOf(otherTransform))
            {
                OnOccupationDeclined();
                return false;
            }
            else
            {
                Debug.Log("Snap zone occupied by: " + otherTransform.name, this);

                // OnOccupy runs while IsOccupied is still false; Occupied listeners already see it
                // as true.
                OnOccupy(otherTransform);
                IsOccupied = true;
                Occupied?.Invoke();

                return true;
            }
        }

        /// <summary>
        /// Release the current key so that another can take it's spot.
        /// </summary>
        public void Release()
        {
            // There is no occupancy check here, so OnRelease runs even if the zone was never
            // occupied.
            OnRelease();
            IsOccupied = false;
        }

        protected abstract bool AllowsOccupationOf(RectTransform otherTransform);
        protected abstract void OnOccupationDeclined();
        protected abstract void OnOccupy(RectTransform otherTransform);
        protected abstract void OnRelease();
    }
}
