using System;
using UnityEngine;

namespace Echo
{
    /// <summary>
    /// A value that may be absent, also for serialized fields that can be left empty in a scene.
    /// </summary>
    [Serializable]
    public struct Optional<T>
    {
        [SerializeField]
        private bool _hasValue;

        [SerializeField]
        private T _value;

        public Optional(T value)
        {
            _hasValue = true;
            _value = value;
        }

        public bool HasValue => _hasValue;

        public T Value => _value;

        public bool TryGetValue(out T value)
        {
            value = _value;
            return _hasValue;
        }

        public static Optional<T> None()
        {
            return default;
        }

        public static implicit operator Optional<T>(T value)
        {
            return new Optional<T>(value);
        }
    }
}
