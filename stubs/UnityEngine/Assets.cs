// Stand-in for the Unity engine's asset types (textures, sprites, materials, shaders, fonts, text and meshes): data holders, nothing is drawn.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public class Texture : Object
    {
        protected int m_width;
        protected int m_height;

        public virtual int width { get => m_width; set => m_width = value; }
        public virtual int height { get => m_height; set => m_height = value; }
    }

    public sealed class Texture2D : Texture
    {
        Color32[] m_pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_width = width;
            m_height = height;
            format = textureFormat;
            m_pixels = new Color32[Math.Max(0, width * height)];
        }

        public TextureFormat format { get; }

        /// <summary>New size; as in the engine, the pixels after it are not the old ones (here: all clear).</summary>
        public bool Reinitialize(int width, int height)
        {
            m_width = width;
            m_height = height;
            m_pixels = new Color32[Math.Max(0, width * height)];
            return true;
        }

        /// <summary>
        /// Always clamps out-of-range coordinates. Unity clamps or repeats them according to the
        /// texture's wrapMode, which defaults to repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => m_pixels[Mathf.Clamp(y, 0, m_height - 1) * m_width + Mathf.Clamp(x, 0, m_width - 1)];

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < m_width && y < m_height)
                m_pixels[y * m_width + x] = color;
        }

        public void LoadRawTextureData(byte[] data)
        {
            // Every four bytes become one RGBA pixel whatever the format, and short data fills
            // only the leading pixels. Unity reads the data in the texture's own format and
            // reports an error when there is too little.
            int n = Math.Min(m_pixels.Length, data.Length / 4);
            for (int i = 0; i < n; i++)
                m_pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }

        /// <summary>
        /// Empty body. Unity uploads pixel changes to the GPU here; in this stub GetPixel already
        /// reads what SetPixel wrote.
        /// </summary>
        public void Apply() { }

        // The stand-in has no image codec: its "encoded" image is the width, the height and the raw RGBA bytes.
        internal byte[] EncodeRaw()
        {
            var bytes = new byte[8 + m_pixels.Length * 4];
            BitConverter.GetBytes(m_width).CopyTo(bytes, 0);
            BitConverter.GetBytes(m_height).CopyTo(bytes, 4);
            for (int i = 0; i < m_pixels.Length; i++)
            {
                bytes[8 + i * 4] = m_pixels[i].r;
                bytes[8 + i * 4 + 1] = m_pixels[i].g;
                bytes[8 + i * 4 + 2] = m_pixels[i].b;
                bytes[8 + i * 4 + 3] = m_pixels[i].a;
            }
            return bytes;
        }

        internal bool DecodeRaw(byte[] data)
        {
            if (data == null || data.Length < 8)
                return false;
            int w = BitConverter.ToInt32(data, 0), h = BitConverter.ToInt32(data, 4);
            if (w < 0 || h < 0 || (long)w * h * 4 != data.Length - 8)
                return false;
            m_width = w;
            m_height = h;
            m_pixels = new Color32[w * h];
            for (int i = 0; i < m_pixels.Length; i++)
                m_pixels[i] = new Color32(data[8 + i * 4], data[8 + i * 4 + 1], data[8 + i * 4 + 2], data[8 + i * 4 + 3]);
            return true;
        }

        public byte[] EncodeToJPG() => EncodeRaw();
    }

    public static class ImageConversion
    {
        /// <summary>Reads what the stand-in's encoders write; false for anything else, leaving the texture as it was.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.DecodeRaw(data);
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Default = 7,
        R8 = 16
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits)
        {
            this.width = width;
            this.height = height;
            this.colorFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
            autoGenerateMips = true;
            dimension = UnityEngine.Rendering.TextureDimension.Tex2D;
            sRGB = false;
            useMipMap = false;
        }

        public int width { get; set; }
        public int height { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public int depthBufferBits { get; set; }
        public bool autoGenerateMips { get; set; }
        public UnityEngine.Rendering.TextureDimension dimension { get; set; }
        public bool sRGB { get; set; }
        public bool useMipMap { get; set; }
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// Only the size is stored, so descriptor stays the default struct with zero width and
        /// height. Unity's descriptor reflects the texture.
        /// </summary>
        public RenderTexture(int width, int height, int depth)
        {
            m_width = width;
            m_height = height;
        }

        public RenderTexture(RenderTextureDescriptor desc) : this(desc.width, desc.height, desc.depthBufferBits)
        {
            descriptor = desc;
        }

        public RenderTextureDescriptor descriptor { get; private set; }

        public bool Create() => true;

        public void Release() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;

        public Bounds bounds
        {
            get
            {
                Vector2 size = rect.size / pixelsPerUnit;
                Vector2 center = (rect.size * 0.5f - pivot) / pixelsPerUnit;
                return new Bounds(center, new Vector3(size.x, size.y, 0f));
            }
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        /// <summary>pivot is given relative to the rect (0..1), as the engine takes it.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit };
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static readonly HashSet<string> s_globalKeywords = new HashSet<string>();

        /// <summary>
        /// Ids are 1, 2, 3 in order of first request. As in Unity, a name keeps its id within a
        /// run, but the numbers differ.
        /// </summary>
        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id))
                s_ids[name] = id = s_ids.Count + 1;
            return id;
        }

        public static void EnableKeyword(string keyword) => s_globalKeywords.Add(keyword);
        public static void DisableKeyword(string keyword) => s_globalKeywords.Remove(keyword);
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> m_props = new Dictionary<int, object>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source.m_props)
                m_props[kv.Key] = kv.Value;
        }

        public Shader shader { get; set; }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        T Get<T>(int id) => m_props.TryGetValue(id, out object v) && v is T t ? t : default;

        /// <summary>
        /// True only once a value has been set on this material. Unity answers from the shader's
        /// property list, and unset properties give the shader's defaults there but default(T)
        /// here.
        /// </summary>
        public bool HasProperty(string name) => m_props.ContainsKey(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => m_props.ContainsKey(nameID);

        public void SetFloat(string name, float value) => m_props[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => m_props[nameID] = value;
        public float GetFloat(string name) => Get<float>(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Get<float>(nameID);

        public void SetColor(string name, Color value) => m_props[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => m_props[nameID] = value;
        public Color GetColor(string name) => Get<Color>(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => Get<Color>(nameID);

        public void SetVector(string name, Vector4 value) => m_props[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => m_props[nameID] = value;
        public Vector4 GetVector(string name) => Get<Vector4>(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => Get<Vector4>(nameID);

        public void SetTexture(string name, Texture value) => m_props[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => m_props[nameID] = value;
        public Texture GetTexture(string name) => Get<Texture>(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Get<Texture>(nameID);
    }

    public sealed class Font : Object
    {
    }

    public class TextAsset : Object
    {
        readonly byte[] m_bytes;

        public TextAsset() : this("") { }

        public TextAsset(string text) { m_bytes = Encoding.UTF8.GetBytes(text ?? ""); }

        public string text => Encoding.UTF8.GetString(m_bytes);
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }
}
