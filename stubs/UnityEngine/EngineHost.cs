// Stand-in host API for the engine stand-ins (not part of the real engine): the host (example, tests) drives
// frames, the player loop, scene loads and input through it; it also holds the lifecycle calls, Instantiate's
// copying and the coroutine runner.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineHost
    {
        public const float FrameTime = 1f / 60f;

        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();

        public static event Action<Scene> SceneContentLoading;

        public static void Reset()
        {
            foreach (Object o in new List<Object>(Object.Live.Values))
                if (o is GameObject go && Object.Alive(go) && go.transform.parent == null) Object.Destroy(go);
            foreach (Object o in new List<Object>(Object.Live.Values)) Object.Destroy(o);
            s_coroutines.Clear();
            SceneContentLoading = null;
            SceneManager.ResetState();
            Time.ResetState();
            Input.ResetState();
            Random.ResetState();
            RenderSettings.skybox = null;
        }

        // Names ("MainMenu") or paths ("Assets/Scenes/MainMenu.unity"); a name gets the path Assets/Scenes/<name>.unity.
        public static void SetBuildScenes(params string[] names)
        {
            SceneManager.BuildPaths.Clear();
            foreach (string n in names) SceneManager.BuildPaths.Add(n.Contains('/') ? n : "Assets/Scenes/" + n + ".unity");
        }

        public static void SetApplicationInfo(string version, string dataPath)
        {
            Application.Version = version;
            Application.DataPath = dataPath;
        }

        // A GameObject that belongs to no scene (a prefab or asset): scene.IsValid() is false, no scene load destroys
        // it, its behaviours get no lifecycle calls; Instantiate makes live copies of it.
        public static GameObject CreateAsset(string name)
        {
            var go = new GameObject(name);
            go.SceneRef = default;
            return go;
        }

        public static void BeginFrame()
        {
            Input.NextFrame();
            Time.Advance(FrameTime);
        }

        public static void RunFixedUpdate()
        {
            while (Time.FixedAccumulator >= Time.fixedDeltaTime - 1e-6f && Time.fixedDeltaTime > 0f)
            {
                Time.FixedAccumulator -= Time.fixedDeltaTime;
                Time.InFixedStep = true;
                try { RunPhase("FixedUpdate"); }
                finally { Time.InFixedStep = false; }
            }
        }

        public static void RunUpdate()
        {
            RunPhase("Update");
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (!co.Done && (!Object.Alive(co.Owner) || !co.Owner.gameObject.activeInHierarchy)) co.Done = true;
                if (!co.Done) Step(co);
                if (co.Done) s_coroutines.Remove(co);
            }
        }

        public static void RunLateUpdate() => RunPhase("LateUpdate");

        public static void EndFrame() => SceneManager.ProcessPendingLoads(scene => SceneContentLoading?.Invoke(scene));

        public static void PressKey(KeyCode key) => Input.Press(key);

        public static void TapKey(KeyCode key)
        {
            Input.Press(key);
            Input.ReleaseNextFrame.Add(key);
        }

        public static void ReleaseKey(KeyCode key) => Input.Release(key);

        public static void TypeText(string text) => Input.Typed += text;

        public static void SetMousePosition(Vector2 screenPosBottomLeft) => Input.MousePosition = new Vector3(screenPosBottomLeft.x, screenPosBottomLeft.y, 0f);

        // The mouse wheel turned by delta for this frame.
        public static void SetMouseScroll(float delta) => Input.Scroll = delta;

        public static void SetMouseButton(int button, bool down)
        {
            if (down) Input.Press(KeyCode.Mouse0 + button); else Input.Release(KeyCode.Mouse0 + button);
        }

        private static void RunPhase(string method)
        {
            var behaviours = new List<Behaviour>();
            foreach (Object o in Object.Live.Values)
                if (o is Behaviour b) behaviours.Add(b);
            foreach (Behaviour b in behaviours)
                if (Object.Alive(b) && b.OnEnableCalled && !b.Started)
                {
                    b.Started = true;
                    Call(b, "Start");
                }
            foreach (Behaviour b in behaviours)
                if (Object.Alive(b) && b.OnEnableCalled && b.Started) Call(b, method);
        }

        // Brings a behaviour's lifecycle up to date: Awake once it is active in a scene, then OnEnable/OnDisable
        // as its enabled and active-in-hierarchy state changes.
        internal static void Refresh(Behaviour b)
        {
            GameObject go = b.gameObject;
            if (!Object.Alive(b) || !Object.Alive(go)) return;
            bool active = !go.IsAsset && go.activeInHierarchy;
            if (active && !b.Awoken)
            {
                b.Awoken = true;
                Call(b, "Awake");
            }
            bool on = active && b.Enabled && Object.Alive(b) && go.activeInHierarchy;
            if (on == b.OnEnableCalled) return;
            b.OnEnableCalled = on;
            Call(b, on ? "OnEnable" : "OnDisable");
        }

        internal static void Refresh(GameObject go)
        {
            if (!Object.Alive(go)) return;
            foreach (Component c in go.Components.ToArray())
                if (c is Behaviour b) Refresh(b);
            foreach (Transform child in go.transform.Children.ToArray()) Refresh(child.gameObject);
        }

        internal static void BeforeDestroy(Behaviour b)
        {
            if (b.OnEnableCalled)
            {
                b.OnEnableCalled = false;
                Call(b, "OnDisable");
            }
            if (b.Awoken) Call(b, "OnDestroy");
        }

        // Calls the named parameterless method (any visibility) that the behaviour's type or a game base type declares.
        private static void Call(Behaviour b, string name)
        {
            Type type = b.GetType();
            if (!s_methods.TryGetValue((type, name), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null && t != typeof(Behaviour); t = t.BaseType)
                    method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_methods[(type, name)] = method;
            }
            if (method == null) return;
            try
            {
                object result = method.Invoke(b, null);
                if (result is IEnumerator routine && b is MonoBehaviour mb) StartCoroutine(mb, routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { Owner = owner };
            co.Frames.Push(routine);
            Step(co);
            if (!co.Done) s_coroutines.Add(co);
            return co;
        }

        // Runs a coroutine to its next yield; a yielded IEnumerator runs nested, anything else waits one frame.
        private static void Step(Coroutine co)
        {
            while (co.Frames.Count > 0)
            {
                IEnumerator top = co.Frames.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); break; }
                if (!more) { co.Frames.Pop(); continue; }
                if (top.Current is IEnumerator nested) { co.Frames.Push(nested); continue; }
                // Any yielded value that is not an IEnumerator resumes on the next Update,
                // whatever it is; Unity gives its own yield instructions, such as waiting for
                // seconds or for the fixed step, their own timing.
                return;
            }
            co.Frames.Clear();
            co.Done = true;
        }

        internal static Object Clone(Object original, Transform parent)
        {
            if (!Object.Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, null);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = CopyTree(source, map);
            root.name = source.name + "(Clone)";
            if (parent != null) root.transform.SetParentCore(parent, false);
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component c)
                {
                    CopyFields(c, pair.Value, map);
                    if (c is Behaviour b) ((Behaviour)pair.Value).Enabled = b.Enabled;
                }
            Refresh(root);
            return map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { tag = source.tag, layer = source.layer };
            go.ActiveSelf = source.ActiveSelf;
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.CopyLocal(source.transform);
            for (int i = 1; i < source.Components.Count; i++)
                map[source.Components[i]] = go.AddComponentCore(source.Components[i].GetType());
            foreach (Transform child in source.transform.Children)
                CopyTree(child.gameObject, map).transform.SetParentCore(go.transform, false);
            return go;
        }

        // Copies the instance fields declared below the engine's own base classes; references into the copied
        // hierarchy (also inside arrays and lists) are pointed at the copies.
        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            // Every instance field is copied here, NonSerialized ones included, so runtime state
            // such as a spawned flag carries over to the copy; Unity's Instantiate copies only
            // serialized fields.
            for (Type t = from.GetType(); t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour)
                 && t != typeof(MonoBehaviour) && t != typeof(Transform); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(to, Remap(f.GetValue(from), map));
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map != null && map.TryGetValue(o, out Object copy) ? copy : o;
            if (value is Array array && array.Rank == 1)
            {
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            return value;
        }
    }
}
