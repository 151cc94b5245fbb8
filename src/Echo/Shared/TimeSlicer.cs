using System.Diagnostics;
using UnityEngine;

namespace Echo.Shared
{
    /// <summary>
    /// Spreads long work over frames: between <see cref="Start"/> and <see cref="Stop"/>, awaiting
    /// <see cref="LimitFrameTime"/> continues in the same frame until the frame's time budget is used up,
    /// and in the next frame after that.
    /// </summary>
    public static class TimeSlicer
    {
        private static readonly Stopwatch _frameStopwatch = new Stopwatch();

        public static void Start()
        {
            _frameStopwatch.Restart();
        }

        public static void Stop()
        {
            _frameStopwatch.Reset();
        }

        /// <param name="milliseconds">The time the work may take per frame.</param>
        public static async Awaitable LimitFrameTime(float milliseconds)
        {
            if (!_frameStopwatch.IsRunning || _frameStopwatch.Elapsed.TotalMilliseconds < milliseconds)
            {
                return;
            }

            await Awaitable.NextFrameAsync();
            _frameStopwatch.Restart();
        }
    }
}
