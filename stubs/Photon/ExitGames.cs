// Stand-in for ExitGames.Client.Photon (Hashtable, EventData): Photon's property table and a received event.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    // Like Photon's own: a missing key reads as null instead of throwing.
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out var v) ? v : null;
            set => base[key] = value;
        }
    }

    public class EventData
    {
        public byte Code;
        public int Sender { get; set; }
        public object CustomData { get; set; }
    }
}
