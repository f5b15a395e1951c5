/*
 * Records a card chosen for a purify, reusing the card-choice base for all its data and naming the
 * merchant as its second required screen and a story event as its third.
 */
using System;

public sealed class ReplayEntryChooseCardPurify : ReplayEntryChooseCard
{
	public ReplayEntryChooseCardPurify() : this(0, "")
	{
	}

	public ReplayEntryChooseCardPurify(int cardIndex, string cardDataId) : base(ReplayEntryType.ChooseCardPurify, cardIndex, cardDataId)
	{
	}

	public override ScreenName GetRequiredScreen2()
	{
		return ScreenName.Merchant;
	}
	
	public override ScreenName GetRequiredScreen3()
	{
		return ScreenName.StoryEvent;
	}

	public override bool Equals(object obj)
	{
		return obj is ReplayEntryChooseCardPurify other
			&& base.Equals(obj);
	}

	public override int GetHashCode()
	{
		return HashCode.Combine(
			base.GetHashCode()
		);
	}
}
