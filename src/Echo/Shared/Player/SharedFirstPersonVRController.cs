/*
 * VR first-person player controller that records its spawn pose, tracks which hand's fingertip is
 * touching something, and moves the rig through its CharacterController. Each fingertip
 * CollisionStateProvider reports to its own handler, and both handlers write one shared field, so
 * the hand reported is the one whose fingertip most recently began colliding. Scenario reload
 * teleports the rig back to the pose recorded in Start, raised by a fixed offset.
 */
using Echo.Scenario;
using Echo.Shared.VR;
using UnityEngine;
using UnityEngine.Serialization;

namespace Echo.Shared.Player
{
    public class SharedFirstPersonVRController : SharedPlayerController, IVRPlayerController, IPlayerController
    {
        #region Serialized Fields

        [Header("Body Parts")]
        [SerializeField] private Camera _mainCamera;

        [SerializeField] private GameObject _leftHandObject;
        [SerializeField] private GameObject _rightHandObject;

        [Header("Collision")]
        [SerializeField] private CollisionStateProvider _leftFingerCollision;
        [SerializeField] private CollisionStateProvider _rightFingerCollision;
        
        [Header("Interaction")]
        [SerializeField] private VRUIPointer _uiPointer;

        #endregion

        #region Private Fields

        /// <summary>
        /// Fetched in Start, so SetPositionAndRotation and ResetFromScenarioReload need Start to
        /// have run first.
        /// </summary>
        private CharacterController _characterController;
        
        /// <summary>
        /// Hand whose fingertip last reported Colliding; empty when none is touching.
        /// </summary>
        private Optional<GameObject> _collidingHandObject;

        private Vector3 _startPosition;
        private Quaternion _startRotation;
        
        #endregion
        
        /// <summary>
        /// Added to the spawn height in Start, e.g. a transform at y = 0 respawns at y = 1.1.
        /// </summary>
        public const float REQUIRED_VERTICAL_OFFSET = 1.1f;
        
        public Camera PlayerCamera => _mainCamera;

        #region Unity Methods

        private void Start()
        {
            _startPosition = transform.position;
            _startPosition.y += REQUIRED_VERTICAL_OFFSET;
            _startRotation = transform.rotation;    
            
            _leftFingerCollision.CollisionStateChanged
                .AddListener(OnLeftFingerCollisionStateChanged);
            
            _rightFingerCollision.CollisionStateChanged
                .AddListener(OnRightFingerCollisionStateChanged);

            _characterController = GetComponent<CharacterController>();
        }

        #endregion

        #region Interactions

        public Camera InteractionCamera { get; set; }

        public GameObject GetCollidingHandObject()
        {
            // Turns the empty Optional into null for callers.
            if (!_collidingHandObject.HasValue)
            {
                return null;
            }
            
            return _collidingHandObject.Value;
        }
        
        public VRUIPointer GetUIPointer()
        {
            return _uiPointer;
        }

        #endregion

        #region General

        private void OnRightFingerCollisionStateChanged(CollisionState newState)
        {
            switch (newState)
            {
                case CollisionState.Colliding:
                    _collidingHandObject = _rightHandObject;
                    break;
                // Either hand ending contact clears the field even if the other hand is still
                // touching, and contact by the other hand overwrites it.
                case CollisionState.None when _collidingHandObject.HasValue:
                    _collidingHandObject = Optional<GameObject>.None();
                    break;
            }
        }

        private void OnLeftFingerCollisionStateChanged(CollisionState newState)
        {
            switch (newState)
            {
                case CollisionState.Colliding:
                    _collidingHandObject = _leftHandObject;
                    break;
                // Same rule as the right hand.
                case CollisionState.None when _collidingHandObject.HasValue:
                    _collidingHandObject = Optional<GameObject>.None();
                    break;
            }
        }

        /// <summary>
        /// Sets the position and rotation of the player.
        /// </summary>
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            // An enabled CharacterController can override a directly assigned transform, so it is
            // disabled for the move and re-enabled afterwards; if it was already disabled, the
            // transform is set directly and it stays disabled.
            if (_characterController.enabled)
            {
                _characterController.enabled = false;
                _characterController.transform.position = position;
                _characterController.transform.rotation = rotation;
                _characterController.enabled = true;
            }
            else
            {
                _characterController.transform.position = position;
                _characterController.transform.rotation = rotation;
            }
        }

        public void ResetFromScenarioReload()
        {
            SetPositionAndRotation(_startPosition, _startRotation);
        }

        public void EnableCollision(bool value)
        {
            // Only colliders on active objects are reached, because GetComponentsInChildren is
            // called without includeInactive.
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                c.enabled = value;
            }
        }

        #endregion
    }
}
