// Stand-in for OpenUtility.DelayedExecution.Execute: runs an action on the next frame of the player loop.
using System;
using UnityEngine;

namespace OpenUtility.DelayedExecution
{
    public static class Execute
    {
        /// <summary>Runs the action in the update of the next frame; an exception it throws is logged.</summary>
        public static void NextFrame(Action action)
        {
            int frame = Time.frameCount;
            EngineLoop.Schedule(action, EngineLoop.UpdatePhase, () => Time.frameCount > frame);
        }
    }
}
