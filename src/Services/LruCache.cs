using System;
using System.Collections.Generic;
using System.Linq;

namespace SqlPulse.Services
{
    /// <summary>
    /// Fixed-capacity LRU cache. GetOrAdd on an existing key promotes it to
    /// most-recently-used and returns the cached value; on a new key, when the
    /// cache is full, the least-recently-used entry is evicted before the new
    /// factory-created value is stored.
    ///
    /// Used by ExtendedEventsMonitor to keep memory bounded: a single login+host
    /// bucket observing thousands of distinct normalized query shapes would
    /// otherwise grow without limit over a long-running session.
    /// </summary>
    public class LruCache<TKey, TValue>
    {
        private readonly int _capacity;
        /// <summary>
        /// The map gives each key's list node. The list front is the most recently used entry and
        /// the back the least, so a move or eviction costs O(1).
        /// </summary>
        private readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> _map;
        private readonly LinkedList<KeyValuePair<TKey, TValue>> _order = new LinkedList<KeyValuePair<TKey, TValue>>();
        private readonly object _lock = new object();

        public LruCache(int capacity)
        {
            if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
            _capacity = capacity;
            _map = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>(capacity);
        }

        public int Count
        {
            get { lock (_lock) return _map.Count; }
        }

        /// <summary>
        /// Written only inside the lock.
        /// </summary>
        public int EvictedCount { get; private set; }

        public TValue GetOrAdd(TKey key, Func<TKey, TValue> factory)
        {
            lock (_lock)
            {
                // On a hit the node moves to the front and the factory is not invoked.
                if (_map.TryGetValue(key, out LinkedListNode<KeyValuePair<TKey, TValue>> existing))
                {
                    _order.Remove(existing);
                    _order.AddFirst(existing);
                    return existing.Value.Value;
                }

                // The factory runs while the lock is held, blocking every other caller until it
                // returns.
                TValue value = factory(key);
                LinkedListNode<KeyValuePair<TKey, TValue>> node = new LinkedListNode<KeyValuePair<TKey, TValue>>(new KeyValuePair<TKey, TValue>(key, value));
                _order.AddFirst(node);
                _map[key] = node;

                // Adds first, then evicts. With capacity 500, the 501st distinct key removes the
                // entry untouched for longest.
                if (_map.Count > _capacity)
                {
                    LinkedListNode<KeyValuePair<TKey, TValue>> tail = _order.Last;
                    _order.RemoveLast();
                    _map.Remove(tail.Value.Key);
                    EvictedCount++;
                }

                return value;
            }
        }

        /// <summary>
        /// Values come in most-to-least recently used order. The list is new, but reference-type
        /// values are the same objects and can keep changing after this returns.
        /// </summary>
        public List<TValue> Snapshot()
        {
            lock (_lock)
            {
                return _order.Select(kvp => kvp.Value).ToList();
            }
        }
    }
}
