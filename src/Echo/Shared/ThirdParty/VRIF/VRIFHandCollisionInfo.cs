/*
 * Reports a hand as pointing to a VRUITouchInteractor, using the point and grip amounts from the
 * BNG.HandCollision on the same object.
 */
using Echo.Shared.VR;
using UnityEngine;

namespace Echo.Shared.ThirdParty.VRIF
{
    public class VRIFHandCollisionInfo : MonoBehaviour, IHandInfoProvider
    {
        [Header("References")]
        [SerializeField] private VRUITouchInteractor _uiTouchInteractor;

        /// <summary>
        /// Both amounts must be strictly above 0.9: for example 0.95 and 0.92 give true, while 0.9
        /// exactly gives false. Without a hand control this is always false.
        /// </summary>
        public bool IsPointing => _usesHandControl
                               && _collision.HandControl.PointAmount > 0.9f
                               && _collision.HandControl.GripAmount > 0.9f;

        private BNG.HandCollision _collision;
        private bool _usesHandControl;

        private void Awake()
        {
            _collision = GetComponent<BNG.HandCollision>();
        }

        private void Start()
        {
            _uiTouchInteractor.AddHandInfo(this);
            // Checked once at Start, so a hand control assigned later is not used.
            _usesHandControl = _collision.HandControl != null;
        }
    }
}
