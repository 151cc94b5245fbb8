using System;
using System.Collections.Generic;
using System.Linq;

namespace Echo.Scenario
{
    [Serializable]
    public struct InteractableCreationContent
    {
        /// <summary>The node's anchored position as "x,y".</summary>
        public string nodePosition;
        public List<ParameterCreationData> parameters;

        /// <summary>
        /// The content of a node just placed: every parameter progresses to its end value over its duration and
        /// takes its values as typed in.
        /// </summary>
        public static InteractableCreationContent CreateDefault(string nodePosition, List<ParameterData> parameters)
        {
            return new InteractableCreationContent
            {
                nodePosition = nodePosition,
                parameters = parameters.Select(parameter => new ParameterCreationData
                {
                    title = parameter.title,
                    progressType = (int)ParameterProgressType.ENDING_VALUE_WITH_DURATION,
                    wildcardConfiguration = default
                }).ToList()
            };
        }

        public InteractableCreationContent DeepCopy()
        {
            return new InteractableCreationContent
            {
                nodePosition = nodePosition,
                parameters = parameters.GetEmptyOrDuplicateList()
            };
        }
    }
}
