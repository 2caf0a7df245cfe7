// Stand-in for the Unity engine's graphics types (meshes, renderers, materials, shaders, GL,
// cameras, textures, sprites and asset bundles). Plain: nothing is drawn; GL keeps the line
// vertices drawn in the current frame and materials keep what they are given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }

    public enum ShadowCastingMode { Off }

    public enum BlendMode { SrcAlpha, OneMinusSrcAlpha }

    public enum CullMode { Off }

    public enum CompareFunction { Always }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }

    public enum TextureWrapMode { Clamp }

    public enum FilterMode { Bilinear }

    public sealed class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals = new Vector3[0];
        private Vector4[] m_tangents = new Vector4[0];
        private Color[] m_colors = new Color[0];
        private List<Vector4>[] m_uvs = Enumerable.Range(0, 8).Select(_ => new List<Vector4>()).ToArray();
        private List<int[]> m_triangles = new List<int[]> { new int[0] };

        /// <summary>Read-only in Unity, where the import settings decide it; the host sets it here.</summary>
        public bool isReadable { get; set; } = true;
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount { get { return m_vertices.Length; } }
        public Vector3[] vertices { get { return (Vector3[])m_vertices.Clone(); } set { m_vertices = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get { return (Vector3[])m_normals.Clone(); } }
        public Vector4[] tangents { get { return (Vector4[])m_tangents.Clone(); } }
        public Color[] colors { get { return (Color[])m_colors.Clone(); } }

        public int subMeshCount
        {
            get { return m_triangles.Count; }
            set
            {
                while (m_triangles.Count < value) m_triangles.Add(new int[0]);
                if (m_triangles.Count > value) m_triangles.RemoveRange(value, m_triangles.Count - value);
            }
        }

        public int[] GetTriangles(int submesh) { return (int[])m_triangles[submesh].Clone(); }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds)
        {
            m_triangles[submesh] = triangles.ToArray();
            if (calculateBounds) RecalculateBounds();
        }

        public void SetVertices(List<Vector3> inVertices) { m_vertices = inVertices.ToArray(); }
        public void SetNormals(List<Vector3> inNormals) { m_normals = inNormals.ToArray(); }
        public void SetTangents(List<Vector4> inTangents) { m_tangents = inTangents.ToArray(); }
        public void SetColors(List<Color> inColors) { m_colors = inColors.ToArray(); }
        public void SetUVs(int channel, List<Vector4> uvs) { m_uvs[channel] = new List<Vector4>(uvs); }

        public void GetUVs(int channel, List<Vector4> uvs)
        {
            uvs.Clear();
            uvs.AddRange(m_uvs[channel]);
        }

        public void RecalculateBounds()
        {
            var result = new Bounds(m_vertices.FirstOrDefault(), Vector3.zero);
            foreach (Vector3 vertex in m_vertices) result.Encapsulate(vertex);
            bounds = result;
        }

        internal static Mesh UnitCube()
        {
            var mesh = new Mesh { name = "Cube" };
            mesh.vertices = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) - 0.5f, (i >> 1 & 1) - 0.5f, (i >> 2 & 1) - 0.5f)).ToArray();
            mesh.SetTriangles(new List<int> { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0, true);
            return mesh;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get { return sharedMaterials.FirstOrDefault(); }
            set { sharedMaterials = new[] { value }; }
        }

        /// <summary>The world-axis box around the mesh.</summary>
        public Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                Bounds local = filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new Bounds();
                var world = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
                for (int corner = 1; corner < 8; corner++)
                    world.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents,
                        new Vector3((corner & 1) * 2 - 1, (corner >> 1 & 1) * 2 - 1, (corner >> 2 & 1) * 2 - 1))));
                return world;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class Shader : Object
    {
        private static readonly string[] Known = { "Sprites/Default", "UI/Default", "Unlit/Color", "Hidden/Internal-Colored" };

        /// <summary>
        /// Always true here; in Unity the answer depends on the graphics hardware.
        /// </summary>
        public bool isSupported { get { return true; } }

        public static Shader Find(string name)
        {
            // Only these four names are found, so "Standard", which CreatePrimitive uses, gives
            // null here, unlike Unity.
            return Known.Contains(name) ? new Shader { name = name } : null;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, int> m_ints = new Dictionary<string, int>();

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; set; }
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public int renderQueue { get; set; }
        public Texture mainTexture { get; set; }
        public void SetInt(string name, int value) { m_ints[name] = value; }
        public bool SetPass(int pass) { return true; }
        /// <summary>
        /// Unity answers from the shader's declared properties; here _Color and _MainTex always
        /// count, plus any name set through SetInt.
        /// </summary>
        public bool HasProperty(string name) { return name == "_Color" || name == "_MainTex" || m_ints.ContainsKey(name); }
        public Texture GetTexture(string name) { return name == "_MainTex" ? mainTexture : null; }
        /// <summary>
        /// The name is ignored and the main colour returned, unlike Unity, which reads the named
        /// property.
        /// </summary>
        public Color GetColor(string name) { return color; }
    }

    public static class GL
    {
        public const int LINES = 1;

        /// <summary>The line vertices drawn in the current frame, each with its colour.</summary>
        public static readonly List<KeyValuePair<Vector3, Color>> Vertices = new List<KeyValuePair<Vector3, Color>>();
        private static Color s_color;

        public static void PushMatrix() { }
        public static void PopMatrix() { }
        /// <summary>
        /// The matrix is ignored, so Vertex records points exactly as given, untransformed.
        /// </summary>
        public static void MultMatrix(Matrix4x4 m) { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { s_color = c; }
        public static void Vertex(Vector3 v) { Vertices.Add(new KeyValuePair<Vector3, Color>(v, s_color)); }
    }

    public sealed class Camera : Behaviour
    {
        public static Camera current { get; internal set; }
        /// <summary>
        /// Any enabled camera counts here, while Unity requires the camera to be tagged
        /// "MainCamera".
        /// </summary>
        public static Camera main { get { return FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled); } }
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] m_pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { m_pixels = new Color32[width * height]; }

        public void SetPixels32(Color32[] colors) { m_pixels = (Color32[])colors.Clone(); }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            // The rect, pivot and pixels-per-unit are ignored; only the texture is kept.
            return new Sprite { texture = texture };
        }
    }

    /// <summary>
    /// Reads the placeholder bundle: a text file naming one asset a line. A listed model loads as
    /// a blank cube, a listed sprite as a blank one.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private string[] m_assets;
        private GameObject m_root;

        public static AssetBundle LoadFromFile(string path)
        {
            try
            {
                var bundle = new AssetBundle { m_assets = File.ReadAllLines(path).Select(l => l.Trim()).ToArray(), m_root = new GameObject(Path.GetFileName(path)) };
                bundle.m_root.SetActive(false);
                return bundle;
            }
            catch (IOException)
            {
                return null;
            }
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!m_assets.Contains(name)) return null;
            if (typeof(T) == typeof(Sprite))
                return Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = name }, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 100f) as T;
            if (typeof(T) != typeof(GameObject)) return null;
            GameObject model = GameObject.CreatePrimitive(PrimitiveType.Cube);
            model.name = name;
            model.transform.SetParent(m_root.transform, false);
            return model as T;
        }
    }
}
