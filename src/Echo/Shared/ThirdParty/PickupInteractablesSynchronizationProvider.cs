/*
 * Bridges a VR snap zone and the transform synchronization layer in both directions. Snap and
 * Detach apply incoming commands to the zone, while listeners added in OnEnable turn local snap
 * and detach events into base-class events. Awake resolves the zone before OnEnable uses it.
 */
using Echo.Scenario.Extension;
using BNG;
using UnityEngine;

namespace Echo.Shared.ThirdParty
{
    public class VRIFSnapZoneSynchronizationProvider : SnapZoneSynchronizationProvider
    {
        [SerializeField, Tooltip("The snap zone to synchronize. If not set, the current game object's will be used.")]
        private SnapZone _snapZone;

        private void Awake()
        {
            if (_snapZone == null)
            {
                _snapZone = GetComponent<SnapZone>();
            }
        }

        private void OnEnable()
        {
            _snapZone.OnSnapEvent.AddListener(OnSnapEvent);
            _snapZone.OnDetachEvent.AddListener(OnDetachEvent);
        }

        private void OnDisable()
        {
            _snapZone.OnSnapEvent.RemoveListener(OnSnapEvent);
            _snapZone.OnDetachEvent.RemoveListener(OnDetachEvent);
        }

        public override void Snap(TransformSynchronizationProvider transformSynchronizer)
        {
            // The synchronizer's GameObject is expected to carry a Grabbable, which is snapped
            // into this zone.
            _snapZone.GrabGrabbable(transformSynchronizer.GetComponent<Grabbable>());
        }

        public override void Detach()
        {
            // Releases every held item rather than a specific one.
            _snapZone.ReleaseAll();
        }

        private void OnSnapEvent(Grabbable grabbable)
        {
            // The snapped object's synchronization provider supplies the Identifier reported to
            // the base class.
            TransformSynchronizationProvider transformSynchronizationProvider = grabbable.GetComponent<TransformSynchronizationProvider>();

            InvokeOnSnapEvent(transformSynchronizationProvider.Identifier);
        }

        private void OnDetachEvent(Grabbable grabbable)
        {
            InvokeOnDetachEvent();
        }
    }
}
