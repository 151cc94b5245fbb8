// Stand-in for ExitGames.Client.Photon (Photon's transport types): the Hashtable of custom properties, received events and send options.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    /// <summary>Photon's property table: a dictionary whose indexer gives null for a missing key.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public Hashtable()
        {
        }

        public Hashtable(int capacity) : base(capacity)
        {
        }

        public new object this[object key]
        {
            get => TryGetValue(key, out object value) ? value : null;
            set => base[key] = value;
        }
    }

    /// <summary>An event as a client receives it: its code, content and the actor number of the sender.</summary>
    public class EventData
    {
        public byte Code;

        public object CustomData { get; internal set; }

        public int Sender { get; internal set; }
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}
