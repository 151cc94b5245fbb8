using System;

namespace Echo.Shared
{
    /// <summary>
    /// A fixed number of snapshots, oldest first. A new snapshot overwrites the oldest one.
    /// </summary>
    public class OverwriteArray<T>
    {
        /// <summary>
        /// When set and true for a new value, <see cref="Update"/> skips that value (e.g. too close to a stored one).
        /// </summary>
        public Func<T[], T, bool> condition;

        private readonly T[] _items;

        public OverwriteArray(int count, T initial)
        {
            _items = new T[count];

            for (int i = 0; i < count; i++)
            {
                _items[i] = initial;
            }
        }

        public int Count => _items.Length;

        /// <summary>
        /// The oldest snapshot.
        /// </summary>
        public T First => _items[0];

        public T this[int index] => _items[index];

        /// <summary>
        /// Adds a snapshot, dropping the oldest one.
        /// </summary>
        public void Update(T value)
        {
            if (_items.Length == 0 || (condition != null && condition(_items, value)))
            {
                return;
            }

            Array.Copy(_items, 1, _items, 0, _items.Length - 1);
            _items[_items.Length - 1] = value;
        }

        /// <summary>
        /// Replaces the newest snapshot.
        /// </summary>
        public void Set(T value)
        {
            if (_items.Length == 0)
            {
                return;
            }

            _items[_items.Length - 1] = value;
        }

        public int IndexOf(T value)
        {
            return Array.IndexOf(_items, value);
        }
    }
}
