/*
 * Makes an object follow one point of the player (head, either hand or body) while a boolean
 * parameter is true, and returns it to its starting pose when the value is false.
 * OnChangeStateRequest looks up the player controller on first use, then picks or clears the
 * target transform and shows or hides the equipment. While a target is set, LateUpdate copies the
 * target's pose every frame. DetachFromPlayer restores the snapshot taken in Awake, so Awake must
 * run before the first state change. The JSON description lists the default boolean values as this
 * parameter's enum values.
 */
using System;
using Echo.Shared;
using Echo.Shared.Player;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    public class ParameterEquipment : ParameterComponent<BooleanInstance>
    {
        /// <summary>
        /// Inspector choice of the player proxy transform to follow; AttachToPlayer maps each value
        /// to one proxy transform.
        /// </summary>
        private enum AttachmentTarget
        {
            [InspectorName("Head")]
            HEAD,
            [InspectorName("Left Hand")]
            LEFT_HAND,
            [InspectorName("Right Hand")]
            RIGHT_HAND,
            [InspectorName("Body")]
            BODY
        }

        /// <summary>
        /// Snapshot of local position, Euler angles and scale, used to put the equipment back where
        /// it started when it is detached.
        /// </summary>
        private readonly struct TransformState
        {
            private readonly Vector3 _localPosition;
            private readonly Vector3 _localEulerAngles;
            private readonly Vector3 _localScale;

            public TransformState(Transform transform)
            {
                _localPosition = transform.localPosition;
                _localEulerAngles = transform.localEulerAngles;
                _localScale = transform.localScale;
            }

            public void ApplyTo(Transform transform)
            {
                transform.localPosition = _localPosition;
                transform.localEulerAngles = _localEulerAngles;
                transform.localScale = _localScale;
            }
        }

        [Header("Graphic Values")]
        [SerializeField]
        private Transform _equipmentTransform;
        [SerializeField]
        private AttachmentTarget _target;

        private IPlayerController _playerController;
        private Transform _targetTransform;
        /// <summary>
        /// Captured once in Awake, so each detach returns the equipment to the pose it had when the
        /// scene loaded, not to its last attached pose.
        /// </summary>
        private TransformState _initialState;

        private void Awake()
        {
            // Falls back to this component's own transform when no equipment transform is assigned
            // in the inspector.
            if (_equipmentTransform == null)
            {
                _equipmentTransform = transform;
            }
            _initialState = new TransformState(_equipmentTransform);
        }

        /// <summary>
        /// Runs in LateUpdate so the copy sees the target after the frame's Update calls have moved
        /// it.
        /// </summary>
        private void LateUpdate()
        {
            // Nothing is followed while the value is false, even if a target transform is still
            // set.
            if (!Instance.currentValue)
            {
                return;
            }
            if (_targetTransform == null)
            {
                return;
            }
            // Position and rotation are copied in world space, but scale is copied local to local,
            // so the result also depends on the scales of both parents.
            _equipmentTransform.position = _targetTransform.position;
            _equipmentTransform.rotation = _targetTransform.rotation;
            _equipmentTransform.localScale = _targetTransform.localScale;
        }

        public override void OnChangeStateRequest(ParameterStateChange change)
        {
            // Without a player controller the state change is dropped, and the visibility is not
            // updated either.
            if (!InitializePlayerController())
            {
                return;
            }
            if (Instance.currentValue)
            {
                AttachToPlayer();
            }
            else
            {
                DetachFromPlayer();
            }
            // This runs after DetachFromPlayer, so the starting pose is restored before the object
            // is hidden.
            _equipmentTransform.gameObject.SetActive(Instance.currentValue);
        }

        public override void AddFieldsToJson(JObject json)
        {
            base.AddFieldsToJson(json);

            foreach (string enumValue in ParameterEnumValues.DEFAULT_BOOLEAN_VALUES)
            {
                AddEnumValueToJson(json, enumValue);
            }
        }

        private void AttachToPlayer()
        {
            switch (_target)
            {
                case AttachmentTarget.HEAD:
                    _targetTransform = _playerController.Proxy.Head;
                    break;
                case AttachmentTarget.LEFT_HAND:
                    _targetTransform = _playerController.Proxy.LeftHand;
                    break;
                case AttachmentTarget.RIGHT_HAND:
                    _targetTransform = _playerController.Proxy.RightHand;
                    break;
                case AttachmentTarget.BODY:
                    _targetTransform = _playerController.Proxy.Body;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void DetachFromPlayer()
        {
            _initialState.ApplyTo(_equipmentTransform);
            // Clearing the target makes LateUpdate stop following.
            _targetTransform = null;
        }

        private bool InitializePlayerController()
        {
            if (_playerController != null)
            {
                return true;
            }
            // The search includes inactive children of the tagged player object. A successful
            // result is cached, so later calls return early.
            _playerController = TaggedGameObjects.Player.GetComponentInChildren<IPlayerController>(true);
            if (_playerController == null)
            {
                // The field stays null here, so the lookup is tried again on the next state
                // change.
                Debug.LogWarning($"Could not find player controller on {Instance.Controller}.");
            }
            return _playerController != null;
        }
    }
}
