using System;
using Echo.Example;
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

        /// <summary>
        /// Sets a serialized field, public or private, as the scene does.
        /// </summary>
        protected static void Set(object target, string field, object value) => AppRoots.Set(target, field, value);
    }
}
