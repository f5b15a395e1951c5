/*
 * A serializable holder for an array of friend ids; a null argument becomes an empty array.
 */
using System;
using UnityEngine;

[Serializable]
public sealed class FriendIdsWrapper
{
	[SerializeField]
	private string[] friendIds;

	public string[] FriendIds => this.friendIds;

	public FriendIdsWrapper(string[] ids = null)
	{
		this.friendIds = ids ?? Array.Empty<string>();
	}
}
