/*
 * Lets an AI character react to Photon ownership changes and report whether it can be taken over.
 */
using Photon.Realtime;

namespace Echo.AI
{
    public interface IAIMultiplayerBehaviour
    {
        void OnOwnerChanged(Player newOwner, Player previousOwner);
        bool CanBeTakenOverForConversation();
    }
}
