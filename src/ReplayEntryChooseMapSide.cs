/*
 * Records which branch the player took on the map and replays it by calling the map screen's
 * branch choice directly rather than clicking a button. The side is the only payload: an enum name
 * in text form and a single signed byte in binary form.
 */
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using static LansaLix.ManualCoroutine;

public sealed class ReplayEntryChooseMapSide : ReplayEntry
{
	MapScreen.BranchSelection side;

	public ReplayEntryChooseMapSide() : base(ReplayEntryType.ChooseMapSide)
	{
	}

	public ReplayEntryChooseMapSide(MapScreen.BranchSelection setSide) : base(ReplayEntryType.ChooseMapSide)
	{
		this.side = setSide;
	}

	public override ScreenName GetRequiredScreen()
	{
		return ScreenName.Map;
	}

	public override bool Equals(object obj)
	{
		return obj is ReplayEntryChooseMapSide other
			&& base.Equals(obj)
			&& this.side == other.side;
	}

	public override int GetHashCode()
	{
		return HashCode.Combine(
			base.GetHashCode(),
			this.side
		);
	}

	public override string ToString()
	{
		return $"{this.entryType}-side{this.side}";
	}

	public override bool TryInitFromString(string text)
	{
		// Enum.TryParse accepts either the member name that ToString writes or a numeric value, so
		// "ChooseMapSide-side1" also parses.
		var match = Regex.Match(text, @"\w+-side(\w+)");
		if (!match.Success)
		{
			return false;
		}

		if (!Enum.TryParse(match.Groups[1].Value, out this.side))
		{
			return false;
		}

		return true;
	}

	public override void Serialize(BinaryWriter writer)
	{
		writer.Write((sbyte)this.side);
	}

	public override void Deserialize(BinaryReader reader)
	{
		this.side = (MapScreen.BranchSelection)reader.ReadSByte();
	}

	protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
	{
		// Either the Map screen or its SoulSaviorMap variant is accepted; if neither is open,
		// playback ends without acting.
		if (!replayManager.TryGetOpenScreenWithVariant<MapScreen>(ScreenName.Map, ScreenName.SoulSaviorMap, out var mapScreen))
		{
			yield break;
		}

		yield return new WaitForSeconds(0.5f);
		mapScreen.ChooseBranch(this.side);
		yield return new WaitForSeconds(ReplayManager.WaitForResponseSecs);
	}
}
