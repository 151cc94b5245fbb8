using System;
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
    }
}
