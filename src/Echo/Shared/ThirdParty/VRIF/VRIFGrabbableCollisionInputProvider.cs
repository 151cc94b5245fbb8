/*
 * Turns squeezing a trigger while holding an item into a physical XR interaction. A
 * CollisionStateProvider reports colliders, and the first one carrying a
 * VRIFGrabbableCollisionInputPoint with a grabbed item is tracked along with its grabber, hand,
 * grab point and tracked device. When that hand's trigger starts, the grab is released with the
 * hand graphics kept in place, the grab point's hand pose is forced, and Started is raised. Each
 * Update while trigger and grip stay down raises Performed. Releasing grip or trigger ends the
 * interaction and grabs again. A collider exit during a trigger press is deferred until the
 * trigger is released.
 */
using Echo.Scenario;
using Echo.Scenario.InputProviders;
using Echo.Scenario.OutputProviders;
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Echo.Shared.ThirdParty.VRIF
{
    public class VRIFGrabbableCollisionInputProvider : XRInteractionInputProvider
    {
        [Header("Interaction Settings")]
        [SerializeField] private InputAction _leftHandTriggerAction;
        [SerializeField] private InputAction _rightHandTriggerAction;

        [Header("References")]
        [SerializeField] private CollisionStateProvider _collisionStateProvider;
        [SerializeField] private InteractableRingDisplay _ringDisplay;

        /// <summary>
        /// Set false when a trigger press is cancelled and true only on collider exit. This means
        /// one entry allows a single trigger interaction; the hand must leave and re-enter for
        /// another.
        /// </summary>
        private bool _canTriggerInteractionAfterCollisionExit = true;
        private Collider _enteredCollider;

        /// <summary>
        /// None while nothing is tracked. The left and right handlers compare against it, so the
        /// other hand's trigger is ignored.
        /// </summary>
        private BNG.ControllerHand _enteredHand = BNG.ControllerHand.None;
        private bool _hasEnteredCollider;
        private bool _isPerformingTriggerAction;
        /// <summary>
        /// Keeps EndInteraction from running twice. It can be reached from a grip release in
        /// Update, a trigger cancel and a collider exit.
        /// </summary>
        private bool _hasEndedInteraction;
        /// <summary>
        /// Records an exit of the tracked collider while the trigger was held.
        /// OnTriggerActionCanceled then runs the exit once the trigger is released.
        /// </summary>
        private bool _hasExitedDuringTriggerAction;

        private BNG.Grabber _enteredGrabber;
        private VRIFGrabbableCollisionOutline _enteredOutline;
        private VRIFGrabbableCollisionInputPoint _inputPoint;
        private VRIFTrackedDeviceInfo _enteredTrackedDeviceInfo;

        private BNG.HandPose _enteredGrabPointHandPose;
        private BNG.GrabPoint _enteredGrabbableGrabPoint;

        private const BNG.ControllerBinding LEFT_GRIP_BINDING = BNG.ControllerBinding.LeftGrip;
        private const BNG.ControllerBinding RIGHT_GRIP_BINDING = BNG.ControllerBinding.RightGrip;

        private void OnEnable()
        {
            SubscribeToAction(_leftHandTriggerAction, OnLeftHandActionStarted, OnLeftHandActionCanceled);
            SubscribeToAction(_rightHandTriggerAction, OnRightHandActionStarted, OnRightHandActionCanceled);

            _collisionStateProvider.ColliderEntered += OnColliderEntered;
            _collisionStateProvider.ColliderExited += OnColliderExited;
        }

        private void OnDisable()
        {
            UnsubscribeFromAction(_leftHandTriggerAction, OnLeftHandActionStarted, OnLeftHandActionCanceled);
            UnsubscribeFromAction(_rightHandTriggerAction, OnRightHandActionStarted, OnRightHandActionCanceled);

            _collisionStateProvider.ColliderEntered -= OnColliderEntered;
            _collisionStateProvider.ColliderExited -= OnColliderExited;
        }

        private void Update()
        {
            // Performing only happens while a collider is tracked, the trigger is held and the
            // interaction has not already ended.
            if (!_hasEnteredCollider
             || !_isPerformingTriggerAction
             || _hasEndedInteraction) return;

            var inputBridge = BNG.InputBridge.Instance;
            bool leftHandGripValue = inputBridge.GetControllerBindingValue(LEFT_GRIP_BINDING);
            bool rightHandGripValue = inputBridge.GetControllerBindingValue(RIGHT_GRIP_BINDING);

            // Only the grip of the tracked hand matters. For example, with the left hand tracked,
            // releasing the left grip ends the interaction even if the right grip is held.
            if (_enteredHand == BNG.ControllerHand.Left && !leftHandGripValue
             || _enteredHand == BNG.ControllerHand.Right && !rightHandGripValue)
            {
                EndInteraction();
                return;
            }

            // Raised every frame for as long as both trigger and grip stay down.
            OnInteractionPerformed(ParameterInputSource.PHYSICAL);
        }

        private void OnLeftHandActionStarted(InputAction.CallbackContext context)
        {
            if (_enteredHand != BNG.ControllerHand.Left) return;

            OnTriggerActionStarted(context);
        }

        private void OnLeftHandActionCanceled(InputAction.CallbackContext context)
        {
            if (_enteredHand != BNG.ControllerHand.Left) return;

            OnTriggerActionCanceled(context);
        }

        private void OnRightHandActionStarted(InputAction.CallbackContext context)
        {
            if (_enteredHand != BNG.ControllerHand.Right) return;

            OnTriggerActionStarted(context);
        }

        private void OnRightHandActionCanceled(InputAction.CallbackContext context)
        {
            if (_enteredHand != BNG.ControllerHand.Right) return;

            OnTriggerActionCanceled(context);
        }

        private void OnColliderEntered(Collider other)
        {
            // Only one collider is tracked at a time. If the tracked collider enters again while
            // an exit is pending, the pending exit is dropped.
            if (_hasEnteredCollider)
            {
                if (other == _enteredCollider) _hasExitedDuringTriggerAction = false;
                return;
            }

            _inputPoint = other.GetComponent<VRIFGrabbableCollisionInputPoint>();
            if (_inputPoint == null) return;

            var grabbable = _inputPoint.Grabbable;
            if (grabbable == null) return;

            // The grabber's hand side decides which trigger action will be listened to.
            var grabber = _inputPoint.GetGrabber();
            if (grabber == null) return;

            _enteredCollider = other;
            _enteredGrabber = grabber;
            _enteredHand = grabber.HandSide;
            // The closest grab point is captured at entry. Its SelectedHandPose is applied to the
            // controller when the trigger starts.
            _enteredGrabbableGrabPoint = grabbable.GetClosestGrabPoint(grabber).GetComponent<BNG.GrabPoint>();
            _enteredTrackedDeviceInfo = grabber.GetComponentInParent<VRIFTrackedDeviceInfo>();

            // Connecting here keeps the input point's IsBeingUsed in step with this provider's
            // started and ended events.
            _inputPoint.ConnectToInput(this);

            _enteredOutline = _inputPoint.Outline;

            _hasEnteredCollider = true;
            _hasEndedInteraction = false;

            _ringDisplay.Select(true);
        }

        private void OnColliderExited(Collider other)
        {
            if (!_hasEnteredCollider) return;
            if (other != _enteredCollider) return;
            // Leaving mid-press is deferred so the interaction is not torn down while the trigger
            // is still held.
            if (_isPerformingTriggerAction)
            {
                _hasExitedDuringTriggerAction = true;
                return;
            }

            if (!_hasEndedInteraction)
            {
                EndInteraction();
            }

            _enteredGrabber = null;
            // The forced hand pose is cleared before the device reference is dropped.
            _enteredTrackedDeviceInfo.Controller.HandPoseOverride = null;
            _enteredGrabbableGrabPoint = null;
            _enteredHand = BNG.ControllerHand.None;
            _enteredTrackedDeviceInfo = null;

            _inputPoint.DisconnectFromInput(this);
            _inputPoint = null;
            _enteredCollider = null;

            _enteredOutline = null;

            _hasEnteredCollider = false;
            // Leaving the collider is what allows the next trigger interaction.
            _canTriggerInteractionAfterCollisionExit = true;

            _ringDisplay.Select(false);
        }

        private void OnTriggerActionStarted(InputAction.CallbackContext context)
        {
            // A press is ignored when nothing is tracked, or when a trigger has already been used
            // since the last entry.
            if (!_hasEnteredCollider || !_canTriggerInteractionAfterCollisionExit) return;

            _ringDisplay.Interact(true);

            // Suppresses the item's outline so it does not reappear when the release below fires
            // OnRelease.
            _enteredOutline.Enable(false);
            _enteredTrackedDeviceInfo.StartInteraction(TrackedDeviceInteraction.HELD_ITEM_INTERACTION);

            // The hand graphics position and rotation are saved because TryRelease can move them.
            // They are restored afterwards so the hand stays where it was on the item.
            var handsGraphicsRotation = _enteredGrabber.HandsGraphics.rotation;
            var handsGraphicsPosition = _enteredGrabber.HandsGraphics.position;

            _enteredGrabber.TryRelease();

            _enteredGrabber.HandsGraphics.rotation = handsGraphicsRotation;
            _enteredGrabber.HandsGraphics.position = handsGraphicsPosition;

            // Forces the hand pose of the grab point chosen at entry, so the hand keeps gripping
            // the item while the item is not actually held.
            _enteredTrackedDeviceInfo.Controller.HandPoseOverride = _enteredGrabbableGrabPoint.SelectedHandPose;
            _enteredTrackedDeviceInfo.Controller.UpdateCurrentHandPose();

            OnInteractionStarted(ParameterInputSource.PHYSICAL);

            // Set last, so Update begins raising Performed only after Started has been raised.
            _isPerformingTriggerAction = true;
        }

        private void OnTriggerActionCanceled(InputAction.CallbackContext context)
        {
            if (!_hasEnteredCollider) return;

            if (!_hasEndedInteraction)
            {
                EndInteraction();
            }

            _isPerformingTriggerAction = false;
            // Blocks another trigger press until the collider has been exited.
            _canTriggerInteractionAfterCollisionExit = false;

            // Runs the exit that was deferred while the trigger was held. The flag is cleared
            // first so the exit takes its normal path instead of deferring again.
            if (_hasExitedDuringTriggerAction)
            {
                _hasExitedDuringTriggerAction = false;
                OnColliderExited(_enteredCollider);
            }
        }

        /// <summary>
        /// Reverses OnTriggerActionStarted: the ring leaves its interacting state, the outline is
        /// allowed again, device interaction stops and the item is grabbed again before Ended is
        /// raised.
        /// </summary>
        private void EndInteraction()
        {
            _ringDisplay.Interact(false);

            _enteredOutline.Enable(true);
            _enteredTrackedDeviceInfo.StopInteraction();
            _enteredGrabber.TryGrab();

            OnInteractionEnded(ParameterInputSource.PHYSICAL);

            _hasEndedInteraction = true;
        }

        private void SubscribeToAction(InputAction action,
                                       Action<InputAction.CallbackContext> started,
                                       Action<InputAction.CallbackContext> canceled)
        {
            if (action == null)
            {
                Debug.LogWarning("Action is null. Please assign a valid InputAction.");
                return;
            }

            // The action is enabled here and disabled in UnsubscribeFromAction, tying its lifetime
            // to this component's enabled state.
            action.Enable();
            action.started += started;
            action.canceled += canceled;
        }

        private void UnsubscribeFromAction(InputAction action,
                                           Action<InputAction.CallbackContext> started,
                                           Action<InputAction.CallbackContext> canceled)
        {
            if (action == null)
            {
                Debug.LogWarning("Action of is null. Please assign a valid InputAction.");
                return;
            }

            action.started -= started;
            action.canceled -= canceled;
            action.Disable();
        }

        /// <summary>
        /// Changes only the ring display. Ended deselects, Started selects and shows interacting,
        /// and any other state leaves the display as it is.
        /// </summary>
        public override void OverrideState(XRInteractionState newValue)
        {
            switch (newValue)
            {
                case XRInteractionState.Ended:
                {
                    _ringDisplay.Select(false);
                    break;
                }
                case XRInteractionState.Started:
                {
                    _ringDisplay.Select(true);
                    _ringDisplay.Interact(true);
                    break;
                }
            }
        }
    }
}
