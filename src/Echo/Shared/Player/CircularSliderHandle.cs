/*
 * Makes the knob of a CircularSlider a selectable UI element that forwards drags to the slider and
 * hides the system cursor while it is pressed. The slider comes from the inspector or, if none is
 * set, from the nearest parent during Awake.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Echo.Shared.Player
{
    public class CircularSliderHandle : Selectable, IDragHandler
    {
        [SerializeField] private Optional<CircularSlider> _slider;
        
        private SelectionState _previousState;

        protected override void Awake()
        {
            base.Awake();
            
            if (!_slider.HasValue)
            {
                _slider = GetComponentInParent<CircularSlider>();
            }
        }

        /// <summary>
        /// Records the previous state so the cursor reappears only on a change from Pressed to
        /// Selected; other transitions leave Cursor.visible as it is.
        /// </summary>
        protected override void DoStateTransition(SelectionState state, bool instant)
        {
            base.DoStateTransition(state, instant);
            
            switch (state)
            {
                case SelectionState.Pressed:
                    Cursor.visible = false;
                    break;
                
                case SelectionState.Selected:
                    if (_previousState == SelectionState.Pressed)
                    {
                        Cursor.visible = true;
                    }
                    break;
                
                case SelectionState.Normal:
                    break;
                
                case SelectionState.Highlighted:
                    break;
                case SelectionState.Disabled:
                    break;
            }

            _previousState = state;
        }
        
        public void OnDrag(PointerEventData eventData)
        {
            // Needs _slider to hold a value, either set in the inspector or found in Awake.
            _slider.Value.UpdateRotationFromDrag(eventData);
        }
    }
}
