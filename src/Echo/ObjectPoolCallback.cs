using UnityEngine;

namespace Echo
{
    /// <summary>
    /// Get and release actions for object pools of GameObjects that only switch the pooled object on or off.
    /// </summary>
    public static class ObjectPoolCallback
    {
        public static void Enable(GameObject gameObject)
        {
            gameObject.SetActive(true);
        }

        public static void Disable(GameObject gameObject)
        {
            gameObject.SetActive(false);
        }
    }
}
