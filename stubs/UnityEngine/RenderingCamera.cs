// Stand-in for UnityEngine's cameras, canvases and other scene components (not the real engine): plain state holders
// of what is set; the camera's viewport projection and rays are real pinhole math; nothing is drawn.
namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public partial class Camera
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);

        private static readonly System.Collections.Generic.List<Camera> s_created = new System.Collections.Generic.List<Camera>();

        public Camera() { s_created.Add(this); }

        // The first enabled camera in a loaded scene whose GameObject is active and tagged "MainCamera", in creation order.
        public static Camera main
        {
            get
            {
                s_created.RemoveAll(c => c == null);
                foreach (Camera cam in s_created)
                    if (cam.isActiveAndEnabled && cam.gameObject.scene.IsValid() && cam.CompareTag("MainCamera")) return cam;
                return null;
            }
        }

        public float aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;

        private float HalfHeightAtUnitDepth => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        // Viewport: (0,0) bottom-left to (1,1) top-right; z is the depth in world units in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = HalfHeightAtUnitDepth;
            if (Mathf.Abs(local.z) < 1e-6f) return new Vector3(0.5f, 0.5f, local.z);
            return new Vector3(0.5f + local.x / (2f * local.z * h * aspect), 0.5f + local.y / (2f * local.z * h), local.z);
        }

        // The ray starts on the near plane and goes through the viewport point.
        public Ray ViewportPointToRay(Vector3 position)
        {
            float h = HalfHeightAtUnitDepth;
            Vector3 local = new Vector3((position.x - 0.5f) * 2f * h * aspect, (position.y - 0.5f) * 2f * h, 1f);
            Vector3 direction = transform.rotation * local;
            return new Ray(transform.position + direction * nearClipPlane, direction);
        }
    }

    public partial class Canvas
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder;
    }
}
