// Stand-in for UnityEngine.SceneManagement (not the real engine): scenes as handles into a table, build settings
// set by the host, LoadScene deferred to EngineHost.EndFrame, sceneLoaded/sceneUnloaded events.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public partial struct Scene : IEquatable<Scene>
    {
        private readonly int _handle;

        internal Scene(int handle) { _handle = handle; }

        private SceneManager.SceneData Data => SceneManager.Scenes.TryGetValue(_handle, out SceneManager.SceneData d) ? d : null;

        public int handle => _handle;
        public string name => Data?.Name;
        public int buildIndex => Data?.BuildIndex ?? -1;
        public bool isLoaded => Data != null && Data.Loaded;
        public bool IsValid() => isLoaded;

        /// <summary>
        /// An unloaded or unknown scene gives an empty array in this stub, unlike Unity, which
        /// throws an ArgumentException.
        /// </summary>
        public Il2CppReferenceArray<GameObject> GetRootGameObjects() => Roots().ToArray();

        internal List<GameObject> Roots()
        {
            var roots = new List<GameObject>();
            foreach (Object o in Object.Live.Values)
                if (o is GameObject go && go.transform.parent == null && go.SceneRef._handle == _handle && _handle != 0) roots.Add(go);
            return roots;
        }

        public static bool operator ==(Scene a, Scene b) => a._handle == b._handle;
        public static bool operator !=(Scene a, Scene b) => a._handle != b._handle;
        public bool Equals(Scene other) => _handle == other._handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => _handle;
    }

    public static partial class SceneManager
    {
        internal sealed class SceneData
        {
            public string Name;
            public int BuildIndex;
            public bool Loaded = true;
        }

        internal static readonly Dictionary<int, SceneData> Scenes = new Dictionary<int, SceneData>();
        internal static readonly List<string> BuildPaths = new List<string>();
        private static readonly List<(string Name, LoadSceneMode Mode)> s_pending = new List<(string, LoadSceneMode)>();
        private static int s_nextHandle;
        private static Scene s_active;
        private static Scene s_dontDestroy;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        static SceneManager() { ResetState(); }

        public static int sceneCountInBuildSettings => BuildPaths.Count;

        public static Scene GetActiveScene() => s_active;

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// Unity logs the missing-from-build-settings error when LoadScene is called; this stub
        /// logs it only when the pending load is processed.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode) => s_pending.Add((sceneName, mode));

        internal static Scene NewScene(string name, int buildIndex)
        {
            int handle = ++s_nextHandle;
            Scenes[handle] = new SceneData { Name = name, BuildIndex = buildIndex };
            return new Scene(handle);
        }

        internal static Scene DontDestroyScene()
        {
            if (!s_dontDestroy.IsValid()) s_dontDestroy = NewScene("DontDestroyOnLoad", -1);
            return s_dontDestroy;
        }

        internal static void ResetState()
        {
            Scenes.Clear();
            BuildPaths.Clear();
            s_pending.Clear();
            sceneLoaded = null;
            sceneUnloaded = null;
            s_dontDestroy = default;
            s_active = NewScene("", -1);
        }

        internal static int FindBuildIndex(string sceneName)
        {
            for (int i = 0; i < BuildPaths.Count; i++)
                if (string.Equals(BuildPaths[i], sceneName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(System.IO.Path.GetFileNameWithoutExtension(BuildPaths[i]), sceneName, StringComparison.OrdinalIgnoreCase))
                    return i;
            return -1;
        }

        // Performs the loads requested before this call; loads requested meanwhile wait for the next one.
        internal static void ProcessPendingLoads(Action<Scene> contentLoading)
        {
            var requests = new List<(string Name, LoadSceneMode Mode)>(s_pending);
            s_pending.Clear();
            foreach ((string sceneName, LoadSceneMode mode) in requests)
            {
                int index = FindBuildIndex(sceneName);
                if (index < 0)
                {
                    Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings");
                    continue;
                }
                if (mode == LoadSceneMode.Single)
                {
                    foreach (KeyValuePair<int, SceneData> pair in new List<KeyValuePair<int, SceneData>>(Scenes))
                    {
                        var old = new Scene(pair.Key);
                        if (!pair.Value.Loaded || old == s_dontDestroy) continue;
                        foreach (GameObject root in old.Roots())
                            if ((root.hideFlags & HideFlags.DontSave) == 0) Object.Destroy(root);
                        pair.Value.Loaded = false;
                        sceneUnloaded?.Invoke(old);
                    }
                }
                string path = BuildPaths[index];
                Scene scene = NewScene(System.IO.Path.GetFileNameWithoutExtension(path), index);
                if (mode == LoadSceneMode.Single) s_active = scene;
                contentLoading?.Invoke(scene);
                sceneLoaded?.Invoke(scene, mode);
            }
        }
    }

    public static partial class SceneUtility
    {
        public static string GetScenePathByBuildIndex(int buildIndex)
            => buildIndex >= 0 && buildIndex < SceneManager.BuildPaths.Count ? SceneManager.BuildPaths[buildIndex] : string.Empty;
    }
}
