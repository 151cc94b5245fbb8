/*
 * Resolves an object hit by a desktop ray to the input components that handle it. One method
 * picks, among an interactable's physical button, handle, toggle-button and rotary-knob
 * parameters, the input provider that owns the hit object. The other picks, among that provider's
 * input objects, the DesktopInteractionProvider for the hit object. When only one candidate exists
 * it is returned directly; otherwise the first candidate whose transform is the hit object or one
 * of its ancestors is used.
 */
using Echo.Scenario;
using Echo.Scenario.InputProviders;
using UnityEngine;

namespace Echo.Shared.Player
{
    public static class DesktopInteractionUtility 
    {
        public static bool TryGetParameterInputProviderFromInteraction(this InteractableComponent component, GameObject interactedObject, out ParameterInputProvider result)
        {
            result = null;
            
            var inputProviders = new System.Collections.Generic.List<ParameterInputProvider>();
            foreach (var parameter in component.ParameterComponents)
            {
                // All other parameter kinds are skipped.
                if (!(parameter is ParameterPhysicalButton || parameter is ParameterPhysicalHandle ||
                      parameter is ParameterPhysicalToggleButtons || parameter is ParameterPhysicalRotaryKnob))
                    continue;

                result = GetInputProvider(parameter);
                inputProviders.Add(result);
            }
            
            
            if (inputProviders.Count == 0)
            {
                return false;
            }

            if (inputProviders.Count == 1)
            {
                result = inputProviders[0];
                return true;
            }
            
            
            // Find which of the inputProviders have the interactedObject
            foreach (var inputProviderInList in inputProviders)
            {
                // IsChildOf also returns true for the transform itself, so hitting the provider's
                // own object counts as a match.
                var isChildOf = interactedObject.transform.IsChildOf(inputProviderInList.transform);
                if (!isChildOf) continue;

                result = inputProviderInList;
                return true;
            }
            
            // When there are several candidates and none matches, this returns false while result
            // still holds the last provider collected.
            return false;
        }

        public static ParameterInputProvider GetInputProvider(this ParameterComponentBase parameter)
        {
            // Null when the parameter does not implement IUserInputParameter.
            return (parameter as IUserInputParameter)?.GetInputProvider();
        }

        public static DesktopInteractionProvider GetDesktopInteractionProviderFromInteraction(
            this ParameterInputProvider inputProvider, GameObject interactedObject)
        {
            var components = inputProvider.InputObjects;
            if (components is null)
            {
                return null;
            }
            
            
            // A single input object is used no matter what was hit; an empty array falls through
            // the loop below and yields null.
            if (components.Length == 1)
            {
                // Return common provider
                return components[0].GetComponent<DesktopInteractionProvider>();
            }
            
            
            // Return provider on provider override
            foreach (var component in components)
            {
                var isChildOf = interactedObject.transform.IsChildOf(component.transform);
                if (!isChildOf) continue;

                return component.GetComponent<DesktopInteractionProvider>();
            }

            return null;
        }
    }
}
