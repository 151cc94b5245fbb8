using System;
using Echo.Shared;
using Echo.Shared.Player;
using UnityEngine;

namespace Echo.Scenario
{
    /// <summary>
    /// A position in the scenario scene that the player can walk to.
    /// </summary>
    public class ScenarioWalkNode : MonoBehaviour
    {
        /// <summary>
        /// Raised when the player starts moving to this node.
        /// </summary>
        public event Action PlayerStartedMove;

        /// <summary>
        /// Moves the local player to this node (called when the node is clicked).
        /// </summary>
        public void Walk()
        {
            PlayerStartedMove?.Invoke();
            TaggedGameObjects.Player.GetComponent<IPlayerController>().SetPositionAndRotation(transform.position, transform.rotation);
        }
    }
}
