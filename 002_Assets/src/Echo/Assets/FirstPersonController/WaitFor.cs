using UnityEngine;

namespace Echo
{
    public static class WaitFor
    {
        public static WaitForFixedUpdate FixedUpdate { get; } = new WaitForFixedUpdate();
        public static WaitForEndOfFrame EndOfFrame { get; } = new WaitForEndOfFrame();
        public static WaitForSeconds Seconds(float seconds)
        {
            return new WaitForSeconds(seconds);
        }
    }

}
