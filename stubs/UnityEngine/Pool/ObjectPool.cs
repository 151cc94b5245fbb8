// Stand-in for UnityEngine.Pool (IObjectPool, ObjectPool, PooledObject, CollectionPool, ListPool, HashSetPool): small working pools.
using System;
using System.Collections.Generic;

namespace UnityEngine.Pool
{
    public interface IObjectPool<T> where T : class
    {
        T Get();

        void Release(T element);
    }

    public struct PooledObject<T> : IDisposable where T : class
    {
        private readonly T _value;
        private readonly IObjectPool<T> _pool;

        internal PooledObject(T value, IObjectPool<T> pool)
        {
            _value = value;
            _pool = pool;
        }

        /// <summary>Gives the object back to its pool.</summary>
        public void Dispose() => _pool.Release(_value);
    }

    public class ObjectPool<T> : IObjectPool<T> where T : class
    {
        private readonly Stack<T> _inactive;
        private readonly Func<T> _createFunc;
        private readonly Action<T> _actionOnGet;
        private readonly Action<T> _actionOnRelease;
        private readonly Action<T> _actionOnDestroy;
        private readonly bool _collectionCheck;
        private readonly int _maxSize;

        public ObjectPool(Func<T> createFunc, Action<T> actionOnGet = null, Action<T> actionOnRelease = null, Action<T> actionOnDestroy = null,
                          bool collectionCheck = true, int defaultCapacity = 10, int maxSize = 10000)
        {
            if (maxSize <= 0)
            {
                throw new ArgumentException("Max Size must be greater than 0", nameof(maxSize));
            }

            _createFunc = createFunc ?? throw new ArgumentNullException(nameof(createFunc));
            _actionOnGet = actionOnGet;
            _actionOnRelease = actionOnRelease;
            _actionOnDestroy = actionOnDestroy;
            _collectionCheck = collectionCheck;
            _maxSize = maxSize;
            _inactive = new Stack<T>(defaultCapacity);
        }

        public T Get()
        {
            T element;
            if (_inactive.Count == 0)
            {
                element = _createFunc();
            }
            else
            {
                element = _inactive.Pop();
            }

            _actionOnGet?.Invoke(element);
            return element;
        }

        internal PooledObject<T> Get(out T v) => new PooledObject<T>(v = Get(), this);

        public void Release(T element)
        {
            if (_collectionCheck && _inactive.Contains(element))
            {
                throw new InvalidOperationException("Trying to release an object that has already been released to the pool.");
            }

            _actionOnRelease?.Invoke(element);
            if (_inactive.Count < _maxSize)
            {
                _inactive.Push(element);
            }
            else
            {
                _actionOnDestroy?.Invoke(element);
            }
        }
    }

    public class CollectionPool<TCollection, TItem> where TCollection : class, ICollection<TItem>, new()
    {
        private static readonly ObjectPool<TCollection> _pool = new ObjectPool<TCollection>(() => new TCollection(), null, l => l.Clear());

        /// <summary>An empty collection from the pool; disposing the returned handle clears it and gives it back.</summary>
        public static PooledObject<TCollection> Get(out TCollection value) => _pool.Get(out value);
    }

    public class ListPool<T> : CollectionPool<List<T>, T>
    {
    }

    public class HashSetPool<T> : CollectionPool<HashSet<T>, T>
    {
    }
}
