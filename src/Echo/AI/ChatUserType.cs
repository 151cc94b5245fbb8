/*
 * Who a chat user is: the player or the AI.
 */
using UnityEngine;

namespace Echo.AI
{
    public enum ChatUserType
    {
        [InspectorName("Player")]
        PLAYER,
        [InspectorName("AI")]
        AI
    }
}
