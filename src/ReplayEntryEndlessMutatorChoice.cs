/*
 * Records a pick on the endless mutator draft, identifying the option by its index plus one-byte
 * hashes of both its positive and its negative reward ids. The text form is
 * "-index{n}-posHash{p}-negHash{q}", and the binary form holds the same three values as one signed
 * byte and two bytes, in that order. Playback finds the matching option button on the draft screen
 * and clicks it.
 */
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using LansaLix.Logging;
using static LansaLix.ManualCoroutine;

public sealed class ReplayEntryEndlessMutatorChoice : ReplayEntry
{
	sbyte choiceIndex;
	/// <summary>
	/// Both hashes come from ReplayManager.HashString; only these bytes are stored, not the ids.
	/// </summary>
	byte positiveRewardDataIdHash;
	byte negativeRewardDataIdHash;

	public ReplayEntryEndlessMutatorChoice() : this(0, "", "")
	{
	}

	public ReplayEntryEndlessMutatorChoice(int setChoiceIndex, string setPositiveRewardDataId, string setNegativeRewardDataId) : base(ReplayEntryType.EndlessMutatorChoice)
	{
		// Indexes outside -128..127 fail the assert before the narrowing cast.
		Log.Assert(setChoiceIndex >= sbyte.MinValue && setChoiceIndex <= sbyte.MaxValue);
		this.choiceIndex = (sbyte)setChoiceIndex;
		this.positiveRewardDataIdHash = ReplayManager.HashString(setPositiveRewardDataId);
		this.negativeRewardDataIdHash = ReplayManager.HashString(setNegativeRewardDataId);
	}

	public override ScreenName GetRequiredScreen()
	{
		return ScreenName.EndlessMutatorDraft;
	}

	public override bool Equals(object obj)
	{
		return obj is ReplayEntryEndlessMutatorChoice other
			&& base.Equals(obj)
			&& this.entryType == other.entryType
			&& this.choiceIndex == other.choiceIndex
			&& this.positiveRewardDataIdHash == other.positiveRewardDataIdHash
			&& this.negativeRewardDataIdHash == other.negativeRewardDataIdHash;
	}

	public override int GetHashCode()
	{
		return HashCode.Combine(
			base.GetHashCode(),
			this.entryType,
			this.choiceIndex,
			this.positiveRewardDataIdHash,
			this.negativeRewardDataIdHash
		);
	}

	public override string ToString()
	{
		return $"{this.entryType}-index{this.choiceIndex}-posHash{this.positiveRewardDataIdHash}-negHash{this.negativeRewardDataIdHash}";
	}

	public override bool TryInitFromString(string text)
	{
		// E.g. "EndlessMutatorChoice-index2-posHash10-negHash200" sets index 2 and hashes 10 and
		// 200; each group must fit its type, and a failure after the first group leaves earlier
		// fields already overwritten.
		var match = Regex.Match(text, @"\w+-index([-0-9]+)-posHash(\d+)-negHash(\d+)");
		if (!match.Success)
		{
			return false;
		}

		if (!sbyte.TryParse(match.Groups[1].Value, out this.choiceIndex))
		{
			return false;
		}

		if (!byte.TryParse(match.Groups[2].Value, out this.positiveRewardDataIdHash))
		{
			return false;
		}

		if (!byte.TryParse(match.Groups[3].Value, out this.negativeRewardDataIdHash))
		{
			return false;
		}

		return true;
	}

	public override void Serialize(BinaryWriter writer)
	{
		// Deserialize must read in this same order: index, positive hash, negative hash.
		writer.Write(choiceIndex);
		writer.Write(positiveRewardDataIdHash);
		writer.Write(negativeRewardDataIdHash);
	}

	public override void Deserialize(BinaryReader reader)
	{
		choiceIndex = reader.ReadSByte();
		positiveRewardDataIdHash = reader.ReadByte();
		negativeRewardDataIdHash = reader.ReadByte();
	}

	protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
	{
		if (!replayManager.TryGetOpenScreen<EndlessMutatorDraftScreen>(ScreenName.EndlessMutatorDraft, out var screen))
		{
			yield break;
		}

		yield return new WaitForSeconds(0.5f);
		// The button must match the index and both hashes; otherwise playback ends without
		// clicking.
		if (!screen.TryGetDraftChoiceUI(this.choiceIndex, this.positiveRewardDataIdHash, this.negativeRewardDataIdHash, out var button))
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
