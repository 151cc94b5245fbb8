// Stand-in for com.utilities.async Awaiters: awaiting UnityMainThread resumes the caller on the engine's main thread.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Utilities.Async
{
    public static class Awaiters
    {
        public static UnityMainThread UnityMainThread => default;
    }

    public readonly struct UnityMainThread
    {
        public Awaiter GetAwaiter() => default;

        public readonly struct Awaiter : INotifyCompletion
        {
            /// <summary>Already done on the main thread; elsewhere the continuation is posted to the player loop.</summary>
            public bool IsCompleted => EngineLoop.IsMainThread;

            public void OnCompleted(Action continuation) => EngineLoop.Context.Post(_ => continuation(), null);

            public void GetResult()
            {
            }
        }
    }
}
