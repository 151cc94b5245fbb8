using System.Collections.Generic;
using Photon.Realtime;

namespace Echo.Networking
{
    /// <summary>
    /// The rooms the lobby lists, kept up to date with the lobby's room list updates.
    /// </summary>
    public class RoomList
    {
        private readonly Dictionary<string, RoomInfo> _rooms = new Dictionary<string, RoomInfo>();

        /// <summary>
        /// Applies a room list update: rooms removed from the list are dropped, the others added or replaced.
        /// </summary>
        public void Update(List<RoomInfo> roomList)
        {
            foreach (RoomInfo room in roomList)
            {
                if (room.RemovedFromList)
                {
                    _rooms.Remove(room.Name);
                }
                else
                {
                    _rooms[room.Name] = room;
                }
            }
        }

        /// <summary>
        /// Finds a listed room whose custom property has the given value, or null.
        /// </summary>
        public RoomInfo FindRoomWithCustomProperty(string key, object value)
        {
            foreach (RoomInfo room in _rooms.Values)
            {
                if (room.CustomProperties.TryGetValue(key, out object roomValue) && Equals(roomValue, value))
                {
                    return room;
                }
            }

            return null;
        }
    }
}
