// Stand-in for the Addressables package's entry point (UnityEngine.AddressableAssets.Addressables): loads serve the assets registered with EngineHost.RegisterAsset, and complete on the frame loop.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        // The key each loaded asset was loaded under, so that ReleaseAsset can release its bundle.
        static readonly Dictionary<object, string> s_loadedKeys = new Dictionary<object, string>();

        public static string RuntimePath => Path.Combine(Application.streamingAssetsPath, "aa");

        static string KeyString(object key) => key?.ToString();

        /// <summary>True where an asset is registered under the key. The stand-in keeps each asset in a bundle of its own, named by its key.</summary>
        public static bool HasResourceLocation(object key, out string bundlePath)
        {
            string name = KeyString(key);
            bool found = EngineHost.TryGetAsset(name, out _);
            bundlePath = found ? name : null;
            return found;
        }

        /// <summary>Fills the list with (bundle name, bundle path) of each loaded bundle that the key's asset needs.</summary>
        public static void CollectBundlesAssetDependsOn(object key, List<(string, string)> bundles)
        {
            bundles.Clear();
            string name = KeyString(key);
            if (name != null && CachedProvider.IsLoaded(name))
                bundles.Add((Path.GetFileName(name), name));
        }

        /// <summary>Loads the asset registered under the key; an unknown key, or an asset of another type, fails at once.</summary>
        public static IAsyncOperation<T> LoadAsset<T>(object key)
        {
            var op = new LoadOperation<T> { Key = key };
            string name = KeyString(key);
            if (!TryGetAsset(name, out T asset, out Exception error))
            {
                op.Complete(default, error);
                return op;
            }
            AddressablesRunner.Enqueue(() =>
            {
                CachedProvider.Retain(name);
                s_loadedKeys[asset] = name;
                op.Complete(asset, null);
            });
            return op;
        }

        /// <summary>Loads the GameObject registered under the key and instantiates it under the parent.</summary>
        public static IAsyncOperation<GameObject> InstantiateAsync(object key, Transform parent)
        {
            var op = new LoadOperation<GameObject> { Key = key };
            string name = KeyString(key);
            if (!TryGetAsset(name, out GameObject prefab, out Exception error))
            {
                op.Complete(null, error);
                return op;
            }
            AddressablesRunner.Enqueue(() =>
            {
                CachedProvider.Retain(name);
                op.Complete(Object.Instantiate(prefab, parent), null);
            });
            return op;
        }

        /// <summary>Releases one load of the asset; its bundle unloads with the last.</summary>
        public static void ReleaseAsset<T>(T asset)
        {
            if (asset == null || !s_loadedKeys.TryGetValue(asset, out string name))
                return;
            CachedProvider.Release(name);
            if (!CachedProvider.IsLoaded(name))
                s_loadedKeys.Remove(asset);
        }

        static bool TryGetAsset<T>(string name, out T asset, out Exception error)
        {
            asset = default;
            error = null;
            if (!EngineHost.TryGetAsset(name, out object found))
            {
                error = new KeyNotFoundException($"Addressables: no location found for key '{name}' of type {typeof(T).Name}");
                return false;
            }
            if (!(found is T typed))
            {
                error = new InvalidCastException($"Addressables: the asset under key '{name}' is a {found?.GetType().Name}, not a {typeof(T).Name}");
                return false;
            }
            asset = typed;
            return true;
        }

        sealed class LoadOperation<T> : AsyncOperationBase<T> { }
    }

    /// <summary>Completes the pending operations on the next frame; it lives, hidden, as long as the world it was made in.</summary>
    internal sealed class AddressablesRunner : MonoBehaviour
    {
        static AddressablesRunner s_instance;
        readonly List<Action> m_pending = new List<Action>();

        internal static void Enqueue(Action complete)
        {
            if (s_instance == null)
            {
                var go = new GameObject("[Addressables]");
                go.hideFlags = HideFlags.HideAndDontSave;
                DontDestroyOnLoad(go);
                s_instance = go.AddComponent<AddressablesRunner>();
            }
            s_instance.m_pending.Add(complete);
        }

        void Update()
        {
            if (m_pending.Count == 0)
                return;
            Action[] due = m_pending.ToArray();
            m_pending.Clear();
            foreach (Action complete in due)
            {
                try { complete(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
