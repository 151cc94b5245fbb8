/*
 * Describes one relation: its identifier, its owner's identifier, a JSON tree of conditions and
 * the actions it runs.
 */
using System.Collections.Generic;
using System.Linq;
using Echo.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    public struct RelationData
    {
        public const string CONDITIONAL_FIELD_NAME = "conditional";
        public const string CONDITIONS_FIELD_NAME = "conditions";
        
        public string relationIdentifier;
        public string ownerIdentifier;
        public JToken conditions;
        public List<ConditionActionData> actions;

        /// <summary>
        /// Conditions are cloned with DeepClone and each action is copied through its own DeepCopy,
        /// so edits to the copy leave the source unchanged.
        /// </summary>
        public RelationData DeepCopy()
        {
            return new RelationData
            {
                relationIdentifier = relationIdentifier,
                ownerIdentifier = ownerIdentifier,
                conditions = conditions.DeepClone(),
                actions = actions.Select(action => action.DeepCopy()).ToList()
            };
        }

        /// <summary>
        /// Returns non-null empty collections, so DeepCopy can run on the result.
        /// </summary>
        public static RelationData CreateDefault(string relationIdentifier, string ownerIdentifier)
        {
            return new RelationData
            {
                relationIdentifier = relationIdentifier,
                ownerIdentifier = ownerIdentifier,
                conditions = new JArray(),
                actions = new List<ConditionActionData>()
            };
        }
    }
}
