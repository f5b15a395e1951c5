using LansaLix;
using LansaLix.Loading;
using UnityEngine;
using UnityEngine.AddressableAssets;

/// <summary>
/// A value snapshot of spawn capacity figures.
/// </summary>
public struct CapacityInfo
{
	public int count;
	public int max;
	public int nextSpawn;
	public int upgradeDiffCount;
	public bool isAtMaxSpawnPoints;
	public int numSpawnPoints;
	
	public override bool Equals(object obj)
	{
		// Two snapshots are equal only when all six fields match.
		if (obj is CapacityInfo capacity)
		{
			return count == capacity.count
				&& max == capacity.max
				&& nextSpawn == capacity.nextSpawn
				&& upgradeDiffCount == capacity.upgradeDiffCount
				&& isAtMaxSpawnPoints == capacity.isAtMaxSpawnPoints
				&& numSpawnPoints == capacity.numSpawnPoints;
		}

		return false;
	}
	public override int GetHashCode()
	{
		return base.GetHashCode();
	}
}
