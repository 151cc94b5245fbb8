/*
 * Shows an Outline on a grabbable while it is the closest grabbable. The outline uses the
 * ungrabbable colour when the item is an extended grabbable that is blocked by its flag or its
 * constraints. It is hidden on grab and when the item is no longer closest, and shown again on
 * release only if the item is still closest. Enable(false), called by the input provider during an
 * interaction, keeps the outline hidden regardless of closeness.
 */
using UnityEngine;

namespace Echo.Shared.ThirdParty.VRIF
{
    public class VRIFGrabbableCollisionOutline : BNG.GrabbableEvents
    {
        [Header("Settings")]
        [SerializeField] private Color _ungrabbableColor = Color.red;
        [SerializeField] private Color _selectionColor = Color.yellow;

        [Header("References")]
        [SerializeField, Tooltip("The outline component to enable/disable." +
                                 " If not set will get the outline component on this game object.")]
        private Outline _outline;

        private bool _isClosestGrabbable = false;
        /// <summary>
        /// Awake runs before OnEnable, which sets this to true, so the outline starts out allowed.
        /// </summary>
        private bool _isEnabled = false;

        public Outline Component => _outline;

        protected override void Awake()
        {
            base.Awake();

            if (_outline == null)
            {
                _outline = GetComponent<Outline>();
            }

            // Without an outline assigned or on this object this line throws, so one must exist.
            _outline.enabled = false;
        }

        private void OnEnable()
        {
            _isEnabled = true;
        }

        public override void OnGrab(BNG.Grabber grabber)
        {
            _outline.enabled = false;
            // Resetting the colour means a later highlight starts from the selection colour rather
            // than a leftover ungrabbable colour.
            _outline.OutlineColor = _selectionColor;
        }

        public void Enable(bool value)
        {
            _isEnabled = value;
        }

        public override void OnRelease()
        {
            if (_isEnabled)
            {
                // After a release the outline reappears only if this item is still the closest
                // grabbable.
                _outline.enabled = _isClosestGrabbable;
            }
            else
            {
                _outline.enabled = false;
                _outline.OutlineColor = _selectionColor;
            }
        }

        public override void OnBecomesClosestGrabbable(BNG.ControllerHand touchingHand)
        {
            if (_isEnabled)
            {
                _outline.enabled = true;
                _isClosestGrabbable = true;

                // The ungrabbable colour is used when the item cannot be grabbed, so the user sees
                // it is blocked before trying.
                if (grab is VRIFExtendedGrabbable extendedGrabbable
                 && (!extendedGrabbable.canBeGrabbed || extendedGrabbable.CheckConstraints()))
                {
                    _outline.OutlineColor = _ungrabbableColor;
                }
            }
            else
            {
                _outline.enabled = false;
                _outline.OutlineColor = _selectionColor;
                _isClosestGrabbable = false;
            }
        }

        public override void OnNoLongerClosestGrabbable(BNG.ControllerHand touchingHand)
        {
            _outline.enabled = false;
            _outline.OutlineColor = _selectionColor;
            _isClosestGrabbable = false;
        }
    }
}
