/*
 * Holds a battle's share code and enabled DLC for Unity serialization; Initialize stores the given
 * code and resets the DLC to None.
 */
using System;
using LansaLix;
using UnityEngine;

[Serializable]
public class BattleStartData
{
	[SerializeField]
	private string shareCode;

	[SerializeField]
	private DLC enabledDlc;

	public string GetShareCode()
	{
		return this.shareCode;
	}

	public DLC GetEnabledDlc()
	{
		return this.enabledDlc;
	}

	public void Initialize(string shareCode = null, bool hellforgedMode = false)
	{
		this.shareCode = shareCode;
		this.enabledDlc = DLC.None;
	}
}
