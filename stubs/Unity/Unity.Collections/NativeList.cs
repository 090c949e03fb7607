// Stand-in for Unity.Collections' NativeList (engine host): a growable list handle; copies and parallel writers share one store.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public partial struct NativeList<T> : IDisposable, IEnumerable<T> where T : struct
    {
        internal sealed partial class Store { public T[] items; public int length; }
        Store m_Store;

        public NativeList(Allocator allocator) : this(1, allocator) { }
        public NativeList(int initialCapacity, Allocator allocator)
        {
            m_Store = new Store { items = new T[Math.Max(1, initialCapacity)] };
        }

        public readonly bool IsCreated => m_Store != null;
        readonly Store S => m_Store ?? throw new ObjectDisposedException("NativeList");

        public readonly int Length => S.length;

        /// <summary>Setting grows (or shrinks down to Length) the storage.</summary>
        public int Capacity
        {
            readonly get => S.items.Length;
            set
            {
                if (value < S.length) throw new ArgumentOutOfRangeException(nameof(value), "Capacity must be at least Length.");
                Array.Resize(ref S.items, Math.Max(1, value));
            }
        }

        public T this[int index]
        {
            readonly get { Check(index); return S.items[index]; }
            set { Check(index); S.items[index] = value; }
        }
        readonly void Check(int index)
        {
            if ((uint)index >= (uint)S.length) throw new IndexOutOfRangeException($"Index {index} is out of range in NativeList of '{S.length}' Length.");
        }

        public void Add(in T value)
        {
            var s = S;
            // Growing swaps in a new array, so an earlier AsArray view silently keeps the old
            // storage, whereas in Unity safety checks make such a view throw after the list
            // changes.
            if (s.length == s.items.Length) Array.Resize(ref s.items, s.items.Length * 2);
            s.items[s.length++] = value;
        }

        public void AddRange(NativeArray<T> array)
        {
            for (int i = 0; i < array.Length; i++) Add(array[i]);
        }

        public void Clear() => S.length = 0;

        /// <summary>A view of the current items sharing the list's storage (until the list grows).</summary>
        public readonly NativeArray<T> AsArray() => new NativeArray<T>(S.items, S.length);

        public void Sort<U>(U comparer) where U : IComparer<T> => Array.Sort(S.items, 0, S.length, comparer);

        /// <summary>
        /// Other copies and ParallelWriters keep using the store after this copy is disposed,
        /// whereas Unity frees it.
        /// </summary>
        public void Dispose()
        {
            if (m_Store == null) throw new ObjectDisposedException("NativeList", "The NativeList is already disposed.");
            m_Store = null;
        }

        public readonly IEnumerator<T> GetEnumerator() => AsArray().GetEnumerator();
        readonly IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public readonly ParallelWriter AsParallelWriter() => new ParallelWriter(S);

        /// <summary>Adds from jobs; it cannot grow the list, so capacity must be set beforehand.</summary>
        public partial struct ParallelWriter
        {
            readonly Store m_Store;
            internal ParallelWriter(Store store) { m_Store = store; }

            public void AddNoResize(T value)
            {
                lock (m_Store)
                {
                    if (m_Store.length >= m_Store.items.Length)
                        throw new InvalidOperationException($"NativeList capacity {m_Store.items.Length} exceeded by AddNoResize.");
                    m_Store.items[m_Store.length++] = value;
                }
            }
        }
    }
}
