using UnityEngine;

namespace Echo
{
    /// <summary>
    /// A moment in game time; the default value is no moment at all.
    /// </summary>
    public readonly struct PointInTime
    {
        private readonly float _time;

        private PointInTime(float time)
        {
            _time = time;
            HasValue = true;
        }

        public bool HasValue { get; }

        /// <summary>
        /// The moment the given number of seconds from now.
        /// </summary>
        public static PointInTime FromDuration(float seconds)
        {
            return new PointInTime(Time.time + seconds);
        }

        /// <summary>
        /// Whether the moment has come.
        /// </summary>
        public bool Passed()
        {
            return Time.time >= _time;
        }
    }
}
