// Stand-in for the interop's Il2CppSystem types (not the real runtime): Object, Type over a System.Type,
// Nullable<T>, and a List<T> over a System list.
using System.Collections;
using System.Collections.Generic;

namespace Il2CppSystem
{
    public partial class Object
    {
        // The object's own class, whatever wrapper type the reference has.
        public Type GetIl2CppType() => new Type(GetType());
    }

    public partial class Type
    {
        public Type(System.Type systemType) { SystemType = systemType; }

        public System.Type SystemType { get; }
        public string Name => SystemType.Name;
        public string FullName => SystemType.FullName;
    }

    public partial struct Nullable<T>
    {
        private readonly T _value;
        private readonly bool _hasValue;

        public Nullable(T value) { _value = value; _hasValue = true; }

        public bool HasValue => _hasValue;
        public T Value => _hasValue ? _value : throw new System.InvalidOperationException("Nullable object must have a value.");
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public partial class List<T> : IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> _items;

        public List() { _items = new System.Collections.Generic.List<T>(); }
        public List(IEnumerable<T> items) { _items = new System.Collections.Generic.List<T>(items); }

        public int Count => _items.Count;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public void Add(T item) => _items.Add(item);

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
