/*
 * Records the on-play-card forge toggle as a 0/1 byte, shown as "ForgeOnPlayCard-isActive{n}" in
 * text and written as that one byte in binary. Playback passes the value to the save manager's
 * SetForgeToggleActive and, when the Hud is open, to its forging toggle.
 */
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using static LansaLix.ManualCoroutine;
using UnityEngine;

public sealed class ReplayEntryForgeOnPlayCard : ReplayEntry
{
	byte isActive;

	public ReplayEntryForgeOnPlayCard() : base(ReplayEntryType.ForgeOnPlayCard)
	{
	}

	public ReplayEntryForgeOnPlayCard(bool isActive) : base(ReplayEntryType.ForgeOnPlayCard)
	{
		// true is stored as 1 and false as 0.
		this.isActive = (byte)(isActive ? 1 : 0);
	}

	public override ScreenName GetRequiredScreen()
	{
		return ScreenName.Hud;
	}

	public override bool Equals(object obj)
	{
		return obj is ReplayEntryForgeOnPlayCard other
			&& base.Equals(obj)
			&& this.isActive == other.isActive;
	}

	public override int GetHashCode()
	{
		return HashCode.Combine(
			base.GetHashCode(),
			this.isActive
		);
	}

	public override string ToString()
	{
		return $"{this.entryType}-isActive{this.isActive}";
	}

	public override bool TryInitFromString(string text)
	{
		// The pattern spells out the type name, so the text must contain that literal; any value
		// from 0 to 255 parses.
		var match = Regex.Match(text, @"ForgeOnPlayCard-isActive(\d+)");
		if (!match.Success)
		{
			return false;
		}

		if (!byte.TryParse(match.Groups[1].Value, out this.isActive))
		{
			return false;
		}

		return true;
	}

	public override void Serialize(BinaryWriter writer)
	{
		writer.Write(this.isActive);
	}

	public override void Deserialize(BinaryReader reader)
	{
		this.isActive = reader.ReadByte();
	}

	protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
	{
		// Always set player pref.
		// Only exactly 1 counts as active.
		replayManager.GetSaveManager().SetForgeToggleActive(this.isActive == 1);

		// Additionally set current screen if screen is opened.
		if (replayManager.TryGetOpenScreen<Hud>(ScreenName.Hud, out var screen))
		{
			screen.SetForgingToggleActive(this.isActive == 1);
		}
		// This wait runs whether or not the Hud was open.
		yield return WaitForSecondsOrBreak(ReplayManager.WaitForResponseSecs);
	}
}
