// Stand-in for Il2CppInterop's array wrappers (not the real interop layer): each wraps a plain T[].
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public partial class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] Items;

        public Il2CppArrayBase(T[] items) { Items = items ?? new T[0]; }

        public int Length => Items.Length;
        public int Count => Items.Length;

        public T this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();

        public static implicit operator Il2CppArrayBase<T>(T[] items) => items == null ? null : new Il2CppArrayBase<T>(items);
        public static implicit operator T[](Il2CppArrayBase<T> array) => array == null ? null : (T[])array.Items.Clone();
    }

    public partial class Il2CppReferenceArray<T>
    {
        /// <summary>
        /// Shares the given array, so writes show in both. Il2CppInterop's constructor copies it
        /// into a new native array instead.
        /// </summary>
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public Il2CppReferenceArray(long length) : base(new T[length]) { }

        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
    }

    public partial class Il2CppStructArray<T>
    {
        public Il2CppStructArray(T[] items) : base(items) { }
        public Il2CppStructArray(long length) : base(new T[length]) { }

        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
    }
}
