/*
 * Card choice that applies an upgrade, also allowed on the Merchant and StoryEvent screens.
 */
using System;

public sealed class ReplayEntryChooseCardApplyUpgrade : ReplayEntryChooseCard
{
	public ReplayEntryChooseCardApplyUpgrade()
		: this(0, "")
	{
	}

	public ReplayEntryChooseCardApplyUpgrade( int cardIndex, string cardDataId )
		: base( ReplayEntryType.ChooseCardApplyUpgrade, cardIndex, cardDataId )
	{
	}

    /// <summary>
    /// This is accepted as an alternative to the Deck screen required by the base class.
    /// </summary>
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
        return obj is ReplayEntryChooseCardApplyUpgrade && base.Equals(obj);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(base.GetHashCode());
    }
}
