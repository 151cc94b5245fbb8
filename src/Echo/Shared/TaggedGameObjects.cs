using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Echo.Shared
{
    /// <summary>
    /// Looks up components on the GameObjects that carry one tag, the active ones first, then the inactive ones:
    /// the AI characters ("AI"), the player ("Player") and the app's data providers ("Provider").
    /// </summary>
    public static class TaggedGameObjects
    {
        public static class AI
        {
            public const string TAG = "AI";

            public static T GetComponent<T>(bool includeInactive = false) => Get<T>(TAG, includeInactive);

            public static T GetComponentInChildren<T>(bool includeInactive = false) => GetInChildren<T>(TAG, includeInactive);

            public static T[] GetComponentsInChildren<T>() => GetAllInChildren<T>(TAG);
        }

        public static class Player
        {
            public const string TAG = "Player";

            public static T GetComponent<T>(bool includeInactive = false) => Get<T>(TAG, includeInactive);

            public static T GetComponentInChildren<T>(bool includeInactive = false) => GetInChildren<T>(TAG, includeInactive);

            public static T[] GetComponentsInChildren<T>() => GetAllInChildren<T>(TAG);
        }

        public static class Provider
        {
            public const string TAG = "Provider";

            public static T GetComponent<T>(bool includeInactive = false) => Get<T>(TAG, includeInactive);

            public static T GetComponentInChildren<T>(bool includeInactive = false) => GetInChildren<T>(TAG, includeInactive);

            public static T[] GetComponentsInChildren<T>() => GetAllInChildren<T>(TAG);
        }

        private static IEnumerable<GameObject> Find(string tag, bool includeInactive)
        {
            return Object.FindObjectsByType<Transform>(includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude,
                    FindObjectsSortMode.None)
                .Where(t => t.CompareTag(tag))
                .Select(t => t.gameObject)
                .OrderBy(go => go.activeInHierarchy ? 0 : 1);
        }

        private static T Get<T>(string tag, bool includeInactive)
        {
            return Find(tag, includeInactive)
                .Select(go => go.GetComponent<T>())
                .FirstOrDefault(component => (component as Object) != null);
        }

        private static T GetInChildren<T>(string tag, bool includeInactive)
        {
            return Find(tag, includeInactive)
                .Select(go => go.GetComponentInChildren<T>(includeInactive))
                .FirstOrDefault(component => component != null);
        }

        private static T[] GetAllInChildren<T>(string tag)
        {
            return Find(tag, false).SelectMany(go => go.GetComponentsInChildren<T>()).ToArray();
        }
    }
}
