/*
 * A marker Unity property attribute with no data; ModelComponent puts it on its spectator location
 * field.
 */
using UnityEngine;

namespace Echo.Scenario
{
    public class SpectatorLocationAttribute : PropertyAttribute
    {
    }
}
