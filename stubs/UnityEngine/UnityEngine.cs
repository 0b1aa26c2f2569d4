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
    public partial struct RaycastHit { }
    public static partial class Physics { }
    public partial class Camera : Behaviour { }
    public partial class Animator : Behaviour { }
    public partial class Canvas : Behaviour { }
    public partial class CanvasGroup : Behaviour { }
    public partial class Renderer : Component { }
    public partial class MeshRenderer : Renderer { }
    public partial class SkinnedMeshRenderer : Renderer { }
    public partial class LineRenderer : Renderer { }
    public partial class TrailRenderer : Renderer { }
    public partial class ParticleSystem : Component { }
    public partial class MeshFilter : Component { }
    public partial class Collider : Component { }
    public partial class Rigidbody : Component { }
    public partial class Material : Object { }
    public partial class Shader : Object { }
    public partial class Mesh : Object { }
    public partial class Terrain : Behaviour { }
    public partial struct AnimatorStateInfo { }
    public partial struct AnimatorTransitionInfo { }
    public partial class AnimatorControllerParameter { }
    public partial class AudioListener : Behaviour { }
    public partial class BoxCollider : Collider { }
}
