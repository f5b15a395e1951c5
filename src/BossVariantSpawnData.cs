/*
 * Stores a reorderable list of boss character variants. A variant is chosen by wrapping an index
 * or by drawing from a seeded random source.
 */
using Malee;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "Hades/BossVariantSpawnData", fileName = "BossVariantSpawnData", order = 2309)]
public sealed class BossVariantSpawnData : ScriptableObject
{
	[SerializeField, Reorderable]
	private CharacterContainer bossVariants = new();

	public CharacterData GetBossAtIndex(int index)
	{
		// The index wraps around the list length, so with 3 variants an index of 4 selects entry
		// 1.
		index = index % bossVariants.Count;
		return bossVariants[index];
	}

	public CharacterData GenerateRandomBoss(RngId rngId)
	{
		// The rngId selects which random stream makes the pick.
		return bossVariants.RandomElement<CharacterData>(rngId);
	}

	public void CollectReferencedCharacters(ICollection<CharacterData> collected)
	{
		if (bossVariants != null)
		{
			foreach (CharacterData variant in bossVariants)
			{
				// Duplicate variants are added once per occurrence in the list.
				collected.Add(variant);
			}
		}
	}

	[System.Serializable]
	private sealed class CharacterContainer : ReorderableArray<CharacterData>
	{
	}
}
