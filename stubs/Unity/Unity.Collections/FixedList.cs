// Stand-in for Unity.Collections' FixedList (engine host): value-type lists stored inline (2-byte length + items), copied on assignment.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    static partial class FixedListBytes
    {
        public static int Capacity<T>(int bytes) where T : unmanaged => (bytes - 2) / Unsafe.SizeOf<T>();
        public static T Get<T>(ReadOnlySpan<byte> data, int length, int index) where T : unmanaged
        {
            Check(length, index);
            return MemoryMarshal.Read<T>(data.Slice(index * Unsafe.SizeOf<T>()));
        }
        public static void Set<T>(Span<byte> data, int length, int index, T value) where T : unmanaged
        {
            Check(length, index);
            MemoryMarshal.Write(data.Slice(index * Unsafe.SizeOf<T>()), in value);
        }
        /// <summary>
        /// This check always runs here, while in Unity the index and capacity checks of fixed lists
        /// run only when collection safety checks are enabled.
        /// </summary>
        static void Check(int length, int index)
        {
            if ((uint)index >= (uint)length) throw new IndexOutOfRangeException($"Index {index} is out of range in FixedList of '{length}' Length.");
        }
    }

    [InlineArray(62)] partial struct FixedBytes62 { byte b; }

    /// <summary>Holds (64 - 2) / sizeof(T) items, e.g. 7 Entity handles of 8 bytes.</summary>
    public partial struct FixedList64Bytes<T> where T : unmanaged
    {
        ushort length;
        FixedBytes62 buffer;

        public readonly int Capacity => FixedListBytes.Capacity<T>(64);
        public readonly int Length => length;
        public T this[int index]
        {
            readonly get => FixedListBytes.Get<T>(buffer, length, index);
            set => FixedListBytes.Set<T>(buffer, length, index, value);
        }
        /// <summary>Throws when the list is full.</summary>
        public void Add(in T item)
        {
            if (length >= Capacity) throw new IndexOutOfRangeException($"FixedList64Bytes is full (capacity {Capacity}).");
            length++;
            this[length - 1] = item;
        }
        public void Clear() => length = 0;
    }

    [InlineArray(126)] partial struct FixedBytes126 { byte b; }

    /// <summary>Holds (128 - 2) / sizeof(T) items, e.g. 15 Entity handles of 8 bytes.</summary>
    public partial struct FixedList128Bytes<T> where T : unmanaged
    {
        ushort length;
        FixedBytes126 buffer;

        public readonly int Capacity => FixedListBytes.Capacity<T>(128);
        public readonly int Length => length;
        public T this[int index]
        {
            readonly get => FixedListBytes.Get<T>(buffer, length, index);
            set => FixedListBytes.Set<T>(buffer, length, index, value);
        }
        /// <summary>Throws when the list is full.</summary>
        public void Add(in T item)
        {
            if (length >= Capacity) throw new IndexOutOfRangeException($"FixedList128Bytes is full (capacity {Capacity}).");
            length++;
            this[length - 1] = item;
        }
    }

}
