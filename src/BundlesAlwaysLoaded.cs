using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement;
using UnityEngine.ResourceManagement.ResourceProviders;
#if UNITY_EDITOR
using UnityEditor.AddressableAssets;
using UnityEditor.AddressableAssets.Settings;
using UnityEditor.AddressableAssets.Settings.GroupSchemas;
using UnityEditor;
#endif

//-----------------------------------------------------------------------
// The class has two responsibilities; it holds lists of objects
// for the build, and at runtime, it registers a callback/hook into the
// Addressables system so that it can prevent the unloading of bundles
// that are marked as "keep loaded" when the ref count goes to zero.
//-----------------------------------------------------------------------
[CreateAssetMenu( fileName = "BundlesAlwaysLoaded", menuName = "Hades/BundlesAlwaysLoaded", order = 2521 )]
public class BundlesAlwaysLoaded : ScriptableObject, IAddressableAssetOwner, IAssetKey
{
    [Header( "Bundles to load at startup" )]
    [SerializeField]
    List<AssetReferenceScriptableObject> startLoadedBundleAssets = new List<AssetReferenceScriptableObject>();

    [Header( "Bundles to keep loaded" )]
    [SerializeField]
    List<string> keepLoadedBundleFileNames = new List<string>();

    public IReadOnlyList<AssetReferenceScriptableObject> GetStartLoadedBundleAssets()
    {
        return startLoadedBundleAssets;
    }

    public IReadOnlyList<string> GetBundleFileNames()
    {
        return keepLoadedBundleFileNames;
    }

    public void RegisterHook()
    {
        CachedProvider.shouldAlwaysKeepBundleLoadedHook =
            ShouldAlwaysKeepBundleLoaded;
    }

    bool ShouldAlwaysKeepBundleLoaded( string bundleFilePath )
    {
        var bundleFileName = Path.GetFileName( bundleFilePath );
        return keepLoadedBundleFileNames.Contains( bundleFileName );
    }

    public string GetAssetKey()
    {
        return name;
    }

    public void GetAddressableAssets( List<AssetReference> addressableAssets )
    {
        // Demo builds do not add the startup bundles
        if ( CoreUtil.IsDemoBuild() )
        {
            return;
        }

        addressableAssets.AddRange( startLoadedBundleAssets );
    }
}
