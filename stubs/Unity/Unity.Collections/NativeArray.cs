// Stand-in for Unity.Collections' NativeArray (engine host): a handle over a shared managed array; copies see the same data.
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Jobs;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Property)]
    public sealed partial class ReadOnlyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class NativeDisableParallelForRestrictionAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class DeallocateOnJobCompletionAttribute : Attribute { }

    public partial struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        // A view: the first m_Length items of m_Array (NativeList.AsArray shares the list's array).
        T[] m_Array;
        int m_Length;

        public NativeArray(int length, Allocator allocator)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            m_Array = new T[length];
            m_Length = length;
        }

        internal NativeArray(T[] shared, int length) { m_Array = shared; m_Length = length; }

        public readonly int Length => m_Length;

        public T this[int index]
        {
            readonly get { Check(index); return m_Array[index]; }
            set { Check(index); m_Array[index] = value; }
        }

        readonly void Check(int index)
        {
            if (m_Array == null) throw new ObjectDisposedException("NativeArray");
            if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
        }

        /// <summary>
        /// Only this copy is marked disposed: other copies of the struct keep the array and still
        /// read and write it, whereas in Unity disposing frees the memory and safety checks make
        /// every copy throw.
        /// </summary>
        public void Dispose()
        {
            if (m_Array == null) throw new ObjectDisposedException("NativeArray", "The NativeArray is already disposed.");
            m_Array = null;
            m_Length = 0;
        }

        /// <summary>Jobs run at once here, so the array is freed now.</summary>
        public JobHandle Dispose(JobHandle inputDeps) { Dispose(); return inputDeps; }

        public readonly T[] ToArray()
        {
            var copy = new T[m_Length];
            if (m_Array != null) Array.Copy(m_Array, copy, m_Length);
            return copy;
        }

        public readonly IEnumerator<T> GetEnumerator()
        {
            if (m_Array == null) throw new ObjectDisposedException("NativeArray");
            for (int i = 0; i < m_Length; i++) yield return m_Array[i];
        }
        readonly IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
