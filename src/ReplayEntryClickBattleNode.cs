/*
 * Records a click on a map battle node by its section index and replays it by finding that node's
 * button on the open map screen and clicking it. The index is stored as a signed byte, written as
 * "-section{n}" in text and as one byte in binary form.
 */
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using LansaLix.Logging;
using static LansaLix.ManualCoroutine;

public sealed class ReplayEntryClickBattleNode : ReplayEntry
{
	sbyte sectionIndex;

	public ReplayEntryClickBattleNode() : this(0)
	{
	}

	public ReplayEntryClickBattleNode(int setSectionIndex) : base(ReplayEntryType.ClickBattleNode)
	{
		// Indexes outside -128..127 trip the assert before the narrowing cast.
		Log.Assert(setSectionIndex >= sbyte.MinValue && setSectionIndex <= sbyte.MaxValue);
		this.sectionIndex = (sbyte)setSectionIndex;
	}

	public override ScreenName GetRequiredScreen()
	{
		return ScreenName.Map;
	}

	public override bool Equals(object obj)
	{
		return obj is ReplayEntryClickBattleNode other
			&& base.Equals(obj)
			&& this.sectionIndex == other.sectionIndex;
	}

	public override int GetHashCode()
	{
		return HashCode.Combine(
			base.GetHashCode(),
			this.sectionIndex
		);
	}

	public override string ToString()
	{
		return $"{this.entryType}-section{this.sectionIndex}";
	}

	public override bool TryInitFromString(string text)
	{
		// The character class admits the minus sign so negative indexes round-trip, e.g.
		// "ClickBattleNode-section-3" gives -3; sbyte.TryParse then rejects out-of-range or
		// malformed captures such as "200" or "3-".
		var match = Regex.Match(text, @"\w+-section([-0-9]+)");
		if (!match.Success)
		{
			return false;
		}

		if (!sbyte.TryParse(match.Groups[1].Value, out this.sectionIndex))
		{
			return false;
		}

		return true;
	}

	public override void Serialize(BinaryWriter writer)
	{
		writer.Write(this.sectionIndex);
	}

	public override void Deserialize(BinaryReader reader)
	{
		this.sectionIndex = reader.ReadSByte();
	}

	protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
	{
		if (!replayManager.TryGetOpenScreenWithVariant<MapScreen>(ScreenName.Map, ScreenName.SoulSaviorMap, out var screen))
		{
			yield break;
		}

		yield return new WaitForSeconds(0.5f);
		// A missing node for this index or a failed click ends playback before the response wait.
		if (!screen.TryGetBattleNodeUI(this.sectionIndex, out var button))
		{
			yield break;
		}

		if (!ReplayManager.TryClickButton(button))
		{
			yield break;
		}
		yield return new WaitForSeconds(ReplayManager.WaitForResponseSecs);
	}
}
