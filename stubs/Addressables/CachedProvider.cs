// Stand-in for the Addressables package's bundle provider hooks (UnityEngine.ResourceManagement.ResourceProviders): signals when a bundle loads or unloads, and the hook that keeps a bundle loaded.
using System;
using System.Collections.Generic;

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    /// <summary>
    /// The stand-in keeps each registered asset in a bundle of its own, named by its key. A bundle is
    /// loaded while any load of its asset is held, and unloaded when the last is released, unless the
    /// hook says to keep it.
    /// </summary>
    public static class CachedProvider
    {
        public static event Action<string> bundleLoadedSignal;
        public static event Action<string> bundleUnloadedSignal;
        public static Func<string, bool> shouldAlwaysKeepBundleLoadedHook;

        static readonly Dictionary<string, int> s_refCounts = new Dictionary<string, int>();

        internal static bool IsLoaded(string bundle) => s_refCounts.ContainsKey(bundle);

        internal static void Retain(string bundle)
        {
            s_refCounts.TryGetValue(bundle, out int count);
            s_refCounts[bundle] = count + 1;
            if (count == 0)
                bundleLoadedSignal?.Invoke(bundle);
        }

        internal static void Release(string bundle)
        {
            if (!s_refCounts.TryGetValue(bundle, out int count))
                return;
            if (count > 1)
            {
                s_refCounts[bundle] = count - 1;
                return;
            }
            if (shouldAlwaysKeepBundleLoadedHook != null && shouldAlwaysKeepBundleLoadedHook(bundle))
                return;
            s_refCounts.Remove(bundle);
            bundleUnloadedSignal?.Invoke(bundle);
        }
    }
}
