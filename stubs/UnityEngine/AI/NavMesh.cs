// Stand-in for UnityEngine.AI (NavMeshAgent, NavMesh, NavMeshTriangulation): the stand-in has no NavMesh; an agent keeps its values and nothing moves.
using System;

namespace UnityEngine.AI
{
    public struct NavMeshTriangulation
    {
        public Vector3[] vertices;
        public int[] indices;
    }

    public static class NavMesh
    {
        /// <summary>No NavMesh is baked in the stand-in: the triangulation is empty.</summary>
        public static NavMeshTriangulation CalculateTriangulation() => new NavMeshTriangulation
        {
            vertices = Array.Empty<Vector3>(),
            indices = Array.Empty<int>()
        };
    }

    public class NavMeshAgent : Behaviour
    {
        private bool _updatePosition = true;
        private Movement _movement;

        /// <summary>
        /// Whether the agent stands on a NavMesh. The stand-in has none, so an agent is off it (false); stand-in only setter:
        /// a run may place the agent on one.
        /// </summary>
        public bool isOnNavMesh { get; set; }

        public float speed { get; set; } = 3.5f;

        public float stoppingDistance { get; set; }

        public float baseOffset { get; set; }

        public bool updateRotation { get; set; } = true;

        /// <summary>Nothing moves the agent: its velocity is zero.</summary>
        public Vector3 velocity => Vector3.zero;

        /// <summary>Paths are found at once (nothing is pending).</summary>
        public bool pathPending => false;

        public bool hasPath => State.destination.HasValue;

        /// <summary>The straight-line distance from the agent to its destination while it has a path (nothing moves it), else 0.</summary>
        public float remainingDistance => hasPath ? Vector3.Distance(nextPosition, destination) : 0f;

        /// <summary>The destination set last, or the agent's position when none was.</summary>
        public Vector3 destination => State.destination ?? transform.position;

        public bool updatePosition
        {
            get => _updatePosition;
            set
            {
                if (value == _updatePosition)
                {
                    return;
                }

                Movement state = State;
                if (value)
                {
                    if (state.nextPosition.HasValue)
                    {
                        transform.position = state.nextPosition.Value;
                    }
                }
                else
                {
                    state.nextPosition = transform.position;
                }

                _updatePosition = value;
            }
        }

        /// <summary>The simulated position: the transform's while updatePosition holds, else the agent's own (which starts where the transform was).</summary>
        public Vector3 nextPosition
        {
            get => _updatePosition ? transform.position : State.nextPosition ?? transform.position;
            set
            {
                if (_updatePosition)
                {
                    transform.position = value;
                }
                else
                {
                    State.nextPosition = value;
                }
            }
        }

        /// <summary>Sets the destination and gives the agent a path to it; fails (false) when the agent is not on a NavMesh.</summary>
        public bool SetDestination(Vector3 target)
        {
            if (!isActiveAndEnabled || !isOnNavMesh)
            {
                Debug.LogError("\"SetDestination\" can only be called on an active agent that has been placed on a NavMesh.");
                return false;
            }

            State.destination = target;
            return true;
        }

        /// <summary>The path state of this agent (Instantiate copies fields, so a copy that still holds its original's starts afresh).</summary>
        private Movement State => _movement != null && _movement.owner == GetInstanceID() ? _movement : _movement = new Movement(GetInstanceID());

        private sealed class Movement
        {
            public readonly int owner;
            public Vector3? destination;
            public Vector3? nextPosition;

            public Movement(int owner)
            {
                this.owner = owner;
            }
        }
    }
}
