/*
 * Records the end-of-combat-turn forge toggle as a 0/1 byte and replays it by writing the setting
 * through the save manager and, if the Hud is open, updating its toggle too. The text form is
 * "ForgeEndOfCombatTurn-isActive{n}" and the binary form is that single byte.
 */
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using static LansaLix.ManualCoroutine;

public sealed class ReplayEntryForgeEndOfCombatTurn : ReplayEntry
{
	/// <summary>
	/// Starts at 0 under the default constructor; the bool constructor stores only 0 or 1, but text
	/// or binary input may hold any byte, and playback treats only 1 as on.
	/// </summary>
	byte isActive;

	public ReplayEntryForgeEndOfCombatTurn() : base(ReplayEntryType.ForgeEndOfCombatTurn)
	{
	}

	public ReplayEntryForgeEndOfCombatTurn(bool isActive) : base(ReplayEntryType.ForgeEndOfCombatTurn)
	{
		this.isActive = (byte)(isActive ? 1 : 0);
	}

	public override ScreenName GetRequiredScreen()
	{
		return ScreenName.Hud;
	}

	public override bool Equals(object obj)
	{
		return obj is ReplayEntryForgeEndOfCombatTurn other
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
		var match = Regex.Match(text, @"ForgeEndOfCombatTurn-isActive(\d+)");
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
		replayManager.GetSaveManager().SetForgeToggleActive(this.isActive == 1);

		// Additionally set current screen if screen is opened.
		if (!replayManager.TryGetOpenScreen<Hud>(ScreenName.Hud, out var screen))
		{
			// With no Hud open, playback ends right after the setting is saved, skipping the
			// response wait.
			yield break;
		}

		screen.SetForgingToggleActive(this.isActive == 1);
		yield return new WaitForSeconds(ReplayManager.WaitForResponseSecs);
	}
}
