/*
 * Records a card chosen for a purge, reusing the card-choice base for index, id hash, text and
 * binary form and adding only its merchant screen requirement.
 */
using System;

public sealed class ReplayEntryChooseCardPurge : ReplayEntryChooseCard
{
	public ReplayEntryChooseCardPurge() : this(0, "")
	{
	}

	public ReplayEntryChooseCardPurge(int cardIndex, string cardDataId) : base(ReplayEntryType.ChooseCardPurge, cardIndex, cardDataId)
	{
	}

	public override ScreenName GetRequiredScreen2()
	{
		return ScreenName.Merchant;
	}

	public override bool Equals(object obj)
	{
		return obj is ReplayEntryChooseCardPurge other
			&& base.Equals(obj);
	}

	public override int GetHashCode()
	{
		return HashCode.Combine(
			base.GetHashCode()
		);
	}
}
