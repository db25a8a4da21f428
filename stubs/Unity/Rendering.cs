// Stand-in for the Unity engine's rendering objects: meshes, renderers, materials, shaders, textures, sprites, lights and cameras as plain settable state.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Mesh : Object
    {
        private Vector3[] m_vertices = Array.Empty<Vector3>();

        public Mesh() { }

        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
            set
            {
                m_vertices = value ?? Array.Empty<Vector3>();
                RecalculateBounds();
            }
        }

        /// <summary>
        /// triangles and colors hand out the stored arrays, and indices are not checked against the
        /// vertex count, whereas Unity returns copies and rejects out-of-range indices.
        /// </summary>
        public int[] triangles { get; set; } = Array.Empty<int>();
        public Color[] colors { get; set; } = Array.Empty<Color>();
        public int subMeshCount { get; set; } = 1;
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] m_sharedMaterials = Array.Empty<Material>();

        public bool enabled { get; set; } = true;
        /// <summary>
        /// Only enabled and active state are checked. Unity's isVisible means some camera is
        /// currently rendering the object.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => m_sharedMaterials.Length > 0 ? m_sharedMaterials[0] : null;
            set => m_sharedMaterials = value is null ? Array.Empty<Material>() : new[] { value };
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_sharedMaterials.Clone();
            set => m_sharedMaterials = value is null ? Array.Empty<Material>() : (Material[])value.Clone();
        }

        // The per-renderer copy: the first read replaces the shared materials with copies, as the engine does.
        public Material material
        {
            get
            {
                InstanceMaterials();
                return sharedMaterial;
            }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                InstanceMaterials();
                return sharedMaterials;
            }
            set => sharedMaterials = value;
        }

        private bool m_instanced;

        private void InstanceMaterials()
        {
            // The flag is set once, so a shared material assigned after the first read comes back
            // uncopied, while Unity copies it on the next read.
            if (m_instanced) return;
            m_instanced = true;
            for (int i = 0; i < m_sharedMaterials.Length; i++)
                if (m_sharedMaterials[i] is not null) m_sharedMaterials[i] = new Material(m_sharedMaterials[i]) { name = m_sharedMaterials[i].name + " (Instance)" };
        }

        public Bounds bounds
        {
            get
            {
                // SkinnedMeshRenderer has no MeshFilter in Unity, so its bounds here fall back to
                // a zero-size box at the transform's position rather than the skinned mesh's
                // bounds.
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                Transform t = transform;
                if (mesh is null) return new Bounds(t.position, Vector3.zero);
                Bounds local = mesh.bounds;
                var b = new Bounds(t.TransformPoint(local.center), Vector3.zero);
                Vector3 e = local.extents;
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }

        private MaterialPropertyBlock m_block;

        public void SetPropertyBlock(MaterialPropertyBlock properties) => m_block = properties?.Copy();

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (m_block is not null) dest.CopyFrom(m_block);
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
        private readonly HashSet<string> m_keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (KeyValuePair<string, object> kv in source.m_values) m_values[kv.Key] = kv.Value;
            foreach (string k in source.m_keywords) m_keywords.Add(k);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        private static string Key(int id) => Shader.IdToName(id);

        /// <summary>
        /// This is true only for properties set on this material. Unity answers from the shader's
        /// property list.
        /// </summary>
        public bool HasProperty(string name) => m_values.ContainsKey(name);
        public bool HasProperty(int nameID) => HasProperty(Key(nameID));

        public void SetColor(string name, Color value) => m_values[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Key(nameID), value);
        public Color GetColor(string name) => m_values.TryGetValue(name, out object v) && v is Color c ? c : default;
        public Color GetColor(int nameID) => GetColor(Key(nameID));

        public void SetFloat(string name, float value) => m_values[name] = value;
        public float GetFloat(string name) => m_values.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public float GetFloat(int nameID) => GetFloat(Key(nameID));

        public void SetTexture(string name, Texture value) => m_values[name] = value;
        public Texture GetTexture(string name) => m_values.TryGetValue(name, out object v) ? v as Texture : null;

        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

        public void Clear() => m_values.Clear();

        internal MaterialPropertyBlock Copy()
        {
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(this);
            return copy;
        }

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            foreach (KeyValuePair<string, object> kv in other.m_values) m_values[kv.Key] = kv.Value;
        }

        public void SetColor(string name, Color value) => m_values[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.IdToName(nameID), value);
        public void SetFloat(string name, float value) => m_values[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.IdToName(nameID), value);
    }

    public sealed class Shader : Object
    {
        private static readonly List<string> s_ids = new List<string>();
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, Vector4> s_globalVectors = new Dictionary<string, Vector4>();

        private Shader() { }

        public static int PropertyToID(string name)
        {
            int i = s_ids.IndexOf(name);
            if (i >= 0) return i;
            s_ids.Add(name);
            return s_ids.Count - 1;
        }

        internal static string IdToName(int id) => id >= 0 && id < s_ids.Count ? s_ids[id] : "#" + id;

        // A shader is known by name; the stand-in has every shader a caller asks for.
        public static Shader Find(string name)
        {
            // Unity returns null for a name it has no shader for.
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_shaders.TryGetValue(name, out Shader s) || !IsAlive(s))
            {
                s = new Shader { name = name };
                s_shaders[name] = s;
            }
            return s;
        }

        public static void SetGlobalVector(int nameID, Vector4 value) => s_globalVectors[IdToName(nameID)] = value;
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear,
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
        Mirror,
        MirrorOnce,
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color[] m_pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            m_pixels = new Color[width * height];
        }

        public TextureFormat format { get; }

        /// <summary>
        /// Out-of-range coordinates always clamp and ignore wrapMode, which Unity honours for
        /// repeat and mirror.
        /// </summary>
        public Color GetPixel(int x, int y) => m_pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public void SetPixels(Color[] colors) => Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length));
        public Color[] GetPixels() => (Color[])m_pixels.Clone();
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // Copies the active render texture's pixels in the given rectangle to (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            // Without an active render texture nothing is copied, where Unity reads from the
            // screen.
            if (from is null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int tx = destX + x, ty = destY + y;
                    if (tx < 0 || ty < 0 || tx >= width || ty >= height) continue;
                    m_pixels[ty * width + tx] = from.PixelAt((int)source.x + x, (int)source.y + y);
                }
        }

        internal Color PixelAt(int x, int y) => width == 0 || height == 0 ? Color.clear : GetPixel(x, y);
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Default = 7,
        R8 = 16,
    }

    public enum RenderTextureReadWrite
    {
        Default,
        Linear,
        sRGB,
    }

    public sealed class RenderTexture : Texture
    {
        private Color[] m_pixels;

        internal Color PixelAt(int x, int y)
        {
            if (m_pixels is null || width == 0 || height == 0) return Color.clear;
            return m_pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        }

        // Nearest-pixel copy of a texture's pixels, scaled to this texture's size.
        internal void CopyFrom(Texture source)
        {
            m_pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int sx = source.width == 0 ? 0 : x * source.width / Math.Max(1, width);
                    int sy = source.height == 0 ? 0 : y * source.height / Math.Max(1, height);
                    m_pixels[y * width + x] = source switch
                    {
                        Texture2D t => t.PixelAt(sx, sy),
                        RenderTexture r => r.PixelAt(sx, sy),
                        _ => Color.clear,
                    };
                }
        }

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth)
        {
            this.format = format;
        }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        private bool m_created;
        /// <summary>
        /// This only clears a flag, so the pixels stay as they were, unlike a released Unity
        /// texture whose contents are lost.
        /// </summary>
        public void Release() => m_created = false;

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Each call makes a new texture and ignores readWrite, while Unity pools temporaries and
        /// may hand back a released one.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }

        public Vector2 position => new Vector2(x, y);
        public Vector2 size => new Vector2(width, height);
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 min => new Vector2(xMin, yMin);
        public Vector2 max => new Vector2(xMax, yMax);
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public enum LightType
    {
        Spot,
        Directional,
        Point,
        Area,
    }

    public enum LightShadows
    {
        None,
        Hard,
        Soft,
    }

    public enum LightRenderMode
    {
        Auto,
        ForcePixel,
        ForceVertex,
    }

    public sealed class Light : Behaviour
    {
        public LightRenderMode renderMode { get; set; }
        public float shadowNearPlane { get; set; } = 0.2f;
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        /// <summary>
        /// Nothing here ever invokes this callback or runs the added command buffers, whereas Unity
        /// calls it before each camera renders.
        /// </summary>
        public static CameraCallback onPreRender;

        // The first enabled camera tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsOfType<Camera>())
                    if (c.enabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public RenderTexture targetTexture { get; set; }
        private readonly Dictionary<Rendering.CameraEvent, List<Rendering.CommandBuffer>> m_buffers =
            new Dictionary<Rendering.CameraEvent, List<Rendering.CommandBuffer>>();

        public void AddCommandBuffer(Rendering.CameraEvent evt, Rendering.CommandBuffer buffer)
        {
            if (!m_buffers.TryGetValue(evt, out List<Rendering.CommandBuffer> list)) m_buffers[evt] = list = new List<Rendering.CommandBuffer>();
            list.Add(buffer);
        }

        public void RemoveCommandBuffer(Rendering.CameraEvent evt, Rendering.CommandBuffer buffer)
        {
            if (m_buffers.TryGetValue(evt, out List<Rendering.CommandBuffer> list)) list.Remove(buffer);
        }

        public float aspect => pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight;

        // Camera space looks down -z, as the engine's does.
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * transform.worldToLocalMatrix;
        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);

        public int pixelWidth => targetTexture?.width ?? Screen.width;
        public int pixelHeight => targetTexture?.height ?? Screen.height;
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed, settable sizes. Unity's are read-only and report the actual window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    /// <summary>
    /// Blit leaves RenderTexture.active unchanged and does nothing for a null destination, whereas
    /// Unity makes dest the active target and draws to the screen when it is null.
    /// </summary>
    public static class Graphics
    {
        // Copies the source's pixels to the destination (the material's shader is not run).
        public static void Blit(Texture source, RenderTexture dest) => dest?.CopyFrom(source);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly,
    }

    [Flags]
    public enum ColorWriteMask
    {
        Alpha = 1,
        Blue = 2,
        Green = 4,
        Red = 8,
        RGB = 14,
        All = 15,
    }

    public enum CompareFunction
    {
        Disabled,
        Never,
        Less,
        Equal,
        LessEqual,
        Greater,
        NotEqual,
        GreaterEqual,
        Always,
    }
}
