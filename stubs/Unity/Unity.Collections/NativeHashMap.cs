// Stand-in for Unity.Collections' hash maps (engine host): map handles over a shared dictionary; copies and writers share it.
using System;
using System.Collections.Generic;

namespace Unity.Collections
{
    public partial struct NativeHashMap<TKey, TValue> : IDisposable where TKey : struct, IEquatable<TKey> where TValue : struct
    {
        Dictionary<TKey, TValue> m_Map;

        public NativeHashMap(int initialCapacity, Allocator allocator) { m_Map = new Dictionary<TKey, TValue>(initialCapacity); }

        readonly Dictionary<TKey, TValue> M => m_Map ?? throw new ObjectDisposedException("NativeHashMap");

        public readonly bool TryAdd(TKey key, TValue item) => M.TryAdd(key, item);
        /// <summary>Throws when the key is already present.</summary>
        public readonly void Add(TKey key, TValue item)
        {
            if (!M.TryAdd(key, item)) throw new ArgumentException($"An item with the same key has already been added: {key}");
        }
        public readonly bool TryGetValue(TKey key, out TValue item) => M.TryGetValue(key, out item);
        public readonly bool ContainsKey(TKey key) => M.ContainsKey(key);

        /// <summary>
        /// Only this copy drops the dictionary: other copies keep using it, whereas in Unity
        /// disposing frees the map and safety checks make every copy throw.
        /// </summary>
        public void Dispose()
        {
            if (m_Map == null) throw new ObjectDisposedException("NativeHashMap", "The NativeHashMap is already disposed.");
            m_Map = null;
        }
    }

    /// <summary>Where TryGetNextValue continues in a key's values.</summary>
    public partial struct NativeParallelMultiHashMapIterator<TKey> where TKey : struct
    {
        internal TKey key;
        internal int next;
    }

    public partial struct NativeParallelMultiHashMap<TKey, TValue> : IDisposable where TKey : struct, IEquatable<TKey> where TValue : struct
    {
        internal sealed partial class Store { public readonly Dictionary<TKey, List<TValue>> map = new Dictionary<TKey, List<TValue>>(); public int count, capacity; }
        Store m_Store;

        public NativeParallelMultiHashMap(int capacity, Allocator allocator) { m_Store = new Store { capacity = capacity }; }

        public readonly bool IsCreated => m_Store != null;
        readonly Store S => m_Store ?? throw new ObjectDisposedException("NativeParallelMultiHashMap");

        public readonly void Clear() { S.map.Clear(); S.count = 0; }

        /// <summary>Values of a key come back in the order they were added.</summary>
        public readonly bool TryGetFirstValue(TKey key, out TValue item, out NativeParallelMultiHashMapIterator<TKey> it)
        {
            it = new NativeParallelMultiHashMapIterator<TKey> { key = key, next = 0 };
            return TryGetNextValue(out item, ref it);
        }

        /// <summary>
        /// Here a key's values come back in insertion order, which Unity's multi hash map does not
        /// keep.
        /// </summary>
        public readonly bool TryGetNextValue(out TValue item, ref NativeParallelMultiHashMapIterator<TKey> it)
        {
            if (S.map.TryGetValue(it.key, out var list) && it.next < list.Count) { item = list[it.next++]; return true; }
            item = default;
            return false;
        }

        public void Dispose()
        {
            // As with NativeHashMap, other copies and ParallelWriters keep the store after this
            // copy is disposed, unlike Unity.
            if (m_Store == null) throw new ObjectDisposedException("NativeParallelMultiHashMap", "The map is already disposed.");
            m_Store = null;
        }

        public readonly ParallelWriter AsParallelWriter() => new ParallelWriter(S);

        /// <summary>Adds from jobs; it cannot grow the map past the capacity it was created with.</summary>
        public partial struct ParallelWriter
        {
            readonly Store m_Store;
            internal ParallelWriter(Store store) { m_Store = store; }

            public void Add(TKey key, TValue item)
            {
                lock (m_Store)
                {
                    if (m_Store.count >= m_Store.capacity)
                        throw new InvalidOperationException($"NativeParallelMultiHashMap is full (capacity {m_Store.capacity}).");
                    if (!m_Store.map.TryGetValue(key, out var list)) m_Store.map[key] = list = new List<TValue>();
                    list.Add(item);
                    m_Store.count++;
                }
            }
        }
    }
}
