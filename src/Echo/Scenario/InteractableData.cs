using System;
using System.Collections.Generic;

namespace Echo.Scenario
{
    /// <summary>
    /// An interactable as the platform stores it: for the interactable itself its parameters hold their defaults,
    /// within a scenario they hold the scenario's values.
    /// </summary>
    [Serializable]
    public struct InteractableData
    {
        public string interactableIdentifier;
        public string modelIdentifier;
        public InteractableContent interactableContent;

        public bool IsValid()
        {
            return !string.IsNullOrEmpty(interactableIdentifier);
        }

        public bool HasParameters()
        {
            return interactableContent.parameters != null && interactableContent.parameters.Count > 0;
        }

        /// <summary>
        /// Whether any of its parameters can be configured in a scenario.
        /// </summary>
        public bool IsConfigurable()
        {
            if (!HasParameters())
                return false;

            foreach (ParameterData parameter in interactableContent.parameters)
            {
                if (parameter.GetConfigurable())
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Whether any of its parameters is driven by the scenario rather than by the user.
        /// </summary>
        public bool RequiresScenarioSimulation()
        {
            if (!HasParameters())
                return false;

            foreach (ParameterData parameter in interactableContent.parameters)
            {
                if (!parameter.GeneratesUserValues())
                    return true;
            }

            return false;
        }

        public InteractableData DeepCopy()
        {
            return new InteractableData
            {
                interactableIdentifier = interactableIdentifier,
                modelIdentifier = modelIdentifier,
                interactableContent = interactableContent.DeepCopy()
            };
        }

        /// <summary>
        /// Creates the scenario entry of an interactable, without parameters yet.
        /// </summary>
        public static InteractableData CreateScenarioData(InteractableData defaultData)
        {
            InteractableContent content = defaultData.interactableContent;

            return new InteractableData
            {
                interactableIdentifier = defaultData.interactableIdentifier,
                modelIdentifier = defaultData.modelIdentifier,
                interactableContent = new InteractableContent
                {
                    referenceId = content.referenceId,
                    title = content.title,
                    imageFileName = content.imageFileName,
                    meta = content.meta,
                    parameters = new List<ParameterData>()
                }
            };
        }
    }
}
