// Stand-in for BNG (BNG VR Interaction Framework) grabbing: Grabbable, Grabber, GrabbablesInTrigger, GrabbableEvents; state and callbacks only, no hand physics.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace BNG
{
    [System.Serializable]
    public class GrabbableEvent : UnityEvent<Grabbable>
    {
    }

    public class Grabbable : MonoBehaviour
    {
        /// <summary>Points where a hand takes the item.</summary>
        public List<Transform> GrabPoints = new List<Transform>();

        private readonly List<Grabber> _heldByGrabbers = new List<Grabber>();

        public bool BeingHeld => _heldByGrabbers.Count > 0;

        public virtual void GrabItem(Grabber grabbedBy)
        {
            if (!_heldByGrabbers.Contains(grabbedBy))
            {
                _heldByGrabbers.Add(grabbedBy);
            }

            grabbedBy.HeldGrabbable = this;
            foreach (GrabbableEvents events in GetComponents<GrabbableEvents>())
            {
                events.OnGrab(grabbedBy);
            }
        }

        public virtual void DropItem(Grabber droppedBy)
        {
            if (!_heldByGrabbers.Remove(droppedBy))
            {
                return;
            }

            if (droppedBy.HeldGrabbable == this)
            {
                droppedBy.HeldGrabbable = null;
            }

            foreach (GrabbableEvents events in GetComponents<GrabbableEvents>())
            {
                events.OnRelease();
            }
        }

        public Grabber GetPrimaryGrabber() => _heldByGrabbers.Count > 0 ? _heldByGrabbers[0] : null;

        public virtual Transform GetClosestGrabPoint(Grabber grabber)
        {
            Transform closest = null;
            float closestDistance = float.MaxValue;
            foreach (Transform point in GrabPoints)
            {
                float distance = point != null ? Vector3.Distance(point.position, grabber.transform.position) : float.MaxValue;
                if (distance < closestDistance)
                {
                    closest = point;
                    closestDistance = distance;
                }
            }

            return closest;
        }
    }

    public class Grabber : MonoBehaviour
    {
        public ControllerHand HandSide = ControllerHand.Left;

        /// <summary>The hand model; it stays where the hand is when an item is released.</summary>
        public Transform HandsGraphics;

        public GrabbablesInTrigger GrabsInTrigger;

        public Grabbable HeldGrabbable { get; internal set; }

        public bool HoldingItem => HeldGrabbable != null;

        protected virtual void Awake()
        {
            if (GrabsInTrigger == null)
            {
                GrabsInTrigger = GetComponent<GrabbablesInTrigger>();
            }
        }

        /// <summary>Grabs the closest grabbable in the hand's trigger; true when the hand then holds it.</summary>
        public virtual bool TryGrab()
        {
            Grabbable closest = GrabsInTrigger != null ? GrabsInTrigger.ClosestGrabbable : null;
            if (closest == null || HoldingItem)
            {
                return false;
            }

            closest.GrabItem(this);
            return HeldGrabbable == closest;
        }

        public virtual void TryRelease()
        {
            if (HeldGrabbable != null)
            {
                HeldGrabbable.DropItem(this);
            }
        }
    }

    public class GrabbablesInTrigger : MonoBehaviour
    {
        public Grabbable ClosestGrabbable;

        /// <summary>
        /// Stand-in only: the hand's trigger now has this grabbable closest (null: none). Raises
        /// OnNoLongerClosestGrabbable on the previous one and OnBecomesClosestGrabbable on the new one, as the hand does.
        /// </summary>
        public void SetClosestGrabbable(Grabbable grabbable)
        {
            if (grabbable == ClosestGrabbable)
            {
                return;
            }

            ControllerHand hand = TryGetComponent(out Grabber grabber) ? grabber.HandSide : ControllerHand.None;
            Grabbable previous = ClosestGrabbable;
            ClosestGrabbable = grabbable;
            if (previous != null)
            {
                foreach (GrabbableEvents events in previous.GetComponents<GrabbableEvents>())
                {
                    events.OnNoLongerClosestGrabbable(hand);
                }
            }

            if (grabbable != null)
            {
                foreach (GrabbableEvents events in grabbable.GetComponents<GrabbableEvents>())
                {
                    events.OnBecomesClosestGrabbable(hand);
                }
            }
        }
    }

    public abstract class GrabbableEvents : MonoBehaviour
    {
        protected Grabbable grab;

        protected virtual void Awake()
        {
            grab = GetComponent<Grabbable>();
        }

        public virtual void OnGrab(Grabber grabber)
        {
        }

        public virtual void OnRelease()
        {
        }

        public virtual void OnBecomesClosestGrabbable(ControllerHand touchingHand)
        {
        }

        public virtual void OnNoLongerClosestGrabbable(ControllerHand touchingHand)
        {
        }
    }

    public class GrabPoint : MonoBehaviour
    {
        public HandPose SelectedHandPose;
    }
}
