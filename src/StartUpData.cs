/*
 * Serialized startup flag saying whether multiplayer is allowed, plus a reason string, exposed
 * read-only.
 */
using System;
using UnityEngine;

[Serializable]
public sealed class StartUpData
{
	[SerializeField]
	private bool isMultiplayerAllowed;

	[SerializeField]
	private string multiplayerDeniedReason;

	public bool IsMultiplayerAllowed => isMultiplayerAllowed;

	public string MultiplayerDeniedReason => multiplayerDeniedReason;
}
