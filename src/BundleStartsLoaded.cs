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

[CreateAssetMenu( fileName = "BundleStartsLoaded", menuName = "Hades/BundleStartsLoaded", order = 2522 )]
public class BundleStartsLoaded : ScriptableObject
{
}
