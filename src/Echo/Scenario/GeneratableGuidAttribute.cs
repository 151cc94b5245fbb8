/*
 * A Unity property attribute that carries a Guid format string for the field it marks; the format
 * is "N" when none is given.
 */
using UnityEngine;

namespace Echo.Scenario
{
    public class GeneratableGuidAttribute : PropertyAttribute
    {
        public readonly string format;

        public GeneratableGuidAttribute()
        {
            format = "N";
        }

        public GeneratableGuidAttribute(string format)
        {
            this.format = format;
        }
    }
}
