// Stand-in for UnityEngine's Screen and Cursor (not the real engine): the screen size (1920x1080) and
// the cursor's visibility and lock state, kept in fields.
namespace UnityEngine
{
    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static partial class Screen
    {
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    public static partial class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
    }
}
