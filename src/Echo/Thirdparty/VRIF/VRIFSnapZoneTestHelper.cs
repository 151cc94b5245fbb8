/*
 * Exposes a Grabbable assigned in the inspector and the SnapZone on the same GameObject, which
 * Awake finds. SnapZone reads null before Awake or when no SnapZone is attached.
 */
using BNG;
using UnityEngine;

namespace Echo.Thirdparty.VRIF
{
    public class VRIFSnapZoneTestHelper : MonoBehaviour
    {
        [SerializeField] private Grabbable _grabbable;

        private SnapZone _snapZone;

        public Grabbable Grabbable => _grabbable;
        public SnapZone SnapZone => _snapZone;

        private void Awake()
        {
            _snapZone = GetComponent<SnapZone>();
        }
    }
}
