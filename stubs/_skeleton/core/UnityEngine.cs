// Stand-in skeleton (not the real library): the type declarations of namespace UnityEngine; their members live in the partial files of stubs/.
namespace UnityEngine
{
    public static partial class Application { }
    public static partial class Debug { }
    public static partial class Resources { }
    public static partial class Time { }
    public static partial class Input { }
    public static partial class Random { }
    public partial class Object : Il2CppSystem.Object { }
    public partial class GameObject : Object { }
    public partial class Component : Object { }
    public partial class Transform : Component { }
    public partial class Behaviour : Component { }
    public partial class MonoBehaviour : Behaviour { }
    public partial class ScriptableObject : Object { }
    public static partial class RenderSettings { }
}
