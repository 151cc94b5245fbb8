/*
 * Bit flags for character actions; each value is its own bit, so POINT | EXPLAIN combines to 0x05.
 */
using System;

namespace Echo.AI
{
    [Flags]
    public enum AICharacterActionType
    {
        [UnityEngine.InspectorName("None")]
        NONE = 0x00,
        [UnityEngine.InspectorName("Point")]
        POINT = 0x01,
        [UnityEngine.InspectorName("Highlight")]
        HIGHLIGHT = 0x02,
        [UnityEngine.InspectorName("Explain")]
        EXPLAIN = 0x04,
    }
}
