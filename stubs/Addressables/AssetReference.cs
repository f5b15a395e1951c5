// Stand-in for the Addressables package's asset references (UnityEngine.AddressableAssets.AssetReference and its typed forms): a serialized GUID whose runtime key is its Hash128, and the asset it holds once loaded.
using System;

namespace UnityEngine.AddressableAssets
{
    [Serializable]
    public class AssetReference
    {
        [SerializeField]
        protected string m_AssetGUID = "";

        Object m_Asset;

        public AssetReference() { }

        public AssetReference(string guid)
        {
            m_AssetGUID = guid ?? "";
        }

        /// <summary>The key the asset is registered under: the Hash128 of the GUID (invalid when no GUID is set).</summary>
        public Hash128 RuntimeKey => Hash128.Parse(m_AssetGUID ?? "");

        public string DebugName => m_AssetGUID;

        /// <summary>True when the reference names no asset.</summary>
        public bool IsNull() => string.IsNullOrEmpty(m_AssetGUID);

        /// <summary>The loaded asset, null until a loader sets it.</summary>
        public Object Asset => m_Asset;

        public void SetAsset(Object asset)
        {
            m_Asset = asset;
        }

        public override string ToString() => "[" + m_AssetGUID + "]";
    }

    [Serializable]
    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT() { }
        public AssetReferenceT(string guid) : base(guid) { }
    }

    [Serializable]
    public class AssetReferenceGameObject : AssetReferenceT<GameObject>
    {
        public AssetReferenceGameObject() { }
        public AssetReferenceGameObject(string guid) : base(guid) { }
    }

    [Serializable]
    public class AssetReferenceSprite : AssetReferenceT<Sprite>
    {
        public AssetReferenceSprite() { }
        public AssetReferenceSprite(string guid) : base(guid) { }
    }

    [Serializable]
    public class AssetReferenceScriptableObject : AssetReferenceT<ScriptableObject>
    {
        public AssetReferenceScriptableObject() { }
        public AssetReferenceScriptableObject(string guid) : base(guid) { }
    }
}
