/*
 * Asset data for one combat background: terrain tile prefab references, environment effects and an
 * ambient loop sound. It reports its tile references for addressable loading and uses its asset
 * name as its key.
 */
using System.Collections.Generic;
using UnityEngine.AddressableAssets;
using LansaLix.Audio;
using LansaLix.Loading;
using UnityEngine;

public class BackgroundData : GameData, IAddressableAssetOwner, IAssetKey
{
	[System.Serializable]
	public class EnvironmentFX
	{
		public GameObject fxObject;

		public bool disableWhenStatic;

		public bool animateWhenStatic;
	}

	public List<AssetReferenceGameObject> terrainTilePrefabs;

	public List<EnvironmentFX> envFX;

	public CoreSoundEffectData combatAmbientLoopData;

	public void GetAddressableAssets(List<AssetReference> addressableAssets)
	{
		// Only the tile prefabs are reported. A null list argument makes this a no-op.
		addressableAssets?.AddRange(terrainTilePrefabs);
	}

	public string GetAssetKey()
	{
		return base.name;
	}
}
