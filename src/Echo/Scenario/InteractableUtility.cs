/*
 * Maps scenario interactable records and their scene counterparts onto each other, keyed by the
 * interactable identifier string. The methods on record arrays pair, filter or look up records by
 * model identifier, group or parameter content, and never change their inputs. The scene-side
 * methods gather tagged GameObjects' InteractableComponent into caller-owned lists. They then
 * match components or instances to records by converting the identifier with FromGuidToInt64 and
 * comparing it to InstanceId. Every list-filling method appends to the list it is given and never
 * clears it, so the caller decides whether to reuse or reset that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Echo.Scenario
{

    public static class InteractableUtility
    {

        #region Model Identifier

        /// <summary>
        /// Returns one pair per interactableData entry, in the same order. The group id comes from
        /// the create data with the same identifier, or 0 when there is none. ToDictionary throws
        /// if two create-data entries share an identifier. Example: interactables X and Y, with
        /// create data only for X in group 3, give (modelX, 3) and (modelY, 0).
        /// </summary>
        public static (string modelIdentifier, int groupId)[] ToModelIdentifierGroup(this InteractableData[] interactableData, InteractableCreateData[] interactableCreateData)
        {
            // Building the dictionary once makes each lookup constant time, instead of scanning
            // createData for every interactable.
            var dict = interactableCreateData.ToDictionary(data => data.interactableIdentifier, data => data.interactableContent.groupId);

            (string modelIdentifier, int groupId)[] transformed = new (string modelIdentifier, int groupId)[interactableData.Length];

            for (int i = 0; i < interactableData.Length; i++)
            {
                var modelIdentifier = interactableData[i].modelIdentifier;
                if (dict.TryGetValue(interactableData[i].interactableIdentifier, out int groupId))
                {
                    transformed[i] = (modelIdentifier, groupId);
                }
                else
                {
                    transformed[i] = (modelIdentifier, 0);
                }
            }

            return transformed;
        }

        /// <summary>
        /// Same pairing as ToModelIdentifierGroup, but it carries the whole create-data entry, so
        /// callers can read more than the group id. Entries with no matching create data get
        /// default, so callers must handle that value.
        /// </summary>
        public static (string modelIdentifier, InteractableCreateData createData)[] ToModelIdentifierCreateData(this InteractableData[] interactableData, InteractableCreateData[] interactableCreateData)
        {
            var dict = interactableCreateData.ToDictionary(data => data.interactableIdentifier, data => data);

            (string modelIdentifier, InteractableCreateData createData)[] transformed = new (string modelIdentifier, InteractableCreateData createData)[interactableData.Length];

            for (int i = 0; i < interactableData.Length; i++)
            {
                var modelIdentifier = interactableData[i].modelIdentifier;
                if (dict.TryGetValue(interactableData[i].interactableIdentifier, out var createData))
                {
                    transformed[i] = (modelIdentifier, createData);
                }
                else
                {
                    transformed[i] = (modelIdentifier, default);
                }
            }

            return transformed;
        }

        #endregion Model Identifier

        #region Guids

        /// <summary>
        /// The result follows the order of the components array and reads each identifier from the
        /// component's Instance.
        /// </summary>
        public static string[] Guids(this InteractableComponent[] components)
        {
            // An empty input returns the shared empty array and skips the LINQ pipeline.
            if (components.Length == 0)
            {
                return Array.Empty<string>();
            }

            return components.Select(i => i.Instance.InteractableIdentifier).ToArray();
        }
        
        #endregion Guids

        #region Lookup

        /// <summary>
        /// A linear scan that returns the first record whose identifier matches exactly (ordinal
        /// string equality). When it returns false, result is left as default.
        /// </summary>
        public static bool TryGetInteractableDataByIdentifier(string interactableIdentifier, InteractableData[] data, out InteractableData result)
        {
            result = default;

            for (int i = 0; i < data.Length; i++)
            {
                if (data[i].interactableIdentifier != interactableIdentifier)
                    continue;

                result = data[i];
                return true;
            }

            return false;
        }

        #endregion Lookup

        #region Get

        /// <summary>
        /// Scanning starts at startIndex, so a caller can find the next configurable record after
        /// one it already has by passing that record's index plus one. A startIndex at or past the
        /// end returns default with no iteration. A negative startIndex throws on the first array
        /// access.
        /// </summary>
        public static InteractableData GetFirstConfigurableInteractable(this InteractableData[] data, int startIndex = 0)
        {
            for (int i = startIndex; i < data.Length; i++)
            {
                if (data[i].IsConfigurable())
                {
                    return data[i];
                }
            }

            return default;
        }

        /// <summary>
        /// Keeps records bound to the scenario's model, plus records with no model identifier.
        /// Example: the scenario model is "A" and the records have models "A", "" and "B". The
        /// first two are returned and the third is dropped.
        /// </summary>
        public static InteractableData[] GetInteractableDataForScenario(ScenarioData scenario, InteractableData[] data)
        {
            //Return early if no interactables have been created
            if(data.Length == 0 )
            {
                // This returns the caller's own empty array rather than a new one.
                return data;
            }

            var interactables = new List<InteractableData>();

            string modelIdentifier = scenario.modelIdentifier;

            for (int i = 0; i < data.Length; i++)
            {
                string interactableModelIdentifier = data[i].modelIdentifier;

                //Model indentifier can be null or empty if the scenario supports multiple models, in this case all models will be shown!
                if (string.IsNullOrEmpty(interactableModelIdentifier) || interactableModelIdentifier == modelIdentifier)
                {
                    interactables.Add(data[i]);
                }
            }

            return interactables.ToArray();
        }

        /// <summary>
        /// Unlike GetInteractableDataForScenario, only an exact match counts, so records with an
        /// empty model identifier are excluded unless modelIdentifier is also empty. A null
        /// modelIdentifier matches only records whose identifier is null.
        /// </summary>
        public static InteractableData[] GetInteractableDataForModel(string modelIdentifier, InteractableData[] data)
        {
            var interactables = new List<InteractableData>();

            for (int i = 0; i < data.Length; i++)
            {
                var interactable = data[i];
                string interactableModelIdentifier = interactable.modelIdentifier;
                if (interactableModelIdentifier == modelIdentifier)
                {
                    interactables.Add(interactable);
                }
            }

            return interactables.ToArray();
        }

        #endregion Get

        #region Find

        /// <summary>
        /// Only GameObjects with the "Interactable" tag that Unity's tag search returns are
        /// considered. Tagged objects without an InteractableComponent are skipped. Calling this
        /// twice on the same list adds every component again.
        /// </summary>
        public static void LoadInteractableComponents(List<InteractableComponent> interactableComponents)
        {
            var objects = GameObject.FindGameObjectsWithTag("Interactable");
            foreach (GameObject obj in objects)
            {
                var component = obj.GetComponent<InteractableComponent>();
                if (component != null)
                {
                    interactableComponents.Add(component);
                }
            }
        }

        #endregion Find

        #region Find Instance

        /// <summary>
        /// The identifier string is converted once, before the loop, and compared against each
        /// instance's numeric InstanceId. Null entries in the sequence are skipped. The first match
        /// wins, and null means no match.
        /// </summary>
        public static InteractableInstance FindInteractableInstance(IEnumerable<InteractableInstance> instances, string interactableIdentifier)
        {
            var identifier = interactableIdentifier.FromGuidToInt64();

            foreach (var instance in instances)
            {
                if (instance != null && instance.InstanceId == identifier)
                {
                    return instance;
                }
            }

            return null;
        }

        #endregion Find Instance

        #region Helper Instance

        /// <summary>
        /// All four overloads of this method run the same first-match scan over InstanceId. They
        /// differ only in the record type that supplies interactableIdentifier. Unlike
        /// FindInteractableInstance, they do not skip null list entries.
        /// </summary>
        public static bool GetInteractableInstanceUsingData(ConditionActionData data, List<InteractableInstance> instances, out InteractableInstance foundInstance)
        {
            foundInstance = null;

            var identifier = data.interactableIdentifier.FromGuidToInt64();

            foreach (var instance in instances)
            {
                if (instance.InstanceId == identifier)
                {
                    foundInstance = instance;
                    return true;
                }
            }

            return false;
        }

        public static bool GetInteractableInstanceUsingData(ChangeInfo data, List<InteractableInstance> instances, out InteractableInstance foundInstance)
        {
            foundInstance = null;

            var identifier = data.interactableIdentifier.FromGuidToInt64();

            foreach (var instance in instances)
            {
                if (instance.InstanceId == identifier)
                {
                    foundInstance = instance;
                    return true;
                }
            }

            return false;
        }

        public static bool GetInteractableInstanceUsingData(ScenarioActionData data, List<InteractableInstance> interactableComponents, out InteractableInstance foundInstance)
        {
            foundInstance = null;

            var identifier = data.interactableIdentifier.FromGuidToInt64();

            foreach (var instance in interactableComponents)
            {
                if (instance.InstanceId == identifier)
                {
                    foundInstance = instance;
                    return true;
                }
            }

            return false;
        }

        public static bool GetInteractableInstanceUsingData(InteractableData data, List<InteractableInstance> interactableInstance, out InteractableInstance foundInstance)
        {
            foundInstance = null;

            var identifier = data.interactableIdentifier.FromGuidToInt64();

            foreach (var instance in interactableInstance)
            {
                if (instance.InstanceId == identifier)
                {
                    foundInstance = instance;
                    return true;
                }
            }

            return false;
        }

        #endregion Helper Instance

        #region To List

        /// <summary>
        /// Appends to scenarioInstances every instance whose InstanceId matches one of the
        /// scenario's interactable identifiers, keeping the order of allInstances. Scenario
        /// identifiers with no matching instance add nothing. The local function converts every
        /// scenario identifier again for each instance, so the cost grows with instances times
        /// scenario interactables.
        /// </summary>
        public static void InitializeScenarioInteractableList(ScenarioData scenarioData, List<InteractableInstance> allInstances, List<InteractableInstance> scenarioInstances)
        {
            bool IsScenarioInteractable(InteractableInstance interactableComponent)
            {
                for (int i = 0; i < scenarioData.scenarioContent.interactables.Count; i++)
                {
                    var identifier = scenarioData.scenarioContent.interactables[i].interactableIdentifier.FromGuidToInt64();
                    if (interactableComponent.InstanceId == identifier)
                    {
                        return true;
                    }
                }

                return false;
            }

            // A scenario without interactables leaves scenarioInstances exactly as the caller
            // passed it.
            if (scenarioData.scenarioContent.interactables.Count == 0)
            {
                return;
            }

            foreach (var instance in allInstances)
            {
                if (IsScenarioInteractable(instance))
                {
                    scenarioInstances.Add(instance);
                }
            }
        }

        #endregion To List

        #region Find Component
        /// <summary>
        /// Performs the same tag search as LoadInteractableComponents and has the same append-only
        /// behaviour.
        /// </summary>
        public static void FindInteractableComponents(List<InteractableComponent> interactableComponents)
        {
            var objects = GameObject.FindGameObjectsWithTag("Interactable");
            foreach (GameObject obj in objects)
            {
                var component = obj.GetComponent<InteractableComponent>();
                if (component != null)
                {
                    interactableComponents.Add(component);
                }
            }
        }

        /// <summary>
        /// Matches through each component's Instance.InstanceId. Null components are skipped, and
        /// null is returned when nothing matches.
        /// </summary>
        public static InteractableComponent FindInteractableComponent(IEnumerable<InteractableComponent> components, string interactableIdentifier)
        {
            var identifier = interactableIdentifier.FromGuidToInt64();

            foreach (var component in components)
            {
                if (component != null && component.Instance.InstanceId == identifier)
                {
                    return component;
                }
            }

            return null;
        }

        #endregion Find Component

        #region To List

        /// <summary>
        /// The component counterpart of the instance overload above: it matches on
        /// component.Instance.InstanceId and appends in the order of allInteractables.
        /// </summary>
        public static void InitializeScenarioInteractableList(ScenarioData scenarioData, List<InteractableComponent> allInteractables, List<InteractableComponent> scenarioInteractables)
        {
            bool IsScenarioInteractable(InteractableComponent interactableComponent)
            {
                for (int i = 0; i < scenarioData.scenarioContent.interactables.Count; i++)
                {
                    var identifier = scenarioData.scenarioContent.interactables[i].interactableIdentifier.FromGuidToInt64();
                    if (interactableComponent.Instance.InstanceId == identifier)
                    {
                        return true;
                    }
                }

                return false;
            }

            if (scenarioData.scenarioContent.interactables.Count == 0)
            {
                return;
            }

            foreach (var interactableComponent in allInteractables)
            {
                if (IsScenarioInteractable(interactableComponent))
                {
                    scenarioInteractables.Add(interactableComponent);
                }
            }
        }

        /// <summary>
        /// This overload takes raw identifier strings. The local function captures
        /// interactableIdentifiers but is only called after the null and empty check below, so it
        /// never reads a null array.
        /// </summary>
        public static void InitializeScenarioInteractableList(string[] interactableIdentifiers, List<InteractableComponent> allInteractables, List<InteractableComponent> scenarioInteractables)
        {
            bool IsScenarioInteractable(InteractableComponent interactableComponent)
            {
                for (int i = 0; i < interactableIdentifiers.Length; i++)
                {
                    var identifier = interactableIdentifiers[i].FromGuidToInt64();
                    if (interactableComponent.Instance.InstanceId == identifier)
                    {
                        return true;
                    }
                }

                return false;
            }

            // A null or empty identifier array adds nothing and leaves scenarioInteractables
            // unchanged.
            if (interactableIdentifiers == null || interactableIdentifiers.Length == 0)
            {
                return;
            }

            foreach (var interactableComponent in allInteractables)
            {
                if (IsScenarioInteractable(interactableComponent))
                {
                    scenarioInteractables.Add(interactableComponent);
                }
            }
        }

        /// <summary>
        /// Same as the string-array overload for components, but it compares InstanceId on
        /// instances directly.
        /// </summary>
        public static void InitializeScenarioInteractableList(string[] interactableIdentifiers, List<InteractableInstance> allInteractables, List<InteractableInstance> scenarioInteractables)
        {
            bool IsScenarioInteractable(InteractableInstance interactableComponent)
            {
                for (int i = 0; i < interactableIdentifiers.Length; i++)
                {
                    var identifier = interactableIdentifiers[i].FromGuidToInt64();
                    if (interactableComponent.InstanceId == identifier)
                    {
                        return true;
                    }
                }

                return false;
            }

            if (interactableIdentifiers == null || interactableIdentifiers.Length == 0)
            {
                return;
            }

            foreach (var interactableComponent in allInteractables)
            {
                if (IsScenarioInteractable(interactableComponent))
                {
                    scenarioInteractables.Add(interactableComponent);
                }
            }
        }

        /// <summary>
        /// First-match scan over component.Instance.InstanceId. It returns false, with
        /// foundComponent left null, when no component carries the record's identifier.
        /// </summary>
        public static bool GetInteractableComponentUsingData(InteractableData data, List<InteractableComponent> interactableComponents, out InteractableComponent foundComponent)
        {
            foundComponent = null;

            var identifier = data.interactableIdentifier.FromGuidToInt64();

            foreach (var component in interactableComponents)
            {
                if (component.Instance.InstanceId == identifier)
                {
                    foundComponent = component;
                    return true;
                }
            }

            return false;
        }

        #endregion To List

        #region Filter

        /// <summary>
        /// For each record, the local function searches createData linearly for the first entry
        /// with the same identifier. The record is kept when that entry's group id equals group.id.
        /// The result keeps the input order.
        /// </summary>
        public static InteractableData[] OfGroup(this InteractableData[] interactables, InteractableGroup group, InteractableCreateData[] createData)
        {
            InteractableCreateData GetCreateData(InteractableData interactable)
            {
                foreach (var data in createData)
                {
                    if (data.interactableIdentifier == interactable.interactableIdentifier)
                    {
                        return data;
                    }
                }

                return default;
            }

            List<InteractableData> groupData = new List<InteractableData>();

            foreach (var interactable in interactables)
            {
                var interactableCreateData = GetCreateData(interactable);
                if (interactableCreateData.interactableContent.groupId == group.id)
                {
                    groupData.Add(interactable);
                }
            }

            return groupData.ToArray();
        }

        /// <summary>
        /// Keeps a record when at least one of its parameters makes
        /// ParameterUtility.GeneratesUserValues return true.
        /// </summary>
        public static InteractableData[] UsedByUser(this InteractableData[] interactables)
        {
            List<InteractableData> userInteractables = new List<InteractableData>();

            for (int i = 0; i < interactables.Length; i++)
            {
                var interactable = interactables[i];

                for (int u = 0; u < interactable.interactableContent.parameters.Count; u++)
                {
                    if (ParameterUtility.GeneratesUserValues(interactable.interactableContent.parameters[u]))
                    {
                        userInteractables.Add(interactable);
                        // Stopping at the first qualifying parameter adds each record at most
                        // once, even when several of its parameters generate user values.
                        break;
                    }
                }
            }

            return userInteractables.ToArray();
        }

        #endregion Filter

    }
}
