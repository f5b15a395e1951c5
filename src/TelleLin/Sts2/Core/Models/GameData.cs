/*
 * Base asset for game data, giving each instance a serialized id, initialized to a new GUID
 * string, and an archived flag.
 */
using System;
using UnityEngine;

namespace TelleLin.Sts2.Core.Models;

public abstract class GameData : ScriptableObject, IDataID, IArchivable
{
	[SerializeField]
	[ReadOnly]
	protected string id = Guid.NewGuid().ToString();

	[SerializeField]
	private bool isArchived;

	public bool IsArchived
	{
		get
		{
			if (isArchived)
			{
				return true;
			}
			return false;
		}
	}

	public string GetID()
	{
		return id;
	}
}
