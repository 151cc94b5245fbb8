/*
 * Extends the character's action handling to a Photon room. Actions from a response are matched by
 * name: point and explain run directly, while highlight is sent out with EchoNetwork.RaiseAIAction
 * and this view's ID. Each client listens for Photon events with code 23, skips those aimed at
 * other view IDs, reads the JSON action and runs highlight actions from it.
 */
using System.Text;
using Echo.Networking;
using ExitGames.Client.Photon;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Player = Photon.Realtime.Player;

namespace Echo.AI
{
    public class AIMultiplayerActionBehaviour : AIActionBehaviour, IAIMultiplayerBehaviour
    {
        private const byte RaiseAIActionEventCode = 23;

        private PhotonView _photonView;

        protected override void Awake()
        {
            base.Awake();

            _photonView = GetComponent<PhotonView>();
            // Subscribed in Awake, so events are heard whether or not this client owns the view.
            PhotonNetwork.NetworkingClient.EventReceived += OnMultiplayerEventReceived;
        }

        public void OnOwnerChanged(Player newOwner, Player previousOwner)
        {
            // A client that takes ownership clears any pointing pose left set from before.
            if (newOwner.IsLocal && _animator.GetBool(PointAnimationId))
            {
                _animator.SetBool(PointAnimationId, false);
            }
        }

        public bool CanBeTakenOverForConversation() => !IsBusy;

        protected override void OnResponseActionProcessed(AICharacterAction action)
        {
            // The name is upper-cased before parsing, so "point" and "Point" both map to POINT.
            // Names that don't parse are logged and dropped.
            string actionName = action.action.ToUpper();

            if (!System.Enum.TryParse(typeof(AICharacterActionType), actionName, out object actionType))
            {
                Debug.LogError($"Failed to parse action {action.action}.");
                return;
            }

            switch ((AICharacterActionType)actionType)
            {
                case AICharacterActionType.POINT:
                    OnPointActionProcessed(action);
                    break;
                case AICharacterActionType.HIGHLIGHT:
                    // Highlight does not run here; it runs when the network event arrives, in
                    // OnMultiplayerAIActionEventReceived.
                    EchoNetwork.RaiseAIAction(_photonView.ViewID, action);
                    break;
                case AICharacterActionType.EXPLAIN:
                    OnExplainActionProcessed(action);
                    break;
            }
        }

        private void OnMultiplayerAIActionEventReceived(AICharacterAction action)
        {
            string actionName = action.action.ToUpper();

            if (!System.Enum.TryParse(typeof(AICharacterActionType), actionName, out object actionType))
            {
                Debug.LogError($"Failed to parse action {action.action}.");
                return;
            }

            // Only highlight is acted on from the network; other action types arriving this way
            // are ignored.
            if ((AICharacterActionType)actionType == AICharacterActionType.HIGHLIGHT)
            {
                OnHighlightActionProcessed(action);
            }
        }

        private void OnMultiplayerEventReceived(EventData eventData)
        {
            if (eventData.Code != RaiseAIActionEventCode)
                return;

            // The payload is read as [target view ID, UTF-8 JSON bytes of the action]. Events for
            // another view return before the bytes are decoded.
            object[] data = (object[])eventData.CustomData;
            int targetViewId = (int)data[0];
            if (_photonView.ViewID != targetViewId)
                return;

            byte[] actionBytes = (byte[])data[1];
            AICharacterAction action = JsonConvert.DeserializeObject<AICharacterAction>(Encoding.UTF8.GetString(actionBytes));
            OnMultiplayerAIActionEventReceived(action);
        }
    }
}
