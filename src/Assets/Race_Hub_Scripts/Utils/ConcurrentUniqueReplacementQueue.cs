/*
 * A lock-guarded first-in first-out queue in which enqueueing a key that is already present
 * replaces its value in place and keeps its position. Dequeue takes from the front and returns
 * default when the queue is empty.
 */
using System.Collections.Generic;

namespace Assets.Race_Hub_Scripts.Utils
{
    public class ConcurrentUniqueReplacementQueue<TKey, TValue>
    {
        private readonly List<KeyValuePair<TKey, TValue>> _items = new List<KeyValuePair<TKey, TValue>>();
        private readonly object _lock = new object();

        public int Count
        {
            get
            {
                lock (_lock)
                    return _items.Count;
            }
        }

        public void Enqueue(TKey key, TValue value)
        {
            lock (_lock)
            {
                // A linear search by key, so enqueueing costs O(n). For example, enqueueing a:1,
                // b:2 and then a:3 leaves [a:3, b:2], and Dequeue returns 3.
                var index = _items.FindIndex(x => EqualityComparer<TKey>.Default.Equals(x.Key, key));
                if (index >= 0)
                    _items[index] = new KeyValuePair<TKey, TValue>(key, value);
                else
                    _items.Add(new KeyValuePair<TKey, TValue>(key, value));
            }
        }

        public TValue Dequeue()
        {
            lock (_lock)
            {
                // An empty queue returns default, which cannot be told apart from a stored default
                // value.
                if (_items.Count == 0)
                    return default;

                var value = _items[0].Value;
                _items.RemoveAt(0);
                return value;
            }
        }

        public void Clear()
        {
            lock (_lock)
                _items.Clear();
        }
    }
}
