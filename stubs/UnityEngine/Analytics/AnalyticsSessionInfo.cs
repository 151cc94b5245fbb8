// Stand-in for UnityEngine.Analytics.AnalyticsSessionInfo: the session's id, one per player run.
namespace UnityEngine.Analytics
{
    public static class AnalyticsSessionInfo
    {
        private static readonly System.Random _random = new System.Random();

        /// <summary>A random positive id, fixed for the player run.</summary>
        public static long sessionId { get; private set; } = NewId();

        internal static void Reset() => sessionId = NewId();

        private static long NewId()
        {
            lock (_random)
            {
                return (long)(_random.NextDouble() * long.MaxValue);
            }
        }
    }
}
