// Stand-in for BNG (BNG VR Interaction Framework) SnapZone: holds one Grabbable and raises OnSnapEvent / OnDetachEvent.
using UnityEngine;

namespace BNG
{
    public class SnapZone : MonoBehaviour
    {
        /// <summary>Item the zone takes when it starts.</summary>
        public Grabbable StartingItem;

        public Grabbable HeldItem;

        public bool CanRemoveItem = true;

        public GrabbableEvent OnSnapEvent = new GrabbableEvent();

        public GrabbableEvent OnDetachEvent = new GrabbableEvent();

        private void Start()
        {
            if (StartingItem != null)
            {
                GrabGrabbable(StartingItem);
            }
        }

        /// <summary>Snaps the item into the zone; a hand holding it lets go, an item already in the zone is released first.</summary>
        public virtual void GrabGrabbable(Grabbable grab)
        {
            if (grab == null || grab == HeldItem)
            {
                return;
            }

            if (HeldItem != null)
            {
                ReleaseAll();
            }

            while (grab.GetPrimaryGrabber() is Grabber grabber)
            {
                grab.DropItem(grabber);
            }

            HeldItem = grab;
            OnSnapEvent.Invoke(grab);
        }

        public virtual void ReleaseAll()
        {
            if (HeldItem == null)
            {
                return;
            }

            Grabbable released = HeldItem;
            HeldItem = null;
            OnDetachEvent.Invoke(released);
        }
    }
}
