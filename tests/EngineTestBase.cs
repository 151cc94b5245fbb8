using System;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Echo.Tests
{
    /// <summary>
    /// Every test starts a new player run: the engine stand-in's loop, scenes and PlayerPrefs start over.
    /// </summary>
    public abstract class EngineTestBase : IDisposable
    {
        protected EngineTestBase()
        {
            EngineLoop.Reset();
        }

        public virtual void Dispose()
        {
            EngineLoop.Reset();
        }
    }
}
