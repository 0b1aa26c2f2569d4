// Stand-in skeleton (not the real library): the type declarations of namespace UnityEngine; their members live in the partial files of stubs/.
namespace UnityEngine
{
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
