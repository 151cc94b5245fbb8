using CrazyMinnow.SALSA;
using UnityEngine;
using UnityEngine.AI;

namespace Echo.AI
{
    // This script requires the GameObject to have an Animator component
    [RequireComponent(typeof(Animator))]
    public class AICharacterLocomotion : MonoBehaviour
    {
        /// <summary>
        /// Fetched from the parent, so the agent can sit on a parent object while the Animator sits
        /// on this one; _agentTransform is what OnAnimatorMove moves.
        /// </summary>
        private NavMeshAgent _agent;

        // Private fields
        private Transform _agentTransform;
        private Animator _animator;
        private Eyes _salsaEyes;
        private Vector2 _velocity;
        private Vector2 _smoothDeltaPosition;
        private Vector2 _filteredVelocity; // Filtered velocity
        private Vector2 _velocitySmoothingVelocity;

        private bool _isMoving;

        private float _velocitySmoothingTime = 0.1f;
        private GameObject _lookTargetObject;
        private Vector3 _previousDestination;

        #region Unity Methods

        // Unity Awake function
        private void Awake()
        {
            // Get references
            _agent = GetComponentInParent<NavMeshAgent>();
            _animator = GetComponent<Animator>();
            _salsaEyes = GetComponent<Eyes>();
            _agentTransform = _agent.transform;

            // Don't update the position from the animation, instead update the animation using the position of the NavMeshAgent
            _animator.applyRootMotion = true;
            // The agent only simulates nextPosition here; the transform is moved by root motion in
            // OnAnimatorMove, which then writes the result back to the agent.
            _agent.updatePosition = false;
            _agent.updateRotation = true;
        }

        // Unity Update function
        // Run every frame
        private void Update()
        {
            // Skip this frame if not on nav mesh
            if (!_agent.isOnNavMesh)
            {
                return;
            }

            // Set the animator properties to match the agent
            SyncAnimatorAndAgent();

            // Look towards the destination
            LookAtTarget();
        }

        #endregion

        #region Animations

        private void SyncAnimatorAndAgent()
        {
            // Gap between where the agent wants to be this frame and where the animated body
            // actually is.
            Vector3 worldDeltaPosition = _agent.nextPosition - transform.position;

            // Map 'worldDeltaPosition' to local space
            var dx = Vector3.Dot(transform.right, worldDeltaPosition);
            var dy = Vector3.Dot(transform.forward, worldDeltaPosition);
            var deltaPosition = new Vector2(dx, dy);

            // Update velocity
            _velocity = deltaPosition / Time.deltaTime;

            // Damps frame-to-frame jitter over about 0.1 s before it drives the blend parameters.
            _filteredVelocity = Vector2.SmoothDamp(_filteredVelocity, _velocity, ref _velocitySmoothingVelocity, _velocitySmoothingTime);

            float agentSpeed = _agent.speed; // Get the NavMeshAgent's speed
            // With speed 3.5 and a filtered forward value of 1.75 this gives 0.5; backward motion
            // is clamped to 0 and turn to the range -1 to 1.
            var normalizedForward = Mathf.Clamp(_filteredVelocity.y / agentSpeed, 0f, 1f);
            var normalizedTurn = Mathf.Clamp(_filteredVelocity.x / agentSpeed, -1f, 1f);

            // Update animation parameters
            _isMoving = _filteredVelocity.magnitude > 0.5f && _agent.remainingDistance > _agent.stoppingDistance;
            // These parameter names must match the Animator controller.
            _animator.SetBool("Move", _isMoving);
            _animator.SetFloat("Forward", normalizedForward);
            _animator.SetFloat("Turn", normalizedTurn);
        }

        #endregion

        #region Look

        private void LookAtTarget()
        {
            // Create a temporary look target object if not yet set
            if (_lookTargetObject == null)
            {
                // Created once, then reused every frame; it has no parent, so it stays in world
                // space.
                _lookTargetObject = new GameObject("LookTargetObject_" + gameObject.name);
            }

            // Check if the destination has changed and the agent still has distance to cover
            if (_agent.destination != _previousDestination && _agent.remainingDistance > _agent.stoppingDistance)
            {
                Vector3 destination = _agent.destination;
                Vector3 selfPosition = transform.position;

                // Calculate the direction towards the destination
                Vector3 destinationNormal = (destination - selfPosition).normalized;

                // Introduce a new distance parameter for the offset from the destination
                float offsetDistance = 0.5f; // Adjust this value as needed
                // Subtracting this negative offset puts the point 0.5 beyond the destination along
                // the travel line; heading +x to (4,0,0) gives x = 4.5.
                Vector3 destinationOffset = -destinationNormal * offsetDistance;

                // Keeps the gaze level at eye height; needs a humanoid Animator with a LeftEye
                // bone.
                float destinationHeight = _animator.GetBoneTransform(HumanBodyBones.LeftEye).position.y;
                Vector3 endPosition = new Vector3(destination.x - destinationOffset.x, destinationHeight, destination.z - destinationOffset.z);

                // Update the position of the eye target object to the calculated position
                _lookTargetObject.transform.position = endPosition;
                // Point the eyes at the look target object
                _salsaEyes.lookTarget = _lookTargetObject.transform;

                // Store the new destination as the previous destination for the next frame
                _previousDestination = _agent.destination;
            }
        }
        #endregion

        #region Agent Animations

        // OnAnimatorMove is a built-in Unity function for moving the animator's transform.
        // It is called after the animator's state has been updated.
        private void OnAnimatorMove()
        {
            // Get the position from the animator's rootPosition
            Vector3 rootPosition = _animator.rootPosition;

            // Set the Y component of rootPosition to be the same as the agent's nextPosition
            // This effectively keeps the Y position consistent with the NavMesh
            rootPosition.y = _agent.nextPosition.y;

            // Update the transform position to the calculated rootPosition
            _agentTransform.position = rootPosition;

            // Set the transform's rotation via the agent's transform rotation
            _agentTransform.rotation = _agent.transform.rotation;

            // Update the agent's nextPosition to keep it in sync with the animator
            _agent.nextPosition = rootPosition;
        }

        #endregion
    }
}
