/*
 * Builds the combat background from a BackgroundData. It turns the tile prefabs into TerrainTile
 * components for the TerrainManager, spawns each environment effect under a root transform, and
 * then starts the ambient loop. If no SoundManager is given or SFX are paused, the loop is queued,
 * and Update starts it once SFX play again. OnDestroy stops the loop through the same
 * "Combat_Ambience" tag used to start it.
 */
using System.Collections.Generic;
using LansaLix;
using LansaLix.Audio;
using LansaLix.Logging;
using UnityEngine;

public class CombatBackgroundManager : MonoBehaviour
{
	[SerializeField]
	private TerrainManager terrainManager;

	[SerializeField]
	private Transform environmentFxRoot;

	private SoundManager soundManager;

	private BackgroundData backgroundData;

	private bool isCombatAmbientLoopQueued;

	public void SetBackground(BackgroundData backgroundData, SoundManager soundManager)
	{
		this.soundManager = soundManager;
		this.backgroundData = backgroundData;
		if (backgroundData == null)
		{
			Log.Warning(LogGroups.AssetLoading, "BackgroundData is null. Combat background will not load.");
			return;
		}
		if (terrainManager == null)
		{
			Log.Warning(LogGroups.AssetLoading, "TerrainManager is null. Combat background will not load.");
			return;
		}
		List<TerrainTile> terrainTiles = new List<TerrainTile>();
		foreach (UnityEngine.AddressableAssets.AssetReferenceGameObject terrainTilePrefab in backgroundData.terrainTilePrefabs)
		{
			// One null entry aborts the whole setup before any tile or effect is generated.
			if (terrainTilePrefab == null)
			{
				Log.Warning(LogGroups.AssetLoading, "TerrainTilePrefab is null. Combat background will not load.");
				return;
			}
			// This reads the Asset each reference already holds and loads nothing, so the
			// references must be loaded before this call.
			TerrainTile component = (terrainTilePrefab.Asset as GameObject).GetComponent<TerrainTile>();
			terrainTiles.Add(component);
		}
		terrainManager.GenerateBackground(terrainTiles);
		foreach (BackgroundData.EnvironmentFX item in backgroundData.envFX)
		{
			terrainManager.GenerateEnvironmentFX(item, environmentFxRoot);
		}
		if (soundManager != null && !soundManager.IsSfxPaused())
		{
			PlayBackgroundLoop();
			return;
		}
		isCombatAmbientLoopQueued = true;
	}

	private void Update()
	{
		if (isCombatAmbientLoopQueued && soundManager != null && !soundManager.IsSfxPaused())
		{
			// The flag is cleared before playing so the loop starts only once per queued request.
			isCombatAmbientLoopQueued = false;
			PlayBackgroundLoop();
		}
	}

	private void OnDestroy()
	{
		SoundManager.StopSfxTagSignal.Dispatch("Combat_Ambience");
	}

	private void PlayBackgroundLoop()
	{
		if (backgroundData != null)
		{
			SoundManager.PlaySfxDataSignal.Dispatch("Combat_Ambience", backgroundData.combatAmbientLoopData);
		}
	}
}
