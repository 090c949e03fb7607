// Stand-in for Unity's Input System utilities (engine host): a read-only view over an array.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Utilities
{
    public partial struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] m_Array;
        public ReadOnlyArray(TValue[] array) { m_Array = array; }
        public int Count => m_Array?.Length ?? 0;
        public TValue this[int index] => m_Array[index];
        public IEnumerator<TValue> GetEnumerator() { for (int i = 0; i < Count; i++) yield return m_Array[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
