/*
 * Shared base for draft picks, holding the picked option's index as a signed byte and a one-byte
 * hash of its data id from ReplayManager.HashString. It supplies equality, the "-index{n}-hash{h}"
 * text form and a two-byte binary form; subclasses add their screen, playback and a type check in
 * Equals.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using LansaLix.Logging;

public abstract class ReplayEntryDraftChoice : ReplayEntry
{
	protected sbyte choiceIndex;
	/// <summary>
	/// Only the byte hash is kept, so two ids with the same hash compare equal.
	/// </summary>
	protected byte choiceDataIdHash;

	public ReplayEntryDraftChoice(ReplayEntryType entryType, int setChoiceIndex, string choiceDataId) : base(entryType)
	{
		Log.Assert(setChoiceIndex >= sbyte.MinValue && setChoiceIndex <= sbyte.MaxValue);
		this.choiceIndex = (sbyte)setChoiceIndex;
		this.choiceDataIdHash = ReplayManager.HashString(choiceDataId);
	}

	public override bool Equals(object obj)
	{
		return obj is ReplayEntryDraftChoice other
			&& base.Equals(obj)
			&& this.choiceIndex == other.choiceIndex
			&& this.choiceDataIdHash == other.choiceDataIdHash;
	}

	public override int GetHashCode()
	{
		return HashCode.Combine(
			base.GetHashCode(),
			this.choiceIndex,
			this.choiceDataIdHash
		);
	}

	public override string ToString()
	{
		return $"{this.entryType}-index{this.choiceIndex}-hash{this.choiceDataIdHash}";
	}

	public override bool TryInitFromString(string text)
	{

		// E.g. "CardDraftChoice-index-1-hash42" parses to index -1 and hash 42; a hash above 255
		// fails byte parsing.
		var match = Regex.Match(text, @"\w+-index([-0-9]+)-hash(\d+)");
		if (!match.Success)
		{
			return false;
		}
		
		if (!sbyte.TryParse(match.Groups[1].Value, out this.choiceIndex))
		{
			return false;
		}

		if (!byte.TryParse(match.Groups[2].Value, out this.choiceDataIdHash))
		{
			return false;
		}

		return true;
	}

	public override void Serialize(BinaryWriter writer)
	{
		writer.Write(this.choiceIndex);
		writer.Write(this.choiceDataIdHash);
	}

	public override void Deserialize(BinaryReader reader)
	{
		this.choiceIndex = reader.ReadSByte();
		this.choiceDataIdHash = reader.ReadByte();
	}
}
