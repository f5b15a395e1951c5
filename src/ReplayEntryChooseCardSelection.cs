/*
 * Records a plain card selection; all data, text form and binary form come from the card-choice
 * base, and only the type check in Equals is added here.
 */
using System;

public sealed class ReplayEntryChooseCardSelection : ReplayEntryChooseCard
{
	public ReplayEntryChooseCardSelection() : this(0, "")
	{
	}

	public ReplayEntryChooseCardSelection(int cardIndex, string cardDataId) : base(ReplayEntryType.ChooseCardSelection, cardIndex, cardDataId)
	{
	}

	public override bool Equals(object obj)
	{
		return obj is ReplayEntryChooseCardSelection other
			&& base.Equals(obj);
	}

	public override int GetHashCode()
	{
		return HashCode.Combine(
			base.GetHashCode()
		);
	}
}
