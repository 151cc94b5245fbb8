using System;
using UnityEngine;

namespace Echo.AI
{
    /// <summary>
    /// A participant of the AI chat: the player or an AI character. Users with the same name and type are the same user,
    /// also when they come from another client.
    /// </summary>
    [Serializable]
    public class ChatUser : IEquatable<ChatUser>
    {
        public string userName;
        public Color textColor = Color.white;
        public ChatUserType type;

        public static ChatUser AI(string name)
        {
            return new ChatUser { userName = name, type = ChatUserType.AI };
        }

        public static ChatUser Player(string name)
        {
            return new ChatUser { userName = name, type = ChatUserType.PLAYER };
        }

        public bool Equals(ChatUser other)
        {
            return other is not null && userName == other.userName && type == other.type;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ChatUser);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(userName, type);
        }

        public static bool operator ==(ChatUser left, ChatUser right)
        {
            return left is null ? right is null : left.Equals(right);
        }

        public static bool operator !=(ChatUser left, ChatUser right)
        {
            return !(left == right);
        }

        public override string ToString()
        {
            return $"{userName} ({type})";
        }
    }
}
