// Stand-in skeleton (not the real library): the type declarations of namespace UnityEngine; their members live in the partial files of stubs/.
namespace UnityEngine
{
    public partial struct Vector2 { }
    public partial struct Vector3 { }
    public partial struct Quaternion { }
    public partial struct Color { }
    public partial struct Rect { }
    public partial struct Bounds { }
    public partial struct Ray { }
    public static partial class Mathf { }
    public static partial class Screen { }
    public static partial class Cursor { }
    public static partial class GUI { }
    public static partial class GUIUtility { }
    public partial class Texture : Object { }
    public partial class Texture2D : Texture { }
    public partial class Font : Object { }
    public partial class GUIStyle { }
    public partial class GUIStyleState { }
    public partial class GUIContent { }
    public partial class Event { }
}
