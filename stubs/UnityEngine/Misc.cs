// Stand-in for the Unity engine's smaller services: Resources (served from EngineHost's asset registry), Hash128, MaterialPropertyBlock.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        /// <summary>Serves what the start or a test registered under this path; null for an unknown path, as the engine does.</summary>
        public static Object Load(string path, Type systemTypeInstance) =>
            EngineHost.TryGetAsset(path, out object asset) && asset is Object o && systemTypeInstance.IsInstanceOfType(o) ? o : null;

        public static Object[] FindObjectsOfTypeAll(Type type) =>
            Object.TypedArray(World.FindObjects(type, true).Concat(EngineHost.AllAssets.OfType<Object>().Where(type.IsInstanceOfType)).Distinct().ToArray(), type);

        /// <summary>
        /// This stub's body is empty and does nothing, unlike Unity, which frees the asset's
        /// memory; here the asset stays registered and a later Load returns the same object.
        /// </summary>
        public static void UnloadAsset(Object assetToUnload) { }
    }

    [Serializable]
    public struct Hash128 : IEquatable<Hash128>, IComparable<Hash128>
    {
        [SerializeField] ulong u64_0;
        [SerializeField] ulong u64_1;

        public Hash128(ulong u64_0, ulong u64_1)
        {
            this.u64_0 = u64_0;
            this.u64_1 = u64_1;
        }

        public bool isValid => u64_0 != 0 || u64_1 != 0;

        /// <summary>Reads the 32 hex digits that ToString writes; anything else gives the invalid (zero) hash. (For AssetReference.RuntimeKey.)</summary>
        public static Hash128 Parse(string hashString)
        {
            var halves = new ulong[2];
            if (hashString == null || hashString.Length != 32)
                return new Hash128();
            for (int i = 0; i < 16; i++)
            {
                if (!byte.TryParse(hashString.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out byte b))
                    return new Hash128();
                halves[i / 8] |= (ulong)b << (i % 8 * 8);
            }
            return new Hash128(halves[0], halves[1]);
        }

        public override string ToString()
        {
            var chars = new char[32];
            void Put(ulong v, int start)
            {
                for (int i = 0; i < 8; i++)
                {
                    byte b = (byte)(v >> (i * 8));
                    chars[start + i * 2] = "0123456789abcdef"[b >> 4];
                    chars[start + i * 2 + 1] = "0123456789abcdef"[b & 15];
                }
            }
            Put(u64_0, 0);
            Put(u64_1, 16);
            return new string(chars);
        }

        public bool Equals(Hash128 other) => u64_0 == other.u64_0 && u64_1 == other.u64_1;
        public override bool Equals(object obj) => obj is Hash128 h && Equals(h);
        public override int GetHashCode() => u64_0.GetHashCode() ^ (u64_1.GetHashCode() * 31);
        public int CompareTo(Hash128 other) => u64_0 != other.u64_0 ? u64_0.CompareTo(other.u64_0) : u64_1.CompareTo(other.u64_1);
        public static bool operator ==(Hash128 a, Hash128 b) => a.Equals(b);
        public static bool operator !=(Hash128 a, Hash128 b) => !a.Equals(b);
    }

    public sealed class MaterialPropertyBlock
    {
        Dictionary<int, object> m_props = new Dictionary<int, object>();

        public bool isEmpty => m_props.Count == 0;

        public void Clear() => m_props.Clear();

        internal MaterialPropertyBlock Copy() => new MaterialPropertyBlock { m_props = new Dictionary<int, object>(m_props) };

        internal void CopyTo(MaterialPropertyBlock dest)
        {
            foreach (var kv in m_props)
                dest.m_props[kv.Key] = kv.Value;
        }

        T Get<T>(int id) => m_props.TryGetValue(id, out object v) && v is T t ? t : default;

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
}

namespace UnityEngine
{
    public static class Graphics
    {
        /// <summary>Nothing is drawn in the stand-in, so the buffer's commands have nothing to act on.</summary>
        public static void ExecuteCommandBuffer(UnityEngine.Rendering.CommandBuffer buffer) { }
    }
}
