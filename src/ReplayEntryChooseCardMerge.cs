/*
 * Records a card pick for a merge at the merchant, extending the shared card-choice entry with a
 * count of picks still to make. The count is appended as "-remaining{n}" in text form and written
 * as one byte after the base fields in binary form. It decides whether the replay must continue
 * with another merge pick.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using LansaLix.Logging;

public sealed class ReplayEntryChooseCardMerge : ReplayEntryChooseCard
{
	/// <summary>
	/// Returned while picks remain, so the next recorded entry has to be another merge pick.
	/// </summary>
	static readonly ReplayEntryType[] requiredNextEntryTypes = new ReplayEntryType[] {
		ReplayEntryType.ChooseCardMerge,
	};

	byte numChoicesRemaining;

	public ReplayEntryChooseCardMerge() : this(0, "", 0)
	{
	}

	/// <summary>
	/// The count must fit in a byte; the assert checks 0..255 before the narrowing cast.
	/// </summary>
	public ReplayEntryChooseCardMerge(int cardIndex, string cardDataId, int setNumChoicesRemaining) : base(ReplayEntryType.ChooseCardMerge, cardIndex, cardDataId)
	{
		Log.Assert(setNumChoicesRemaining >= 0 && setNumChoicesRemaining <= byte.MaxValue);
		this.numChoicesRemaining = (byte)setNumChoicesRemaining;
	}

	public override IReadOnlyList<ReplayEntryType> GetRequiredNextEntryTypes()
	{
		// Only allow leaving if we've finished choosing cards
		if (this.numChoicesRemaining <= 0)
		{
			return null;
		}
		return requiredNextEntryTypes;
	}

	public override ScreenName GetRequiredScreen2()
	{
		return ScreenName.Merchant;
	}

	public override bool Equals(object obj)
	{
		return obj is ReplayEntryChooseCardMerge other
			&& base.Equals(obj)
			&& this.numChoicesRemaining == other.numChoicesRemaining;
	}

	public override int GetHashCode()
	{
		return HashCode.Combine(
			base.GetHashCode(),
			this.numChoicesRemaining
		);
	}

	public override string ToString()
	{
		return $"{base.ToString()}-remaining{this.numChoicesRemaining}";
	}

	public override bool TryInitFromString(string text)
	{
		// The regex is checked first, so text without a "-remaining" number is rejected before the
		// base parses its part; "-remaining2" yields 2, while "-remaining300" fails byte parsing.
		var match = Regex.Match(text, @"\w+-card\d+-hash\d+-remaining(\d+)");
		if (!match.Success)
		{
			return false;
		}

		if (!base.TryInitFromString(text))
		{
			return false;
		}

		if (!byte.TryParse(match.Groups[1].Value, out this.numChoicesRemaining))
		{
			return false;
		}

		return true;
	}

	public override void Serialize(BinaryWriter writer)
	{
		// Base fields go first and Deserialize reads in the same order; changing either side alone
		// would misread the stream.
		base.Serialize(writer);
		writer.Write(this.numChoicesRemaining);
	}

	public override void Deserialize(BinaryReader reader)
	{
		base.Deserialize(reader);
		this.numChoicesRemaining = reader.ReadByte();
	}
}
