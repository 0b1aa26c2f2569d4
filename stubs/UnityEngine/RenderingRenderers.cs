// Stand-in for UnityEngine's renderers, materials, shaders and meshes (not the real engine): plain state holders of what
// is set (a renderer is not rebuilt); bounds, mesh bounds and normals are real math; nothing is drawn.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public partial class Renderer
    {
        private bool _enabled = true;
        private Material[] _sharedMaterials = new Material[1];

        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool forceRenderingOff;

        public Material sharedMaterial
        {
            get => _sharedMaterials.Length > 0 ? _sharedMaterials[0] : null;
            set { if (_sharedMaterials.Length == 0) _sharedMaterials = new Material[1]; _sharedMaterials[0] = value; }
        }

        // The first get makes this renderer's own copy of the shared material, as in the engine.
        public Material material
        {
            get
            {
                Material shared = sharedMaterial;
                if (shared == null || shared.InstanceOwner == this) return shared;
                var instance = new Material(shared) { name = shared.name + " (Instance)", InstanceOwner = this };
                sharedMaterial = instance;
                return instance;
            }
            set
            {
                if (value != null) value.InstanceOwner = this;
                sharedMaterial = value;
            }
        }

        // World axis-aligned box of the mesh drawn (a MeshFilter's or a skinned mesh), or a point at the transform.
        public Bounds bounds
        {
            get
            {
                if (this is LineRenderer line) return line.PositionBounds();
                Mesh mesh = this is SkinnedMeshRenderer skinned ? skinned.sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                return WorldBounds(transform, mesh.bounds);
            }
        }

        internal static Bounds WorldBounds(Transform t, Bounds local)
        {
            Vector3 min = local.min, max = local.max;
            var result = new Bounds(t.TransformPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                result.Encapsulate(t.TransformPoint(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
            return result;
        }
    }

    public partial class SkinnedMeshRenderer
    {
        public Mesh sharedMesh;
    }

    public partial class MeshFilter
    {
        public Mesh sharedMesh;
    }

    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3, Static = 4 }

    public enum LineAlignment { View = 0, TransformZ = 1 }

    public partial class LineRenderer
    {
        private Vector3[] _positions = new Vector3[0];

        public bool useWorldSpace = true;
        public float widthMultiplier = 1f;
        public AnimationCurve widthCurve = new AnimationCurve(new Keyframe(0f, 1f));
        public Gradient colorGradient = new Gradient();
        public LineTextureMode textureMode;
        public LineAlignment alignment;
        public int numCornerVertices;
        public int numCapVertices;

        public int positionCount
        {
            get => _positions.Length;
            set => System.Array.Resize(ref _positions, Mathf.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;

        // The width at either end is the curve's value there times the multiplier.
        public float startWidth { get => widthCurve.Evaluate(0f) * widthMultiplier; set => SetEndWidth(0f, value); }
        public float endWidth { get => widthCurve.Evaluate(1f) * widthMultiplier; set => SetEndWidth(1f, value); }

        private void SetEndWidth(float time, float width)
        {
            float start = startWidth, end = endWidth;
            if (time == 0f) start = width; else end = width;
            if (widthMultiplier <= 0f) widthMultiplier = 1f;
            widthCurve = new AnimationCurve(new Keyframe(0f, start / widthMultiplier), new Keyframe(1f, end / widthMultiplier));
        }

        internal Bounds PositionBounds()
        {
            if (_positions.Length == 0) return new Bounds(transform.position, Vector3.zero);
            Vector3 first = useWorldSpace ? _positions[0] : transform.TransformPoint(_positions[0]);
            var result = new Bounds(first, Vector3.zero);
            foreach (Vector3 p in _positions) result.Encapsulate(useWorldSpace ? p : transform.TransformPoint(p));
            return result;
        }
    }

    public struct Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    // Keys are joined by straight lines (no tangents); before the first and after the last key the value holds.
    public partial class AnimationCurve
    {
        private Keyframe[] _keys;

        public AnimationCurve(params Keyframe[] keys) { _keys = (Keyframe[])(keys ?? new Keyframe[0]).Clone(); System.Array.Sort(_keys, (a, b) => a.time.CompareTo(b.time)); }

        public float Evaluate(float time)
        {
            if (_keys.Length == 0) return 0f;
            if (time <= _keys[0].time) return _keys[0].value;
            for (int i = 1; i < _keys.Length; i++)
                if (time <= _keys[i].time)
                    return Mathf.Lerp(_keys[i - 1].value, _keys[i].value, Mathf.InverseLerp(_keys[i - 1].time, _keys[i].time, time));
            return _keys[_keys.Length - 1].value;
        }
    }

    public partial class Gradient { }

    public partial class Material
    {
        private List<KeyValuePair<int, object>> _properties = new List<KeyValuePair<int, object>>();
        internal Renderer InstanceOwner;

        public Shader shader;

        internal Material() { }
        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _properties = new List<KeyValuePair<int, object>>(source._properties);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public void SetColor(string name, Color value) => Set(Shader.PropertyToID(name), value);
        public Color GetColor(string name) => Get(Shader.PropertyToID(name), Color.white);
        public void SetFloat(int nameID, float value) => Set(nameID, value);

        private int IndexOf(int id) => _properties.FindIndex(p => p.Key == id);

        private void Set(int id, object value)
        {
            int i = IndexOf(id);
            if (i >= 0) _properties[i] = new KeyValuePair<int, object>(id, value);
            else _properties.Add(new KeyValuePair<int, object>(id, value));
        }

        private T Get<T>(int id, T fallback)
        {
            int i = IndexOf(id);
            return i >= 0 && _properties[i].Value is T value ? value : fallback;
        }
    }

    public partial class Shader
    {
        private static readonly Dictionary<string, Shader> s_byName = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_propertyIds = new Dictionary<string, int>();

        // Every shader name is known here: the first lookup makes the shader object, later ones return it.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            // Unlike Unity, where Shader.Find returns null for a shader that is not included, this
            // stub only gives null for a null name.
            if (!s_byName.TryGetValue(name, out Shader shader) || shader == null)
                s_byName[name] = shader = new Shader { name = name };
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!s_propertyIds.TryGetValue(name, out int id)) s_propertyIds[name] = id = s_propertyIds.Count + 1;
            return id;
        }
    }

    public partial class Mesh
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private int[] _triangles = new int[0];

        public Bounds bounds;

        public int vertexCount => _vertices.Length;

        public Il2CppStructArray<Vector3> vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value ?? new Vector3[0]; }
        public Il2CppStructArray<Vector2> uv { get => (Vector2[])_uv.Clone(); set => _uv = (Vector2[])value ?? new Vector2[0]; }
        /// <summary>
        /// Unlike Unity, where assigning triangles recalculates the mesh bounds, this stub leaves
        /// bounds unchanged until RecalculateBounds is called.
        /// </summary>
        public Il2CppStructArray<int> triangles { get => (int[])_triangles.Clone(); set => _triangles = (int[])value ?? new int[0]; }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Each vertex normal is the normalized sum of the face normals (area-weighted) of the triangles that use it.
        public void RecalculateNormals()
        {
            var sums = new Vector3[_vertices.Length];
            for (int i = 0; i + 2 < _triangles.Length; i += 3)
            {
                int a = _triangles[i], b = _triangles[i + 1], c = _triangles[i + 2];
                Vector3 face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                sums[a] += face; sums[b] += face; sums[c] += face;
            }
            for (int i = 0; i < sums.Length; i++) sums[i] = sums[i].normalized;
            _normals = sums;
        }
    }
}
