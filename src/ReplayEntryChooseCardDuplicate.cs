/*
 * Card choice that duplicates a card, also allowed on the Merchant screen.
 */
using System;

public sealed class ReplayEntryChooseCardDuplicate : ReplayEntryChooseCard
{
    public ReplayEntryChooseCardDuplicate()
        : this(0, "")
    {
    }

    public ReplayEntryChooseCardDuplicate(int cardIndex, string cardDataId)
        : base( ReplayEntryType.ChooseCardDuplicate, cardIndex, cardDataId )
    {
    }

    /// <summary>
    /// This is accepted alongside the Deck screen from the base class.
    /// </summary>
    public override ScreenName GetRequiredScreen2()
    {
	    return ScreenName.Merchant;
    }

    public override bool Equals(object obj)
    {
        return obj is ReplayEntryChooseCardDuplicate && base.Equals(obj);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(base.GetHashCode());
    }
}
