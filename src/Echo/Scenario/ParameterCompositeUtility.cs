using System;
using UnityEngine;

namespace Echo.Scenario
{
    /// <summary>
    /// A utility helper containing methods used with Composite Parameters
    /// </summary>
    public static class ParameterCompositeUtility
    {

        public static bool IsCompositeParameterComponent(Component component, Type typeOfParameterInstance)
        {
            Type baseType = component.GetType().BaseType;
            if (!baseType.IsGenericType)
            {
                //Not a generic type...
                return false;
            }

            var definition = baseType.GetGenericTypeDefinition();

            if (definition != typeof(ParameterComponentComposite<>))
            {
                //We are of generic type but not equal to the type we where looking for
                return false;
            }
            else
            {
                var genericArguments = baseType.GetGenericArguments();

                if(genericArguments[0] == typeOfParameterInstance)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public static bool IsCompositeParameterComponent(Component component)
        {
            Type baseType = component.GetType().BaseType;
            if (!baseType.IsGenericType)
            {
                //Not a generic type...
                return false;
            }

            var definition = baseType.GetGenericTypeDefinition();

            if (definition != typeof(ParameterComponentComposite<>))
            {
                //We are of generic type but not equal to the type we where looking for
                return false;
            }
            else
            {
                return true;
            }
        }

          /// <summary>
        /// Checks if this parameter component has a composite component in one of its parent GameObjects.
        /// </summary>
        public static bool HasCompositeParameterAsAncestor(Component parameterComponent, out string compositeGameObjectName)
        {
            compositeGameObjectName = null;

            Type type = parameterComponent.GetType().BaseType;
            var parameterType = type.GetGenericArguments()[0];

            //Lets go up the tree to see if we can spot a composite
            var parent = parameterComponent.transform.parent;
            while (parent != null)
            {
                var components = parent.GetComponents(typeof(Component));
                foreach (var component in components)
                {
                    if (IsCompositeParameterComponent(component, parameterType))
                    {
                        compositeGameObjectName = component.name;
                        return true;
                    }
                }

                parent = parent.parent;
            }

            return false;
        }

    }
}
