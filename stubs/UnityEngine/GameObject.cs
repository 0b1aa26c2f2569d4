// Stand-in for UnityEngine's GameObject (not the real engine): a named node holding its Transform and components,
// with active state, tag, layer, its scene (invalid for assets made by the host) and the GetComponent family.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public partial class GameObject
    {
        internal readonly List<Component> Components = new List<Component>();
        internal Scene SceneRef;
        internal bool ActiveSelf = true;
        private bool _dying;
        private Transform _transform;

        public GameObject(string name)
        {
            this.name = name;
            SceneRef = SceneManager.GetActiveScene();
            Attach(new Transform());
        }

        public Transform transform => _transform;
        public GameObject gameObject => this;
        public Scene scene => SceneRef;
        /// <summary>
        /// Any string is accepted and compared here; Unity reports an error for a tag that is not
        /// defined in the project's tags, both when setting it and in CompareTag.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any int is kept here; Unity rejects a layer outside 0 to 31 with an error.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => ActiveSelf;
        public bool activeInHierarchy => ActiveSelf && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy);
        internal bool IsAsset => SceneRef.handle == 0;

        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (ActiveSelf == value) return;
            ActiveSelf = value;
            EngineHost.Refresh(this);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            // Cube gets a BoxCollider and every other shape a plain Collider, and no mesh is
            // assigned; Unity gives spheres a SphereCollider, capsules and cylinders a
            // CapsuleCollider, planes and quads a MeshCollider, and fills the MeshFilter with the
            // shape's mesh.
            if (type.ToString() == "Cube") go.AddComponent<BoxCollider>(); else go.AddComponent<Collider>();
            return go;
        }

        internal void SetSceneRecursive(Scene scene)
        {
            SceneRef = scene;
            foreach (Transform child in _transform.Children) child.gameObject.SetSceneRecursive(scene);
        }

        private void Attach(Component c)
        {
            c.OwnerObject = this;
            if (c is Transform t) { _transform = t; Components.Insert(0, t); } else Components.Add(c);
        }

        // Creates and attaches a component without lifecycle calls.
        internal Component AddComponentCore(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        private Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return _transform;
            Component c = AddComponentCore(type);
            if (c is Behaviour b) EngineHost.Refresh(b);
            return c;
        }

        internal override void DestroyNow()
        {
            if (_dying) return;
            _dying = true;
            foreach (Transform child in _transform.Children.ToArray()) child.gameObject.DestroyNow();
            for (int i = Components.Count - 1; i >= 1; i--) Components[i].DestroyNow();
            _transform.SetParentCore(null, false);
            _transform.Unregister();
            Unregister();
        }

        // scope: 0 this object, 1 this and its children (depth first), 2 this and its parents.
        internal List<T> Search<T>(Type type, int scope, bool includeInactive, bool firstOnly)
        {
            var objects = new List<GameObject>();
            if (scope == 0) objects.Add(this);
            else if (scope == 1) AddSubtree(objects, includeInactive);
            else
                for (Transform t = _transform; t != null; t = t.parent)
                    if (includeInactive || t.gameObject.activeInHierarchy) objects.Add(t.gameObject);
            var found = new List<T>();
            foreach (GameObject go in objects)
                foreach (Component c in go.Components)
                    if (type.IsInstanceOfType(c))
                    {
                        found.Add((T)(object)c);
                        if (firstOnly) return found;
                    }
            return found;
        }

        private void AddSubtree(List<GameObject> into, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            into.Add(this);
            foreach (Transform child in _transform.Children) child.gameObject.AddSubtree(into, includeInactive);
        }

        internal static T First<T>(List<T> found) => found.Count > 0 ? found[0] : default;

        public T GetComponent<T>() => First(Search<T>(typeof(T), 0, true, true));
        public T GetComponentInChildren<T>(bool includeInactive = false) => First(Search<T>(typeof(T), 1, includeInactive, true));
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) => Search<T>(typeof(T), 1, includeInactive, false).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false) => First(Search<T>(typeof(T), 2, includeInactive, true));
    }

    public partial class Component
    {
        internal GameObject OwnerObject;

        public GameObject gameObject => OwnerObject;
        public Transform transform => OwnerObject?.transform;
        public override string name { get => OwnerObject != null ? OwnerObject.name : base.name; set { if (OwnerObject != null) OwnerObject.name = value; else base.name = value; } }

        public bool CompareTag(string tag) => OwnerObject.CompareTag(tag);

        public T GetComponent<T>() => OwnerObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => OwnerObject.GetComponentInChildren<T>(includeInactive);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) => OwnerObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => OwnerObject.GetComponentInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (this is Behaviour b) EngineHost.BeforeDestroy(b);
            OwnerObject?.Components.Remove(this);
            Unregister();
        }
    }

    public partial class Behaviour
    {
        internal bool Enabled = true;
        internal bool Awoken;
        internal bool Started;
        internal bool OnEnableCalled;

        public bool enabled
        {
            get => Enabled;
            set { if (Enabled == value) return; Enabled = value; EngineHost.Refresh(this); }
        }

        public bool isActiveAndEnabled => Enabled && OwnerObject != null && OwnerObject.activeInHierarchy;
    }

    public partial class MonoBehaviour
    {
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine) => EngineHost.StartCoroutine(this, routine);
    }

    public class Coroutine : Il2CppSystem.Object
    {
        internal MonoBehaviour Owner;
        internal readonly Stack<System.Collections.IEnumerator> Frames = new Stack<System.Collections.IEnumerator>();
        internal bool Done;
    }
}
