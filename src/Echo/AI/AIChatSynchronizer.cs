using System.Text;
using Echo.Networking;
using ExitGames.Client.Photon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using UnityEngine;

namespace Echo.AI
{
    /// <summary>
    /// Synchronizes the chat with AI characters between the clients of a session: posted messages, loading messages
    /// and their cancellation are sent to the others as chat message events and shown on their message boards.
    /// </summary>
    public class AIChatSynchronizer : MonoBehaviour, IChatSynchronizer
    {
        private const string POST = "post";
        private const string LOAD = "load";
        private const string CANCEL_LOAD = "cancel_load";

        private IAIChatMessageBoard _messageBoard;

        public void Initialize(IAIChatMessageBoard messageBoard)
        {
            DeInitialize();

            _messageBoard = messageBoard;
            PhotonNetwork.NetworkingClient.EventReceived += OnNetworkEvent;
        }

        public void DeInitialize()
        {
            if (_messageBoard == null)
            {
                return;
            }

            PhotonNetwork.NetworkingClient.EventReceived -= OnNetworkEvent;
            _messageBoard = null;
        }

        public void PostMessage(ChatUser from, ChatUser to, string message)
        {
            RaiseChatMessage(POST, from, to, message);
        }

        public void LoadMessage(ChatUser ai, ChatUser player)
        {
            RaiseChatMessage(LOAD, ai, player, null);
        }

        public void CancelMessageLoad(ChatUser ai)
        {
            RaiseChatMessage(CANCEL_LOAD, ai, null, null);
        }

        private static void RaiseChatMessage(string type, ChatUser from, ChatUser to, string message)
        {
            if (!PhotonNetwork.InRoom)
            {
                return;
            }

            var messageInfo = new JObject
            {
                ["type"] = type,
                ["from"] = ToJson(from),
                ["to"] = ToJson(to),
                ["message"] = message
            };

            EchoNetwork.RaiseChatMessage(messageInfo.ToString(Formatting.None));
        }

        private void OnNetworkEvent(EventData data)
        {
            if (data.Code != (byte)MultiplayerEvent.CHAT_MESSAGE || _messageBoard == null)
            {
                return;
            }

            JObject messageInfo = JObject.Parse(Encoding.UTF8.GetString((byte[])data.CustomData));
            ChatUser from = FromJson(messageInfo["from"]);
            ChatUser to = FromJson(messageInfo["to"]);

            switch (messageInfo["type"]?.ToString())
            {
                case POST:
                    _messageBoard.PostMessage(from, to, messageInfo["message"]?.ToString(), false);
                    break;
                case LOAD:
                    _messageBoard.LoadMessage(from, to, false);
                    break;
                case CANCEL_LOAD:
                    _messageBoard.CancelMessageLoad(from, false);
                    break;
            }
        }

        private static JToken ToJson(ChatUser user)
        {
            if (user == null)
            {
                return JValue.CreateNull();
            }

            return new JObject
            {
                ["name"] = user.userName,
                ["type"] = (int)user.type,
                ["color"] = ColorUtility.ToHtmlStringRGBA(user.textColor)
            };
        }

        private static ChatUser FromJson(JToken json)
        {
            if (json == null || json.Type != JTokenType.Object)
            {
                return null;
            }

            var user = new ChatUser
            {
                userName = json["name"]?.ToString(),
                type = (ChatUserType)(int)json["type"]
            };

            if (ColorUtility.TryParseHtmlString("#" + json["color"], out Color color))
            {
                user.textColor = color;
            }

            return user;
        }
    }
}
