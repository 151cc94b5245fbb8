/*
 * Pools ParameterAction instances in static storage, with one Unity ObjectPool per concrete type.
 * The pool for a type is created on its first Get, and Release finds the pool by the instance's
 * runtime type.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Pool;

namespace Echo.Scenario
{
    public static class ParameterActionPool
    {
        private static readonly Dictionary<Type, IObjectPool<ParameterAction>> _pools = new();

        public static T Get<T>() where T : ParameterAction, new()
        {
            var type = typeof(T);

            if (!_pools.TryGetValue(type, out var pool)) {
                // New instances come from the parameterless constructor, and every release runs
                // OnRelease so the next Get receives a reset object.
                pool = new ObjectPool<ParameterAction>(
                    createFunc: static () => new T(),
                    actionOnGet: null,
                    actionOnRelease: static p => p.OnRelease()
                );

                _pools.Add(type, pool);
            }

            return (T)pool.Get();
        }

        /// <summary>
        /// A type never requested through Get has no pool, so its instance is logged as an error
        /// and not stored.
        /// </summary>
        public static void Release(ParameterAction instance)
        {
            var type = instance.GetType();

            if (!_pools.TryGetValue(type, out var pool)) {
                Debug.LogError($"[ParameterInstancePool] No pool found for type {type}. " + 
                    $"This should not happen.");
                
                return;
            }

            pool.Release(instance);
        }
    }
}
