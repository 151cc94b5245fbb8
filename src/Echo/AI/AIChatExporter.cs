using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.AI
{
    /// <summary>
    /// Exports the conversations of a play-through with AI characters as JSON, so they can be uploaded with it.
    /// The conversations are backed up in the player preferences when the chat is cleaned before they were exported
    /// (e.g. when the player lost the connection), and that backup is exported when no new messages were exchanged.
    /// </summary>
    public class AIChatExporter : MonoBehaviour, IChatExporter
    {
        private const string BACKUP_KEY = "AIChatExportBackup";

        private UserInOrganization _user;
        private Dictionary<ChatUser, List<ChatMessage>> _messages;

        public bool HasBackupData => !string.IsNullOrEmpty(PlayerPrefs.GetString(BACKUP_KEY, string.Empty));

        public void Initialize(UserInOrganization user, Dictionary<ChatUser, List<ChatMessage>> messages)
        {
            _user = user;
            _messages = messages;
        }

        public void DeInitialize()
        {
            _user = null;
            _messages = null;
        }

        public void CreateBackup()
        {
            JArray conversations = GetConversations();
            if (conversations.Count == 0)
            {
                return;
            }

            Debug.Log($"[{nameof(AIChatExporter)}] Backing up {conversations.Count} conversation(s) with AI characters.");
            PlayerPrefs.SetString(BACKUP_KEY, conversations.ToString(Formatting.None));
            PlayerPrefs.Save();
        }

        public string Export(string playThroughIdentifier)
        {
            JArray conversations = GetConversations();
            if (conversations.Count == 0 && HasBackupData)
            {
                conversations = JArray.Parse(PlayerPrefs.GetString(BACKUP_KEY));
            }

            PlayerPrefs.DeleteKey(BACKUP_KEY);

            if (conversations.Count == 0)
            {
                return null;
            }

            var export = new JObject
            {
                ["playthrough_identifier"] = playThroughIdentifier,
                ["recorder"] = _user?.name,
                ["conversations"] = conversations
            };

            return export.ToString(Formatting.None);
        }

        private JArray GetConversations()
        {
            var conversations = new JArray();
            if (_messages == null)
            {
                return conversations;
            }

            foreach (KeyValuePair<ChatUser, List<ChatMessage>> conversation in _messages.Where(pair => pair.Value.Count > 0))
            {
                var messages = new JArray();
                foreach (ChatMessage message in conversation.Value)
                {
                    messages.Add(new JObject
                    {
                        ["user"] = message.user.userName,
                        ["role"] = message.user.type == ChatUserType.AI ? "assistant" : "user",
                        ["text"] = message.text
                    });
                }

                conversations.Add(new JObject
                {
                    ["character"] = conversation.Key.userName,
                    ["messages"] = messages
                });
            }

            return conversations;
        }
    }
}
