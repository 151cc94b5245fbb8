/*
 * Extension helpers that stop a coroutine and clear the caller's field through ref, and that
 * destroy the component they are called on.
 */
using UnityEngine;

namespace Echo
{
    public static class MonoBehaviourUtility
    {
        public static void CleanupCoroutine(this MonoBehaviour behaviour, ref Coroutine routine)
        {
            behaviour.StopCoroutine(routine);
            routine = null;
        }

        public static void Destroy(this MonoBehaviour behaviour)
        {
            Object.Destroy(behaviour);
        }
    }
}
