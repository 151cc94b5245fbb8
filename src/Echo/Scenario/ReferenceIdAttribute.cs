/*
 * A marker Unity property attribute with no settings of its own.
 */
using UnityEngine;

namespace Echo.Scenario
{
    public class ReferenceIdAttribute : PropertyAttribute
    {
    }
}
