using System.Collections.Generic;
using UnityEngine.AddressableAssets;

/// <summary>
/// Data that owns addressable assets: the asset loading manager loads them while the owner is
/// in use and unloads them after.
/// </summary>
public interface IAddressableAssetOwner : IAssetKey
{
    void GetAddressableAssets(List<AssetReference> addressableAssets);
}
