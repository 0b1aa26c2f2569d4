// Stand-in for Il2CppInterop's Il2CppObjectBase (not the real interop layer): the root of every wrapped object,
// with a stable per-object Pointer and the TryCast conversion (a plain cast, or a wrapper for game interfaces).
using System;
using System.Reflection;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public partial class Il2CppObjectBase
    {
        private static long s_nextPointer = 0x10000;
        private readonly IntPtr _pointer;
        private readonly Il2CppObjectBase _wrapped;

        public Il2CppObjectBase()
        {
            _pointer = new IntPtr(Interlocked.Add(ref s_nextPointer, 16));
        }

        // A wrapper (e.g. a game interface) over another object: same pointer, casts reach the wrapped object.
        public Il2CppObjectBase(Il2CppObjectBase wrapped)
        {
            _wrapped = wrapped;
            _pointer = wrapped.Pointer;
        }

        public IntPtr Pointer => _pointer;

        public T TryCast<T>() where T : Il2CppObjectBase
        {
            if (this is T direct) return direct;
            if (_wrapped != null) return _wrapped.TryCast<T>();
            MethodInfo check = typeof(T).GetMethod("IsImplementedBy", BindingFlags.Public | BindingFlags.Static, new[] { typeof(Il2CppObjectBase) });
            ConstructorInfo ctor = typeof(T).GetConstructor(new[] { typeof(Il2CppObjectBase) });
            if (check != null && ctor != null && check.ReturnType == typeof(bool) && (bool)check.Invoke(null, new object[] { this }))
                return (T)ctor.Invoke(new object[] { this });
            return null;
        }
    }
}
