// Stand-in for Il2CppInterop's runtime helpers (not the real interop layer): type handles and delegate conversion.
using System;

namespace Il2CppInterop.Runtime
{
    public static partial class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
    }

    public static partial class DelegateSupport
    {
        public static T ConvertDelegate<T>(Delegate source) where T : Delegate
        {
            if (source == null) return null;
            return (T)Delegate.CreateDelegate(typeof(T), source.Target, source.Method);
        }
    }
}
