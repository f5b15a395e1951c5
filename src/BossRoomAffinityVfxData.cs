/*
 * Holds one TitanAffinity's two addressable prefab references, one for the relentless effect and
 * one for the destroyed effect. GetAddressableAssets passes both to a caller's list for loading.
 * The loaded checks and getters read AssetReference.Asset, which stays null until the reference
 * has loaded.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;
using UnityEngine.AddressableAssets;

[Serializable]
public sealed class BossRoomAffinityVfxData : IAddressableAssetOwner, IAssetKey
{
	[SerializeField] private TitanAffinity affinity;
	[SerializeField, AssertNotNull] private AssetReferenceGameObject relentlessPrefabRef;
	[SerializeField, AssertNotNull] private AssetReferenceGameObject destroyedPrefabRef;

	public TitanAffinity GetAffinity()
	{
		return affinity;
	}

	public bool IsRelentlessPrefabLoaded()
	{
		return relentlessPrefabRef.Asset != null;
	}

	public GameObject GetLoadedRelentlessPrefab()
	{
		// If the asset has not loaded, or is not a GameObject, the cast returns null.
		return relentlessPrefabRef.Asset as GameObject;
	}

	public bool IsDestroyedPrefabLoaded()
	{
		return destroyedPrefabRef.Asset != null;
	}

	public GameObject GetLoadedDestroyedPrefab()
	{
		return destroyedPrefabRef.Asset as GameObject;
	}

	public string GetAssetKey()
	{
		// The key depends only on the affinity, so two entries with the same affinity give equal
		// keys.
		return $"BossRoomAffinityVfxData-{affinity}";
	}

	public void GetAddressableAssets(List<AssetReference> addressableAssets)
	{
		addressableAssets.Add(relentlessPrefabRef);
		addressableAssets.Add(destroyedPrefabRef);
	}
}
