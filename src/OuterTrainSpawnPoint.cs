/*
 * Spawn point that reports itself as outside the train, returns its local position as its
 * position, and carries a SpawnPointUI assigned by callers.
 */
using System;
using UnityEngine;

[Serializable]
public sealed class OuterTrainSpawnPoint : SpawnPoint
{
	public const int IndexInRoom = int.MaxValue;

	private Transform _parent;

	private SpawnPointUI _spawnPointUI;

	public override bool IsOutsideTrain => true;

	/// <summary>
	/// No parent transform is applied; the stored local position is returned as is.
	/// </summary>
	public override Vector3 GetPosition()
	{
		return GetLocalPosition();
	}

	public override Transform GetParent()
	{
		return _parent;
	}

	public SpawnPointUI GetSpawnPointUI()
	{
		return _spawnPointUI;
	}

	public void SetLocalPosition(Vector3 v)
	{
		base.SetLocalPosition(v);
	}

	public void SetSpawnPointUI(SpawnPointUI ui)
	{
		_spawnPointUI = ui;
	}
}
