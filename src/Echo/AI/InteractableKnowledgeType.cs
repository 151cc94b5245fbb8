/*
 * Knowledge scope: scenario, model or ALL, each shown under a readable inspector label.
 */
using UnityEngine;

namespace Echo.AI
{
    public enum InteractableKnowledgeType
    {
        [InspectorName("Scenario")]
        SCENARIO,
        [InspectorName("Model")]
        MODEL,
        [InspectorName("All")]
        ALL
    }

}
