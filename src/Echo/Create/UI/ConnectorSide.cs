/*
 * Anchor sides for connectors, made of four edges and four corners, each shown in the inspector
 * under a readable name.
 */
using UnityEngine;

namespace Echo.Create.UI
{
    public enum ConnectorSide
    {
        [InspectorName("Top")]
        TOP,
        [InspectorName("Bottom")]
        BOTTOM,
        [InspectorName("Left")]
        LEFT,
        [InspectorName("Right")]
        RIGHT,
        [InspectorName("TopLeft")]
        TOP_LEFT,
        [InspectorName("TopRight")]
        TOP_RIGHT,
        [InspectorName("BottomLeft")]
        BOTTOM_LEFT,
        [InspectorName("BottomRight")]
        BOTTOM_RIGHT
    }
}
