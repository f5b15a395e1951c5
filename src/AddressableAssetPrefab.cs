/*
 * Tracks which addressable asset a spawned prefab came from and reports the instance's destruction
 * back to the asset loading manager. It registers itself with DepInjector on Awake, and the
 * provider callbacks fill or clear the manager reference. SetAssetRuntimeKey stores the key, debug
 * name and id that the report later carries. Both DestroyInstance and Unity's OnDestroy send the
 * report, and a flag makes sure it goes out only once.
 */
using System;
using Unity.Mathematics;
using UnityEngine;

public class AddressableAssetPrefab : MonoBehaviour, IClient {
    public enum PrefabType { None, Vfx }

    [SerializeField]
    private PrefabType _prefabType = PrefabType.None;

    private Hash128 _assetRuntimeKey;
    private string _assetDebugName;
    private int _prefabId = 0;
    private AssetLoadingManager _assetLoadingManager;
    private bool _destructionNotified;

    void Awake() {
        DepInjector.AddClient(this);
    }

    public PrefabType GetPrefabType() {
        return _prefabType;
    }

    public int GetPrefabId() { return _prefabId; }
    

    /// <summary>
    /// The id starts at 0, so a nonzero id means one of the setters has assigned it.
    /// </summary>
    public bool IsAddressablePrefab() {
        return _prefabId != 0;
    }

    public void SetAssetRuntimeKey(Hash128 runtimeKey, String debugName, int prefabId) {
        _assetRuntimeKey = runtimeKey;
        _assetDebugName = debugName;
        _prefabId = prefabId;
    }

    public  void SetPrefabId(int prefabId) {
        _prefabId = prefabId;
    }
    

    private void OnDestroy() {
        NotifyDestroyed();
        DepInjector.Remove<AddressableAssetPrefab>(this);
    }

    private void NotifyDestroyed() {
        // DestroyInstance calls this first, and then the resulting OnDestroy calls it again. The
        // flag stops a second report.
        if (!_destructionNotified) {
            // Only instances that were given a valid key through SetAssetRuntimeKey report back.
            // If the manager has not been mapped yet, the null-conditional call sends nothing.
            if (_assetRuntimeKey.isValid) {
                _assetLoadingManager?.NotifyDestroyInst(_assetRuntimeKey, _assetDebugName, _prefabType, _prefabId);
            }

            _destructionNotified = true;
        }
    }

    public void DestroyInstance() {
        NotifyDestroyed();
        // Destroy is deferred and only valid in play mode. In the editor outside play mode,
        // DestroyImmediate is required.
        if (Application.isPlaying) {
            Destroy(gameObject);
        } else {
            DestroyImmediate(gameObject);
        }
    }

    public void NewProviderAvailable(IProvider newProvider) {
       DepInjector.MapProvider(newProvider, ref _assetLoadingManager);
    }

    public void NewProviderFullyInstalled(IProvider provider) {
    }

    public void ProviderRemoved(IProvider removeProvider) {
        DepInjector.UnmapProvider(removeProvider, ref _assetLoadingManager);
    }
}
