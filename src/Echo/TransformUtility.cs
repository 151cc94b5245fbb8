using System;
using System.Collections.Generic;
using UnityEngine;

namespace Echo
{
    public static class TransformUtility
    {
        /// <summary>
        /// Unity's Transform does not offer a way to search for parent transforms containing a specific tag,
        /// so we add this to make it easier when client-side logic requires this.
        /// </summary>
        /// <param name="transform"></param>
        /// <param name="tag"></param>
        /// <returns></returns>
        public static Transform GetParentWithTag(this Transform transform, string tag)
        {
            // The search starts at the parent, so this transform's own tag is never checked. Null
            // is returned when no ancestor matches.
            var parent = transform.parent;
            while (parent != null)
            {
                if (parent.CompareTag(tag))
                {
                    return parent;
                }
                parent = parent.parent;
            }
            return null;
        }
        
        /// <summary>
        /// Counts only active siblings before this one, whether or not this one is active. For
        /// children [inactive A, active B, self] the result is 1. Returns -1 for a root transform.
        /// </summary>
        public static int GetActiveSiblingIndex(this Transform transform)
        {
            var siblingIndex = 0;
            var parent = transform.parent;
            if(parent == null) return -1;
            var siblingCount = parent.childCount;
            for (var i = 0; i < siblingCount; i++)
            {
                var child = parent.GetChild(i);
                if(child == transform)
                {
                    return siblingIndex;
                }
                if (child.gameObject.activeSelf)
                {
                    siblingIndex++;
                }
            }
            return -1;
        }
        
        /// <summary>
        /// Returns the first active sibling other than itself, or the transform itself when there
        /// is none. Requires a parent.
        /// </summary>
        public static Transform GetFirstActiveSibling(this Transform transform)
        {
            var selfIndex = transform.GetSiblingIndex();
            var parent = transform.parent;
            var siblingCount = parent.childCount;
            for (var i = 0; i < siblingCount; i++)
            {
                var child = parent.GetChild(i);
                if(selfIndex == i) continue;
                if (child.gameObject.activeSelf)
                {
                    return child;
                }
            }
            return transform;
        }
        
        public static void ParentAndPosition(this Transform transform, Transform newParent)
        {
            // Resets local pose after parenting, so the transform sits at newParent's origin with
            // its rotation. Local scale stays as SetParent adjusts it.
            transform.SetParent(newParent);
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
        }
        
        /// <summary>
        /// Checks if the transform and component are within the same parent hierarchy.
        /// </summary>
        /// <param name="transform">The transform to check.</param>
        /// <param name="component">The component to look for in the parent hierarchy.</param>
        /// <typeparam name="T">The type of component.</typeparam>
        /// <returns>True if the transform is parented by the component, false otherwise.</returns>
        public static bool IsParentedBy<T>(this Transform transform, T component) where T : Component
        {
            // Returns the nearest T on this object or an ancestor. A matching component further up
            // yields false.
            var parent = transform.GetComponentInParent<T>();
            if (parent == null) return false;
            return component == parent;
        }

        /// <summary>
        /// Grabs a given component T from all children starting at startIndex and
        /// provides the found value to the list.
        /// </summary>
        /// <param name="list">The list to populate with components.</param>
        /// <param name="startIndex">The index to start the linear search at</param>
        /// <param name="stopAtFirstNull">Whether to break off the adding part when encountering a null.</param>
        /// <typeparam name="T">The component to grab from the children of the parent</typeparam>
        public static void PopulateWithChildrenOf<T>(this List<T> list, Transform parent, int startIndex = 0, bool stopAtFirstNull = true) where T : Component
        {
            // Throws when the parent has no children or startIndex is past the last child.
            if (startIndex >= parent.childCount || parent.childCount == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(startIndex));
            }
            
            for (var index = startIndex; index < parent.childCount; index++)
            {
                var childTransform = parent.GetChild(index);
                var component = childTransform.GetComponent<T>();
                var hasTargetComponent = component != null;
                if (hasTargetComponent)
                {
                    list.Add(component);
                }
                // Found components are appended without clearing the list. With stopAtFirstNull
                // the scan ends at the first child lacking T; otherwise such children are skipped.
                if(!hasTargetComponent && stopAtFirstNull) break;
            }
        }

        /// <summary>
        /// margin is in degrees, and an angle equal to it counts.
        /// </summary>
        public static bool IsLookingAt(Transform transform, Transform target, float margin)
        {
            var angle = GetLookAtAngle(transform, target);
            return angle <= margin;
        }

        public static float GetLookAtAngle(Transform transform, Transform target)
        {
            // A target at the same position gives a zero direction, which Vector3.Angle reports as
            // 0.
            var directionToTarget = (target.position - transform.position).normalized;
            return Vector3.Angle(transform.forward, directionToTarget);
        }
    }
}
