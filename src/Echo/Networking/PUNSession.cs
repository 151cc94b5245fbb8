using System;
using Photon.Pun;
using Photon.Realtime;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Echo.Networking
{
    /// <summary>
    /// Reads and writes the custom properties of the session's room and players. The guide is the room's first player.
    /// </summary>
    public static class PUNSession
    {
        private const int GUIDE_ACTOR_NUMBER = 1;
        private const string USER_ID_PROPERTY = "UserId";

        /// <summary>
        /// The player's name; players without one (guests) are named after their number, as their voices are.
        /// </summary>
        public static string GetUsername(Player player)
        {
            if (!string.IsNullOrEmpty(player.NickName))
            {
                return player.NickName;
            }

            return $"Explorer ({player.ActorNumber - 1})";
        }

        /// <summary>
        /// Whether the player joined without signing in, so without a user id.
        /// </summary>
        public static bool IsGuest(Player player)
        {
            return !player.CustomProperties.TryGetValue(USER_ID_PROPERTY, out object userId) || string.IsNullOrEmpty(userId as string);
        }

        public static T GetRoomProperty<T>(string key)
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null)
            {
                return default;
            }

            return GetValue<T>(room.CustomProperties, key, out T value) ? value : default;
        }

        public static T GetProperty<T>(RoomInfo room, string key)
        {
            return GetValue<T>(room.CustomProperties, key, out T value) ? value : default;
        }

        public static void SetRoomProperty(string key, object value)
        {
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [key] = value });
        }

        public static bool TryGetGuideProperty<T>(string key, out T value)
        {
            Player guide = GetGuide();
            if (guide == null)
            {
                value = default;
                return false;
            }

            return GetValue(guide.CustomProperties, key, out value);
        }

        public static bool TryGetProperty<T>(Player player, string key, out T value)
        {
            return GetValue(player.CustomProperties, key, out value);
        }

        public static void SetGuideProperty(string key, object value)
        {
            Player guide = GetGuide();
            if (guide == null)
            {
                return;
            }

            guide.SetCustomProperties(new Hashtable { [key] = value });
        }

        public static void SetIntValue(Player player, string key, int value, bool forceUpdate)
        {
            SetValue(player, key, value, forceUpdate);
        }

        public static void SetStringValue(Player player, string key, string value, bool forceUpdate)
        {
            SetValue(player, key, value, forceUpdate);
        }

        public static void SetBoolValue(Player player, string key, bool value)
        {
            SetValue(player, key, value, true);
        }

        public static void IncrementIntValue(Player player, string key)
        {
            GetValue(player.CustomProperties, key, out int value);
            SetValue(player, key, value + 1, true);
        }

        /// <summary>
        /// Sets a property of the player; unless forced, only when it differs from the value the player has.
        /// </summary>
        private static void SetValue(Player player, string key, object value, bool forceUpdate)
        {
            if (!forceUpdate && player.CustomProperties.TryGetValue(key, out object current) && Equals(current, value))
            {
                return;
            }

            player.SetCustomProperties(new Hashtable { [key] = value });
        }

        private static Player GetGuide()
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null)
            {
                return null;
            }

            return room.Players.TryGetValue(GUIDE_ACTOR_NUMBER, out Player guide) ? guide : null;
        }

        /// <summary>
        /// Photon carries enums as their number, so a number is read back as the enum asked for.
        /// </summary>
        private static bool GetValue<T>(Hashtable properties, string key, out T value)
        {
            value = default;
            if (properties == null || !properties.TryGetValue(key, out object rawValue))
            {
                return false;
            }

            switch (rawValue)
            {
                case T typedValue:
                    value = typedValue;
                    return true;
                case IConvertible _ when typeof(T).IsEnum:
                    value = (T)Enum.ToObject(typeof(T), rawValue);
                    return true;
                default:
                    return false;
            }
        }
    }
}
