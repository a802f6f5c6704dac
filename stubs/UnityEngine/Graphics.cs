// Stand-in for the Unity engine: meshes, renderers, camera, lights, materials and shaders; no renderer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = Array.Empty<Vector3>();
        Vector3[] _normals = Array.Empty<Vector3>();
        Vector2[] _uv = Array.Empty<Vector2>();
        readonly List<int[]> _subMeshes = new List<int[]> { Array.Empty<int>() };
        Bounds _bounds;

        public Mesh() { }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public int vertexCount => _vertices.Length;
        public Bounds bounds { get => _bounds; set => _bounds = value; }

        /// <summary>Setting vertices of another count resizes the other per-vertex channels.</summary>
        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set
            {
                var next = value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone();
                if (indexFormat == IndexFormat.UInt16 && next.Length > 65535)
                {
                    Debug.LogError("Mesh.vertices is too large. A mesh may not have more than 65535 vertices when using the 16 bit index format.");
                    return;
                }
                if (next.Length != _vertices.Length)
                {
                    if (_normals.Length > 0) Array.Resize(ref _normals, next.Length);
                    if (_uv.Length > 0) Array.Resize(ref _uv, next.Length);
                }
                _vertices = next;
            }
        }

        public Vector3[] normals
        {
            get => (Vector3[])_normals.Clone();
            set => _normals = CheckChannel(value, "normals");
        }

        /// <summary>All submeshes' indices in order; setting it leaves one submesh.</summary>
        public int[] triangles
        {
            get => _subMeshes.SelectMany(s => s).ToArray();
            set
            {
                var indices = value ?? Array.Empty<int>();
                if (!CheckIndices(indices)) return;
                _subMeshes.Clear();
                _subMeshes.Add((int[])indices.Clone());
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                if (value < 0) { Debug.LogError("Mesh.subMeshCount can't be set to negative value"); return; }
                while (_subMeshes.Count > value) _subMeshes.RemoveAt(_subMeshes.Count - 1);
                while (_subMeshes.Count < value) _subMeshes.Add(Array.Empty<int>());
            }
        }

        T[] CheckChannel<T>(T[] value, string channel)
        {
            if (value == null || value.Length == 0) return Array.Empty<T>();
            if (value.Length != _vertices.Length)
            {
                Debug.LogError("Mesh.set_" + channel + ": The supplied array needs to be the same size as the Mesh.vertices array.");
                return channel == "normals" ? (T[])(object)_normals : (T[])(object)_uv;
            }
            return (T[])value.Clone();
        }

        bool CheckIndices(IReadOnlyList<int> indices)
        {
            if (indices.Count % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return false;
            }
            for (int i = 0; i < indices.Count; i++)
            {
                if (indices[i] < 0 || indices[i] >= _vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + indices.Count + ", VertexCount: " + _vertices.Length);
                    return false;
                }
            }
            return true;
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Unity accepts UV channels 0 to 7, but this stub throws ArgumentOutOfRangeException
            // for any channel other than 0 and keeps only one UV set.
            if (channel != 0) throw new ArgumentOutOfRangeException(nameof(channel), "Only UV channel 0 is kept by this stand-in.");
            _uv = CheckChannel(uvs?.ToArray(), "uv");
        }

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= _subMeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            var indices = triangles ?? Array.Empty<int>();
            if (!CheckIndices(indices)) return;
            _subMeshes[submesh] = (int[])indices.Clone();
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles?.ToArray(), submesh, true);

        public void Clear()
        {
            _vertices = Array.Empty<Vector3>();
            _normals = Array.Empty<Vector3>();
            _uv = Array.Empty<Vector2>();
            _subMeshes.Clear();
            _subMeshes.Add(Array.Empty<int>());
            _bounds = default;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { _bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            var b = new Bounds();
            b.SetMinMax(min, max);
            _bounds = b;
        }

        /// <summary>Area-weighted sum of the face normals at each vertex index, over every submesh.</summary>
        public void RecalculateNormals()
        {
            var sums = new Vector3[_vertices.Length];
            foreach (var indices in _subMeshes)
            {
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    int a = indices[i], b = indices[i + 1], c = indices[i + 2];
                    Vector3 face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                    sums[a] += face; sums[b] += face; sums[c] += face;
                }
            }
            for (int i = 0; i < sums.Length; i++) sums[i] = sums[i].normalized;
            _normals = sums;
        }

        /// <summary>Appends the instances' meshes: one submesh in all, or one per instance.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var subMeshes = new List<List<int>>();
            bool allNormals = true, allUvs = true;
            foreach (var item in combine)
            {
                var mesh = item.mesh;
                if (mesh == null) { Debug.LogError("Combine mesh instance is null."); continue; }
                Matrix4x4 matrix = useMatrices ? item.transform : Matrix4x4.identity;
                Matrix4x4 normalMatrix = Transpose(matrix.inverse);
                int offset = vertices.Count;
                foreach (var v in mesh._vertices) vertices.Add(matrix.MultiplyPoint3x4(v));
                if (mesh._normals.Length == mesh._vertices.Length) foreach (var n in mesh._normals) normals.Add(normalMatrix.MultiplyVector(n).normalized);
                else allNormals = false;
                if (mesh._uv.Length == mesh._vertices.Length) uvs.AddRange(mesh._uv); else allUvs = false;
                var source = mesh._subMeshes[Math.Min(Math.Max(item.subMeshIndex, 0), mesh._subMeshes.Count - 1)];
                List<int> target;
                if (mergeSubMeshes && subMeshes.Count > 0) target = subMeshes[0];
                else { target = new List<int>(); subMeshes.Add(target); }
                foreach (int index in source) target.Add(index + offset);
            }
            if (indexFormat == IndexFormat.UInt16 && vertices.Count > 65535)
            {
                Debug.LogError("Cannot combine into mesh that has more than 65535 vertices with the 16 bit index format.");
                return;
            }
            Clear();
            _vertices = vertices.ToArray();
            if (allNormals && normals.Count == vertices.Count) _normals = normals.ToArray();
            if (allUvs && uvs.Count == vertices.Count) _uv = uvs.ToArray();
            _subMeshes.Clear();
            if (subMeshes.Count == 0) _subMeshes.Add(Array.Empty<int>());
            foreach (var s in subMeshes) _subMeshes.Add(s.ToArray());
            RecalculateBounds();
        }

        static Matrix4x4 Transpose(Matrix4x4 m)
        {
            var t = new Matrix4x4();
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) t[r, c] = m[c, r];
            return t;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public void SetColor(string name, Color value) => _values[name] = value;
    }

    public class Renderer : Component
    {
        Material[] _materials = Array.Empty<Material>();
        internal MaterialPropertyBlock _propertyBlock;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0) _materials = new Material[1];
                _materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
        }

        /// <summary>Keeps a copy of the block's values, as Unity does.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { _propertyBlock = null; return; }
            _propertyBlock = new MaterialPropertyBlock();
            foreach (var pair in properties._values) _propertyBlock._values[pair.Key] = pair.Value;
        }

        internal virtual bool TryGetLocalBounds(out Bounds local, out bool worldSpace)
        {
            local = default;
            worldSpace = false;
            return false;
        }

        /// <summary>World-space box around the local bounds carried through the transform.</summary>
        public Bounds bounds
        {
            get
            {
                if (!TryGetLocalBounds(out var local, out bool worldSpace)) return new Bounds(transform.position, Vector3.zero);
                if (worldSpace) return local;
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 c = m.MultiplyPoint3x4(local.center), e = local.extents;
                Vector3 ax = m.MultiplyVector(new Vector3(e.x, 0, 0)), ay = m.MultiplyVector(new Vector3(0, e.y, 0)), az = m.MultiplyVector(new Vector3(0, 0, e.z));
                var extent = new Vector3(
                    Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x),
                    Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y),
                    Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
                return new Bounds(c, extent * 2f);
            }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
        internal override bool TryGetLocalBounds(out Bounds local, out bool worldSpace)
        {
            worldSpace = false;
            var filter = GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null) { local = default; return false; }
            local = filter.sharedMesh.bounds;
            return true;
        }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] _positions = { Vector3.zero, new Vector3(0, 0, 1) };

        public bool useWorldSpace { get; set; } = true;
        public bool generateLightingData { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= _positions.Length)
            {
                Debug.LogError("LineRenderer.SetPosition index out of bounds!");
                return;
            }
            _positions[index] = position;
        }

        internal override bool TryGetLocalBounds(out Bounds local, out bool worldSpace)
        {
            worldSpace = useWorldSpace;
            local = default;
            if (_positions.Length == 0) return false;
            local = new Bounds(_positions[0], Vector3.zero);
            foreach (var p in _positions) local.Encapsulate(p);
            float width = Math.Max(startWidth, endWidth);
            local.extents += new Vector3(width, width, width) * 0.5f;
            return true;
        }
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        Color = 2,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4,
    }

    public sealed class Camera : Behaviour
    {
        float? _aspect;

        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0.019607844f);
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;

        /// <summary>
        /// These always give the full target or screen size in this stub, which has no viewport
        /// rect, while Unity's pixelWidth and pixelHeight also scale by the camera's rect.
        /// </summary>
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        /// <summary>Width over height of the target until set; a set value holds.</summary>
        public float aspect
        {
            get => _aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => _aspect = value;
        }

        /// <summary>Draws nothing: the target is only cleared as the clear flags say.</summary>
        public void Render()
        {
            // Unity renders the scene's visible renderers into the target. Here a SolidColor
            // camera only fills the target with backgroundColor, and any other clear flag leaves
            // it unchanged, so a capture never shows geometry.
            var target = targetTexture;
            if (target == null) return;
            if (!target.IsCreated()) target.Create();
            if (clearFlags == CameraClearFlags.SolidColor) target.Fill(backgroundColor);
        }

        Vector3 CameraSpace(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);

        /// <summary>x and y in 0..1 from the bottom left; z is the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = CameraSpace(position);
            float tan = Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            float depth = local.z;
            if (Math.Abs(depth) < 1e-12f) depth = 1e-12f;
            return new Vector3(
                0.5f + 0.5f * local.x / (depth * tan * aspect),
                0.5f + 0.5f * local.y / (depth * tan),
                local.z);
        }

        /// <summary>The ray starts on the near plane and goes through the viewport point.</summary>
        public Ray ViewportPointToRay(Vector3 pos)
        {
            float tan = Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            var local = new Vector3((pos.x * 2f - 1f) * tan * aspect, (pos.y * 2f - 1f) * tan, 1f);
            Vector3 direction = transform.rotation * local;
            return new Ray(transform.position + direction * nearClipPlane, direction);
        }
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2,
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.80208f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>(StringComparer.Ordinal);
        static readonly Dictionary<string, Texture> GlobalTextures = new Dictionary<string, Texture>();
        internal readonly Dictionary<string, string> _properties = new Dictionary<string, string>();
        readonly bool _supported;

        internal Shader(string name) : this(name, null) { }

        /// <summary>A shader named name; source, when given, is the .shader text whose Properties block lists the properties.</summary>
        internal Shader(string name, string source)
        {
            this.name = name;
            _supported = source == null || Regex.IsMatch(source, "\\bSubShader\\s*\\{");
            if (source != null)
            {
                var declared = Regex.Match(source, "^\\s*Shader\\s+\"([^\"]+)\"", RegexOptions.Multiline);
                if (declared.Success) Known[declared.Groups[1].Value] = this;
                var block = Regex.Match(source, "Properties\\s*\\{((?:[^{}]|\\{\\s*\\})*)\\}", RegexOptions.Singleline);
                if (block.Success)
                    foreach (Match m in Regex.Matches(block.Groups[1].Value, "(?:\\[[^\\]]*\\]\\s*)*(_?\\w+)\\s*\\(\\s*\"[^\"]*\"\\s*,\\s*(\\w+)"))
                        _properties[m.Groups[1].Value] = m.Groups[2].Value;
            }
            Known[name] = this;
        }

        /// <summary>A built-in shader (no source), or one whose source has a SubShader: there is no compiler to fail.</summary>
        public bool isSupported => _supported;

        /// <summary>A shader created or loaded before under this name (its asset path or its declared name), else the one Resources loads, else null.</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (Known.TryGetValue(name, out var shader) && shader) return shader;
            return Resources.Load<Shader>(name);
        }

        public static void SetGlobalTexture(string name, Texture value) => GlobalTextures[name] = value;
    }

    public class Material : Object
    {
        readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        readonly Dictionary<string, Vector4> _vectors = new Dictionary<string, Vector4>();
        readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        /// <summary>Whether the shader declares the property (in its source's Properties block).</summary>
        public bool HasProperty(string name) => shader != null && shader._properties.ContainsKey(name);

        public void SetFloat(string name, float value) => _floats[name] = value;
        /// <summary>
        /// A property never set on this material reads as 0 even when the shader source declares a
        /// default, unlike Unity, where a new material starts from the defaults in the shader's
        /// Properties block.
        /// </summary>
        public float GetFloat(string name) => _floats.TryGetValue(name, out var v) ? v : 0f;
        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out var c) ? c : _vectors.TryGetValue(name, out var v) ? (Color)v : new Color(0, 0, 0, 0);
        public void SetVector(string name, Vector4 value) => _vectors[name] = value;
        public void SetTexture(string name, Texture value) => _textures[name] = value;
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out var t) ? t : null;

        /// <summary>The texture slots the shader declares and those set on the material.</summary>
        public string[] GetTexturePropertyNames()
        {
            var names = new List<string>();
            if (shader != null)
                foreach (var p in shader._properties)
                    if (p.Value == "2D" || p.Value == "3D" || p.Value == "Cube" || p.Value == "2DArray" || p.Value == "CubeArray") names.Add(p.Key);
            foreach (var key in _textures.Keys) if (!names.Contains(key)) names.Add(key);
            return names.ToArray();
        }
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3,
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8,
    }

    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleAndCrop = 1,
        ScaleToFit = 2,
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientSkyColor { get => ambientLight; set => ambientLight = value; }
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static DefaultReflectionMode defaultReflectionMode { get; set; } = DefaultReflectionMode.Skybox;
        public static Texture customReflectionTexture { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;
    }
}
