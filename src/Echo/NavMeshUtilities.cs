/*
 * Reports arrival when no path is being computed, remaining distance is within stopping distance,
 * and the agent either has no path or has stopped moving.
 */
using UnityEngine;
using UnityEngine.AI;

namespace Echo
{
    public static class NavMeshUtilities
    {
        public static bool ReachedDestination(this NavMeshAgent agent)
        {
            if (!agent.pathPending && agent.remainingDistance <= agent.stoppingDistance)
            {
                if (!agent.hasPath || agent.velocity.sqrMagnitude == 0f)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
