// Stand-in for the Unity engine's rendering data (no engine on this machine): meshes, shaders, materials,
// textures, renderers, cameras and lights as plain data with real bookkeeping. There is no renderer here:
// nothing is drawn, a camera only clears its target texture, and SystemInfo reports no graphics device.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Plain-data imitations of Unity's mesh, shader, material, texture, renderer, camera and light
    /// classes. Meshes check and copy the arrays they are given. Materials keep their property
    /// values in dictionaries. Renderers and mesh filters hand out their own copies of materials
    /// and meshes on first access. Texture pixels live on the CPU and move only through camera
    /// clearing, ReadPixels and image loading.
    /// </summary>
    public enum IndexFormat { UInt16, UInt32 }
    public enum GraphicsDeviceType { Null, Direct3D11, OpenGLCore, Vulkan, Metal }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8, RGB24, RGBA32, ARGB32 }
    public enum CameraClearFlags { Skybox, SolidColor, Depth, Nothing }
    public enum LightType { Spot, Directional, Point }
    public enum RenderTextureFormat { ARGB32, Default }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    // Triangle mesh data: vertex attributes, index lists per submesh, bounds.
    public class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals = new Vector3[0];
        private Vector4[] m_tangents = new Vector4[0];
        private Color[] m_colors = new Color[0];
        private Vector2[][] m_uvs = new Vector2[8][];
        private List<int[]> m_submeshes = new List<int[]> { new int[0] };

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        /// <summary>
        /// Always true in this stub, unlike Unity, where a mesh imported without read/write access
        /// reports false.
        /// </summary>
        public bool isReadable { get { return true; } }
        public int vertexCount { get { return m_vertices.Length; } }

        public Vector3[] vertices
        {
            get { return (Vector3[])m_vertices.Clone(); }
            set
            {
                Vector3[] v = value ?? new Vector3[0];
                if (indexFormat == IndexFormat.UInt16 && v.Length > 65535)
                {
                    throw new ArgumentException("a mesh with 16-bit indices holds at most 65535 vertices, got " + v.Length);
                }
                m_vertices = (Vector3[])v.Clone();
            }
        }
        public Vector3[] normals { get { return (Vector3[])m_normals.Clone(); } set { m_normals = Attr(value, "normals"); } }
        public Vector4[] tangents { get { return (Vector4[])m_tangents.Clone(); } set { m_tangents = Attr(value, "tangents"); } }
        public Color[] colors { get { return (Color[])m_colors.Clone(); } set { m_colors = Attr(value, "colors"); } }
        public Vector2[] uv { get { return m_uvs[0] == null ? new Vector2[0] : (Vector2[])m_uvs[0].Clone(); } set { m_uvs[0] = Attr(value, "uv"); } }

        // All submeshes' indices, one after the other; setting makes a single submesh.
        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (int[] s in m_submeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                // Setting triangles here leaves bounds unchanged, unlike Unity, which recalculates
                // the bounding volume when a triangle array is assigned; only SetTriangles below
                // recalculates here.
                m_submeshes = new List<int[]> { Indices(value ?? new int[0]) };
            }
        }

        public int subMeshCount
        {
            get { return m_submeshes.Count; }
            set
            {
                if (value < 1) throw new ArgumentOutOfRangeException(nameof(value));
                while (m_submeshes.Count < value) m_submeshes.Add(new int[0]);
                if (m_submeshes.Count > value) m_submeshes.RemoveRange(value, m_submeshes.Count - value);
            }
        }

        // An attribute array must match the vertex count (or be empty); null clears it.
        private T[] Attr<T>(T[] value, string what)
        {
            if (value == null || value.Length == 0) return new T[0];
            if (value.Length != m_vertices.Length)
            {
                throw new ArgumentException("mesh " + name + ": " + what + " has " + value.Length + " entries for " + m_vertices.Length + " vertices");
            }
            return (T[])value.Clone();
        }

        private int[] Indices(IList<int> idx)
        {
            if (idx.Count % 3 != 0) throw new ArgumentException("mesh " + name + ": triangle index count " + idx.Count + " is not a multiple of 3");
            int[] copy = new int[idx.Count];
            for (int i = 0; i < copy.Length; i++)
            {
                if (idx[i] < 0 || idx[i] >= m_vertices.Length)
                {
                    throw new ArgumentException("mesh " + name + ": index " + idx[i] + " is outside the " + m_vertices.Length + " vertices");
                }
                copy[i] = idx[i];
            }
            return copy;
        }

        public void SetVertices(List<Vector3> v) { vertices = v == null ? null : v.ToArray(); }
        public void SetNormals(List<Vector3> n) { normals = n == null ? null : n.ToArray(); }

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel < 0 || channel >= m_uvs.Length) throw new ArgumentOutOfRangeException(nameof(channel));
            m_uvs[channel] = Attr(uvs == null ? null : uvs.ToArray(), "uv" + channel);
        }

        public void SetTriangles(List<int> tris, int submesh) { SetTriangles(tris == null ? new int[0] : tris.ToArray(), submesh); }

        public void SetTriangles(int[] tris, int submesh)
        {
            if (submesh < 0 || submesh >= m_submeshes.Count) throw new ArgumentOutOfRangeException(nameof(submesh));
            m_submeshes[submesh] = Indices(tris ?? new int[0]);
            RecalculateBounds();
        }

        public uint GetIndexCount(int submesh)
        {
            if (submesh < 0 || submesh >= m_submeshes.Count) throw new ArgumentOutOfRangeException(nameof(submesh));
            return (uint)m_submeshes[submesh].Length;
        }

        // Axis-aligned box around every vertex; an empty mesh gets a zero box at the origin.
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = m_vertices[0], max = m_vertices[0];
            foreach (Vector3 v in m_vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Per-vertex tangents from the UV (channel 0) gradients of the triangles, made perpendicular to the
        // normal; w is the handedness (bitangent = cross(normal, tangent) * w).
        public void RecalculateTangents()
        {
            int count = m_vertices.Length;
            Vector2[] uv = m_uvs[0] ?? new Vector2[0];
            Vector3[] tan = new Vector3[count], bit = new Vector3[count];
            if (uv.Length == count)
            {
                foreach (int[] s in m_submeshes)
                {
                    for (int i = 0; i + 2 < s.Length; i += 3)
                    {
                        int i0 = s[i], i1 = s[i + 1], i2 = s[i + 2];
                        Vector3 e1 = m_vertices[i1] - m_vertices[i0], e2 = m_vertices[i2] - m_vertices[i0];
                        float du1 = uv[i1].x - uv[i0].x, dv1 = uv[i1].y - uv[i0].y;
                        float du2 = uv[i2].x - uv[i0].x, dv2 = uv[i2].y - uv[i0].y;
                        float det = du1 * dv2 - du2 * dv1;
                        if (Math.Abs(det) < 1e-12f) continue;     // UVs collapsed on this triangle
                        float r = 1f / det;
                        Vector3 t = (e1 * dv2 - e2 * dv1) * r;
                        Vector3 b = (e2 * du1 - e1 * du2) * r;
                        tan[i0] += t; tan[i1] += t; tan[i2] += t;
                        bit[i0] += b; bit[i1] += b; bit[i2] += b;
                    }
                }
            }
            Vector4[] result = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 n = i < m_normals.Length ? m_normals[i] : Vector3.zero;
                Vector3 t = tan[i] - n * Vector3.Dot(n, tan[i]);   // Gram-Schmidt against the normal
                if (t.sqrMagnitude < 1e-20f)
                {
                    // No usable UV gradient: any direction perpendicular to the normal.
                    Vector3 axis = Math.Abs(n.x) < 0.9f ? new Vector3(1f, 0f, 0f) : new Vector3(0f, 1f, 0f);
                    t = n.sqrMagnitude > 0f ? Vector3.Cross(axis, n) : axis;
                }
                t = t.normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), bit[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            m_tangents = result;
        }

        // An independent copy (what MeshFilter.mesh hands out).
        internal Mesh Copy()
        {
            Mesh m = new Mesh();
            m.name = name + " Instance";
            m.indexFormat = indexFormat;
            m.m_vertices = (Vector3[])m_vertices.Clone();
            m.m_normals = (Vector3[])m_normals.Clone();
            m.m_tangents = (Vector4[])m_tangents.Clone();
            m.m_colors = (Color[])m_colors.Clone();
            for (int i = 0; i < m_uvs.Length; i++) m.m_uvs[i] = m_uvs[i] == null ? null : (Vector2[])m_uvs[i].Clone();
            m.m_submeshes = new List<int[]>();
            foreach (int[] s in m_submeshes) m.m_submeshes.Add((int[])s.Clone());
            m.bounds = bounds;
            return m;
        }
    }

    // A shader is only its name and its declared property list here.
    public class Shader : Object
    {
        private static readonly List<Shader> s_all = new List<Shader>();
        private readonly List<(string name, ShaderPropertyType type)> m_props = new List<(string name, ShaderPropertyType type)>();

        /// <summary>
        /// This public constructor and the static list it fills exist only in this stub: Unity
        /// shaders come from assets and have no public constructor, so Find here sees only shaders
        /// built this way.
        /// </summary>
        public Shader(string name, params (string name, ShaderPropertyType type)[] properties)
        {
            this.name = name;
            if (properties != null) m_props.AddRange(properties);
            s_all.Add(this);
        }

        // The first live shader made under that name, or null.
        public static Shader Find(string name)
        {
            foreach (Shader s in s_all) if (s != null && s.name == name) return s;
            return null;
        }

        public int GetPropertyCount() { return m_props.Count; }
        public string GetPropertyName(int index) { return m_props[Check(index)].name; }
        public ShaderPropertyType GetPropertyType(int index) { return m_props[Check(index)].type; }

        public int FindPropertyIndex(string propertyName)
        {
            for (int i = 0; i < m_props.Count; i++) if (m_props[i].name == propertyName) return i;
            return -1;
        }

        private int Check(int index)
        {
            if (index < 0 || index >= m_props.Count) throw new ArgumentOutOfRangeException(nameof(index), "shader " + name + " has " + m_props.Count + " properties");
            return index;
        }
    }

    // A shader plus property values and keywords. Values are stored even for properties the shader
    // does not declare; reading an unset property gives 0, black or null.
    public class Material : Object
    {
        private Dictionary<string, float> m_floats = new Dictionary<string, float>();
        private Dictionary<string, int> m_ints = new Dictionary<string, int>();
        private Dictionary<string, Vector4> m_vectors = new Dictionary<string, Vector4>();   // colours and vectors share it
        private Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
        private Dictionary<string, Vector2> m_scales = new Dictionary<string, Vector2>();
        private Dictionary<string, Vector2> m_offsets = new Dictionary<string, Vector2>();
        private HashSet<string> m_keywords = new HashSet<string>();

        public Shader shader { get; set; }

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            name = source.name;
            shader = source.shader;
            m_floats = new Dictionary<string, float>(source.m_floats);
            m_ints = new Dictionary<string, int>(source.m_ints);
            m_vectors = new Dictionary<string, Vector4>(source.m_vectors);
            m_textures = new Dictionary<string, Texture>(source.m_textures);
            m_scales = new Dictionary<string, Vector2>(source.m_scales);
            m_offsets = new Dictionary<string, Vector2>(source.m_offsets);
            m_keywords = new HashSet<string>(source.m_keywords);
        }

        public bool HasProperty(string propertyName) { return shader != null && shader.FindPropertyIndex(propertyName) >= 0; }

        private static T Get<T>(Dictionary<string, T> d, string key, T fallback) { T v; return d.TryGetValue(key, out v) ? v : fallback; }

        public float GetFloat(string n) { return Get(m_floats, n, 0f); }
        public void SetFloat(string n, float value) { m_floats[n] = value; }
        // The old integer calls keep their value as a float, as the engine does.
        public int GetInt(string n) { return (int)GetFloat(n); }
        public void SetInt(string n, int value) { SetFloat(n, value); }
        public int GetInteger(string n) { return Get(m_ints, n, 0); }
        public void SetInteger(string n, int value) { m_ints[n] = value; }

        public Vector4 GetVector(string n) { return Get(m_vectors, n, new Vector4(0f, 0f, 0f, 0f)); }
        public Color GetColor(string n) { Vector4 v; return m_vectors.TryGetValue(n, out v) ? new Color(v.x, v.y, v.z, v.w) : new Color(0f, 0f, 0f, 1f); }
        public void SetColor(string n, Color value) { m_vectors[n] = new Vector4(value.r, value.g, value.b, value.a); }

        public Texture GetTexture(string n) { return Get(m_textures, n, null); }
        public void SetTexture(string n, Texture value) { m_textures[n] = value; }
        public Vector2 GetTextureScale(string n) { return Get(m_scales, n, new Vector2(1f, 1f)); }
        public void SetTextureScale(string n, Vector2 value) { m_scales[n] = value; }
        public Vector2 GetTextureOffset(string n) { return Get(m_offsets, n, new Vector2(0f, 0f)); }
        public void SetTextureOffset(string n, Vector2 value) { m_offsets[n] = value; }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }

        public void EnableKeyword(string keyword) { m_keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { m_keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { return m_keywords.Contains(keyword); }

        public string[] shaderKeywords
        {
            get { string[] k = new string[m_keywords.Count]; m_keywords.CopyTo(k); Array.Sort(k, StringComparer.Ordinal); return k; }
            set { m_keywords = new HashSet<string>(value ?? new string[0]); }
        }
    }

    public class Texture : Object
    {
        internal int m_width, m_height;
        public int width { get { return m_width; } }
        public int height { get { return m_height; } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    // CPU-side pixels, row 0 at the bottom. Apply has no GPU to upload to.
    public class Texture2D : Texture
    {
        private Color32[] m_pixels;
        private bool m_readable = true;
        public TextureFormat format { get; private set; }
        public bool isReadable { get { return m_readable; } }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// mipChain is ignored in this stub: only the base level of pixels is stored, whereas Unity
        /// also allocates a mip chain when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.format = format;
            Resize(width, height);
        }

        private void Resize(int w, int h)
        {
            if (w <= 0 || h <= 0) throw new ArgumentException("texture size must be positive, got " + w + "x" + h);
            m_width = w; m_height = h;
            m_pixels = new Color32[w * h];
        }

        private void Readable()
        {
            if (!m_readable) throw new InvalidOperationException("texture " + name + " is not readable");
        }

        // What the format can hold: RGB24 has no alpha, Alpha8 nothing but alpha.
        private Color32 Fit(Color32 c)
        {
            if (format == TextureFormat.RGB24) c.a = 255;
            else if (format == TextureFormat.Alpha8) { c.r = 255; c.g = 255; c.b = 255; }
            return c;
        }

        public Color32[] GetPixels32() { Readable(); return (Color32[])m_pixels.Clone(); }

        public void SetPixels32(Color32[] colors)
        {
            Readable();
            if (colors == null || colors.Length != m_pixels.Length) throw new ArgumentException("SetPixels32 needs " + m_pixels.Length + " pixels");
            for (int i = 0; i < colors.Length; i++) m_pixels[i] = Fit(colors[i]);
        }

        /// <summary>
        /// updateMipmaps is ignored here, and nothing is uploaded; only the readable flag can
        /// change.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            Readable();
            if (makeNoLongerReadable) m_readable = false;
        }

        // Copies a block of RenderTexture.active's pixels to (destX, destY); parts outside either are dropped.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            Readable();
            RenderTexture rt = RenderTexture.active;
            // Unity reads from the screen when no RenderTexture is active, but this stub throws
            // instead.
            if (rt == null) throw new InvalidOperationException("ReadPixels: no active RenderTexture (there is no screen to read here)");
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= rt.width || fy >= rt.height) continue;
                    if (tx < 0 || ty < 0 || tx >= m_width || ty >= m_height) continue;
                    m_pixels[ty * m_width + tx] = Fit(rt.m_pixels[fy * rt.width + fx]);
                }
            }
        }

        // Replaces size and pixels (rows given top first, as image files store them).
        internal void LoadTopDown(int w, int h, byte[] rgba, bool markNonReadable)
        {
            Resize(w, h);
            for (int y = 0; y < h; y++)
            {
                int src = (h - 1 - y) * w * 4;
                for (int x = 0; x < w; x++, src += 4) m_pixels[y * w + x] = new Color32(rgba[src], rgba[src + 1], rgba[src + 2], rgba[src + 3]);
            }
            // Always RGBA32 in this stub, whatever the image file was, whereas Unity picks the
            // format by file type, for example RGB24 for a JPEG.
            format = TextureFormat.RGBA32;
            m_readable = !markNonReadable;
        }
    }

    // Decodes PNG and JPEG bytes into a texture with StbImageSharp.
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data) { return LoadImage(tex, data, false); }

        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult img;
            try
            {
                // StbImageSharp also decodes formats beyond PNG and JPEG, so this stub can accept
                // data that Unity's LoadImage would reject.
                img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (img == null || img.Width <= 0 || img.Height <= 0 || img.Data == null || img.Data.Length < img.Width * img.Height * 4) return false;
            tex.LoadTopDown(img.Width, img.Height, img.Data, markNonReadable);
            return true;
        }
    }

    public class Renderer : Component
    {
        [SerializeField] private Material[] m_materials = new Material[0];
        [SerializeField] private ShadowCastingMode m_shadows = ShadowCastingMode.On;
        private readonly List<Material> m_instances = new List<Material>();   // copies made by material/materials

        public bool enabled { get { return m_enabled; } set { m_enabled = value; } }
        public ShadowCastingMode shadowCastingMode { get { return m_shadows; } set { m_shadows = value; } }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_materials.Clone(); }
            set { m_materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        }

        public Material sharedMaterial
        {
            get { return m_materials.Length > 0 ? m_materials[0] : null; }
            set
            {
                Material[] m = m_materials.Length > 0 ? (Material[])m_materials.Clone() : new Material[1];
                m[0] = value;
                m_materials = m;
            }
        }

        // This renderer's own copy of each material, made on first use.
        private Material Own(int i)
        {
            Material m = m_materials[i];
            if (m == null || m_instances.Contains(m)) return m;
            Material copy = new Material(m);
            copy.name = m.name + " (Instance)";
            m_instances.Add(copy);
            m_materials[i] = copy;
            return copy;
        }

        public Material material
        {
            get { return m_materials.Length > 0 ? Own(0) : null; }
            set { sharedMaterial = value; }
        }

        public Material[] materials
        {
            get
            {
                m_materials = (Material[])m_materials.Clone();
                for (int i = 0; i < m_materials.Length; i++) Own(i);
                return (Material[])m_materials.Clone();
            }
            set { sharedMaterials = value; }
        }

        // World box around the mesh's local box (all eight corners through the transform); a zero box
        // at the position when there is no mesh.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = null;
                SkinnedMeshRenderer skin = this as SkinnedMeshRenderer;
                if (skin != null) mesh = skin.sharedMesh;
                else
                {
                    MeshFilter mf = GetComponent<MeshFilter>();
                    if (mf != null) mesh = mf.sharedMesh;
                }
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds b = mesh.bounds;
                Vector3 lo = b.min, hi = b.max, min = default(Vector3), max = default(Vector3);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = transform.TransformPoint(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z));
                    if (i == 0) { min = p; max = p; continue; }
                    min = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
                    max = new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] private Mesh m_mesh;
        public Mesh sharedMesh { get { return m_mesh; } set { m_mesh = value; } }
    }

    public class MeshFilter : Component
    {
        [SerializeField] private Mesh m_mesh;
        private Mesh m_own;   // the copy handed out by mesh (a clone makes its own)

        public Mesh sharedMesh { get { return m_mesh; } set { m_mesh = value; } }

        // This filter's own copy of the mesh, made on first use.
        public Mesh mesh
        {
            get
            {
                if (m_mesh == null) return null;
                if (!ReferenceEquals(m_mesh, m_own)) { m_own = m_mesh.Copy(); m_mesh = m_own; }
                return m_mesh;
            }
            set { m_mesh = value; }
        }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    // Levels are kept as plain arrays so a copied hierarchy's group points at the copy's renderers.
    public class LODGroup : Component
    {
        [SerializeField] private float[] m_heights = new float[0];
        [SerializeField] private List<Renderer[]> m_renderers = new List<Renderer[]>();

        public int lodCount { get { return m_heights.Length; } }

        public LOD[] GetLODs()
        {
            LOD[] lods = new LOD[m_heights.Length];
            for (int i = 0; i < lods.Length; i++) lods[i] = new LOD(m_heights[i], m_renderers[i] == null ? new Renderer[0] : (Renderer[])m_renderers[i].Clone());
            return lods;
        }

    }

    // Camera settings. Render has nothing to draw: it only clears the target texture.
    public class Camera : Behaviour
    {
        [SerializeField] private float m_fov = 60f, m_near = 0.3f, m_far = 1000f;
        [SerializeField] private int m_mask = -1;
        [SerializeField] private CameraClearFlags m_clear = CameraClearFlags.Skybox;
        [SerializeField] private Color m_background = new Color(0f, 0f, 0f, 1f);
        [SerializeField] private bool m_hdr = true, m_msaa = true;

        public float fieldOfView { get { return m_fov; } set { m_fov = value; } }
        public float nearClipPlane { get { return m_near; } set { m_near = value; } }
        public float farClipPlane { get { return m_far; } set { m_far = value; } }
        public int cullingMask { get { return m_mask; } set { m_mask = value; } }
        public CameraClearFlags clearFlags { get { return m_clear; } set { m_clear = value; } }
        public Color backgroundColor { get { return m_background; } set { m_background = value; } }
        public bool allowHDR { get { return m_hdr; } set { m_hdr = value; } }
        public bool allowMSAA { get { return m_msaa; } set { m_msaa = value; } }
        public RenderTexture targetTexture { get; set; }

        // The first enabled camera on an active object tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (c != null && c.enabled && c.gameObject.activeInHierarchy && c.CompareTag("MainCamera")) return c;
                }
                return null;
            }
        }

        public void Render()
        {
            RenderTexture t = targetTexture;
            if (t == null) return;   // no screen here
            // A Skybox clear fills with backgroundColor here, since there is no skybox to draw,
            // unlike Unity, which renders the skybox; Depth and Nothing leave the pixels as they
            // were.
            if (m_clear == CameraClearFlags.SolidColor || m_clear == CameraClearFlags.Skybox)
            {
                Color c = m_background;
                Color32 fill = new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
                for (int i = 0; i < t.m_pixels.Length; i++) t.m_pixels[i] = fill;
            }
        }

        private static byte B(float f) { return (byte)Math.Round(Math.Clamp(f, 0f, 1f) * 255f); }
    }

    public class Light : Behaviour
    {
        [SerializeField] private LightType m_type = LightType.Point;
        [SerializeField] private Color m_color = new Color(1f, 1f, 1f, 1f);
        [SerializeField] private float m_intensity = 1f, m_range = 10f;
        [SerializeField] private int m_mask = -1;

        public LightType type { get { return m_type; } set { m_type = value; } }
        public Color color { get { return m_color; } set { m_color = value; } }
        public float intensity { get { return m_intensity; } set { m_intensity = value; } }
        public float range { get { return m_range; } set { m_range = value; } }
        public int cullingMask { get { return m_mask; } set { m_mask = value; } }
    }

    // A block of pixels that only Camera.Render (clearing) writes and Texture2D.ReadPixels reads.
    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> s_free = new List<RenderTexture>();
        internal Color32[] m_pixels;
        public static RenderTexture active { get; set; }
        public int depth { get; private set; }
        public RenderTextureFormat format { get; private set; }

        public RenderTexture(int width, int height, int depth)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("render texture size must be positive, got " + width + "x" + height);
            m_width = width; m_height = height;
            this.depth = depth;
            m_pixels = new Color32[width * height];
        }

        // A pooled texture of that size and format, or a new one.
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // The readWrite argument is ignored in this stub, and pooled textures are matched only
            // on size, depth and format.
            for (int i = 0; i < s_free.Count; i++)
            {
                RenderTexture r = s_free[i];
                if (r != null && r.width == width && r.height == height && r.depth == depth && r.format == format)
                {
                    s_free.RemoveAt(i);
                    return r;
                }
            }
            RenderTexture t = new RenderTexture(width, height, depth);
            t.format = format;
            t.name = "TempBuffer " + width + "x" + height;
            return t;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !s_free.Contains(temp)) s_free.Add(temp);
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }   // in pixels from the rect's lower left corner
        public float pixelsPerUnit { get; private set; }

        // pivot is given as a fraction of the rect.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) return null;
            if (rect.x < 0 || rect.y < 0 || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height)
            {
                throw new ArgumentException("sprite rect lies outside the " + texture.width + "x" + texture.height + " texture");
            }
            Sprite s = new Sprite();
            s.texture = texture;
            s.rect = rect;
            s.pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height);
            s.pixelsPerUnit = pixelsPerUnit;
            return s;
        }
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType { get { return GraphicsDeviceType.Null; } }
    }
}
