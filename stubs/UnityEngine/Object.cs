// Stand-in for UnityEngine's Object (not the real engine): a registry of live objects in creation order,
// destroyed-equals-null, instance ids, Destroy, Instantiate, DontDestroyOnLoad and the FindObjects family.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public partial class Object
    {
        internal static readonly SortedDictionary<int, Object> Live = new SortedDictionary<int, Object>();
        private static int s_nextId;

        private int _instanceId;
        private string _name = string.Empty;
        internal bool Destroyed;

        public Object() { Register(); }

        internal void Register()
        {
            _instanceId = ++s_nextId;
            Destroyed = false;
            Live[_instanceId] = this;
        }

        internal void Unregister()
        {
            Destroyed = true;
            Live.Remove(_instanceId);
        }

        public virtual string name { get => _name; set => _name = value ?? string.Empty; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _instanceId;

        internal static bool Alive(Object o) => (object)o != null && !o.Destroyed;

        public static bool operator ==(Object a, Object b) => !Alive(a) && !Alive(b) || ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && Destroyed;
        public override int GetHashCode() => _instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Ends the object at once; GameObject and Component override this with their lifecycle.
        internal virtual void DestroyNow() => Unregister();

        /// <summary>
        /// Unlike Unity, which puts off destruction until after the current Update loop, this stub
        /// ends the object at once through DestroyNow, so it compares equal to null right after the
        /// call.
        /// </summary>
        public static void Destroy(Object obj) { if (Alive(obj)) obj.DestroyNow(); }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!Alive(go)) return;
            go.transform.root.gameObject.SetSceneRecursive(SceneManagement.SceneManager.DontDestroyScene());
        }

        public static T Instantiate<T>(T original) where T : Object => (T)EngineHost.Clone(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)EngineHost.Clone(original, parent);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = (T)EngineHost.Clone(original, null);
            Transform t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }

        // Live scene objects: GameObjects and Components in a valid scene, active unless includeInactive,
        // without DontSave hide flags.
        internal static List<T> FindLive<T>(Type type, bool includeInactive) where T : class
        {
            var result = new List<T>();
            foreach (Object o in new List<Object>(Live.Values))
            {
                if (!type.IsInstanceOfType(o) || (o.hideFlags & HideFlags.DontSave) != 0) continue;
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (!Alive(go) || !go.scene.IsValid() || !includeInactive && !go.activeInHierarchy) continue;
                result.Add(o as T);
            }
            return result;
        }

        /// <summary>
        /// The sortMode argument is ignored in this stub: results always come in ascending instance
        /// id order, which is the order of the Live registry.
        /// </summary>
        public static Il2CppArrayBase<T> FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => FindLive<T>(typeof(T), findObjectsInactive == FindObjectsInactive.Include).ToArray();

        public static Il2CppArrayBase<T> FindObjectsOfType<T>(bool includeInactive = false) where T : Object
            => FindLive<T>(typeof(T), includeInactive).ToArray();

        public static T FindObjectOfType<T>(bool includeInactive = false) where T : Object
        {
            List<T> found = FindLive<T>(typeof(T), includeInactive);
            return found.Count > 0 ? found[0] : null;
        }
    }

    public static partial class Resources
    {
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type)
        {
            var result = new List<Object>();
            foreach (Object o in Object.Live.Values)
                if (type.SystemType.IsInstanceOfType(o)) result.Add(o);
            return result.ToArray();
        }

        public static Object InstanceIDToObject(int instanceID)
            => Object.Live.TryGetValue(instanceID, out Object o) ? o : null;
    }
}
