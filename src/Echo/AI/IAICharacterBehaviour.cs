/*
 * Contract for a character behaviour: set up with a skin object, then told when a conversation
 * starts and ends, and when it stops.
 */
using Echo.Shared;
using UnityEngine;

namespace Echo.AI
{
    public interface IAICharacterBehaviour
    {
        bool IsBusy { get; }
        bool IsInitializing { get; }

        void OnInitialize(GameObject skin);
        void OnConversationStart(IPlayerConversationBehaviour player);
        void OnConversationEnd();
        void OnStopBehaviour();
    }
}
