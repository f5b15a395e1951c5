/*
 * Holds the per-affinity boss room VFX entries as an asset. FindAffinityVfxData scans them in list
 * order and returns the first entry whose affinity matches.
 */
using System.Collections.Generic;
using LansaLix;
using UnityEngine;
using UnityEngine.AddressableAssets;

[CreateAssetMenu(menuName = "Hades/BossRoomVfxData", fileName = "BossRoomVfxData", order = 2517)]
public sealed class BossRoomVfxData : ScriptableObject
{
	public IReadOnlyList<BossRoomAffinityVfxData> AffinityVfxDatas => this.affinityVfxDatas;

	[SerializeField] private List<BossRoomAffinityVfxData> affinityVfxDatas = new List<BossRoomAffinityVfxData>();

	public BossRoomAffinityVfxData FindAffinityVfxData(TitanAffinity affinity)
	{
		foreach (BossRoomAffinityVfxData affinityVfxData in this.affinityVfxDatas)
		{
			if (affinityVfxData.GetAffinity() == affinity)
			{
				return affinityVfxData;
			}
		}

		// Callers get null when no entry has the requested affinity.
		return null;
	}
}
