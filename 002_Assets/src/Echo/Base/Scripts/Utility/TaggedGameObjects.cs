using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Echo.Shared.TaggedGameObjects
{
    /// <summary>
    /// Looks up components on the GameObjects that carry one tag, active or not.
    /// </summary>
    internal static class TaggedLookup
    {
        public static IEnumerable<GameObject> Find(string tag, bool includeInactive)
        {
            return Object.FindObjectsByType<Transform>(includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude,
                    FindObjectsSortMode.None)
                .Where(t => t.CompareTag(tag))
                .Select(t => t.gameObject);
        }

        public static T GetComponent<T>(string tag, bool includeInactive)
        {
            return Find(tag, includeInactive)
                .Select(go => go.GetComponent<T>())
                .FirstOrDefault(component => component != null);
        }

        public static T GetComponentInChildren<T>(string tag, bool includeInactive)
        {
            return Find(tag, includeInactive)
                .Select(go => go.GetComponentInChildren<T>(includeInactive))
                .FirstOrDefault(component => component != null);
        }

        public static T[] GetComponentsInChildren<T>(string tag)
        {
            return Find(tag, false).SelectMany(go => go.GetComponentsInChildren<T>()).ToArray();
        }
    }

    /// <summary>
    /// The AI characters' objects, tagged "AI".
    /// </summary>
    public static class AI
    {
        public const string TAG = "AI";

        public static T GetComponent<T>(bool includeInactive = false) => TaggedLookup.GetComponent<T>(TAG, includeInactive);

        public static T GetComponentInChildren<T>(bool includeInactive = false) => TaggedLookup.GetComponentInChildren<T>(TAG, includeInactive);

        public static T[] GetComponentsInChildren<T>() => TaggedLookup.GetComponentsInChildren<T>(TAG);
    }

    /// <summary>
    /// The player's objects, tagged "Player".
    /// </summary>
    public static class Player
    {
        public const string TAG = "Player";

        public static T GetComponent<T>(bool includeInactive = false) => TaggedLookup.GetComponent<T>(TAG, includeInactive);

        public static T GetComponentInChildren<T>(bool includeInactive = false) => TaggedLookup.GetComponentInChildren<T>(TAG, includeInactive);

        public static T[] GetComponentsInChildren<T>() => TaggedLookup.GetComponentsInChildren<T>(TAG);
    }

    /// <summary>
    /// The objects that hold the app's data providers, tagged "Provider".
    /// </summary>
    public static class Provider
    {
        public const string TAG = "Provider";

        public static T GetComponent<T>(bool includeInactive = false) => TaggedLookup.GetComponent<T>(TAG, includeInactive);

        public static T GetComponentInChildren<T>(bool includeInactive = false) => TaggedLookup.GetComponentInChildren<T>(TAG, includeInactive);

        public static T[] GetComponentsInChildren<T>() => TaggedLookup.GetComponentsInChildren<T>(TAG);
    }
}
