/*
 * Progress tracking mode; DISABLED is an alias of NONE, both zero, alongside play time.
 */
using UnityEngine;

namespace Echo.Scenario.Progress
{
    public enum ProgressTrackingType
    {
        [InspectorName("None")]
        NONE,
        [InspectorName("Play Time")]
        PLAY_TIME,
        DISABLED = NONE
    }
}
