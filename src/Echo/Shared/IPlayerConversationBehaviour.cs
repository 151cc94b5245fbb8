using UnityEngine;

namespace Echo.Shared
{
    /// <summary>
    /// The player's side of a conversation with an AI character.
    /// </summary>
    public interface IPlayerConversationBehaviour
    {
        /// <summary>
        /// Where the player's eyes are; AI characters look at it while conversing.
        /// </summary>
        Transform EyesTransform { get; }

        /// <summary>
        /// Whether the player is typing in the chat input field.
        /// </summary>
        bool IsInputtingText { get; }
    }
}
