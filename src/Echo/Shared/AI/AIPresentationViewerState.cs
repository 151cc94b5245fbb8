using System;

namespace Echo.Shared.AI
{
    /// <summary>
    /// The state of a presentation viewer as it is sent to the other clients in the room.
    /// </summary>
    [Serializable]
    public class AIPresentationViewerState
    {
        public bool minimized;
        public string format;
        public string data;
    }
}
