/*
 * Merchant purchase entry for cards; index, hash, text and binary forms and playback all come from
 * ReplayEntryMerchantButtonBuyItem, and this class adds only its entry type and the type check in
 * Equals.
 */
using System;
using LansaLix;
using LansaLix.Logging;

public sealed class ReplayEntryMerchantButtonBuyCard : ReplayEntryMerchantButtonBuyItem
{
    public ReplayEntryMerchantButtonBuyCard() : this(default(int), "")
    {
    }

    public ReplayEntryMerchantButtonBuyCard(int itemIndex, string dataId) : base(ReplayEntryType.MerchantButtonBuyCard, itemIndex, dataId)
    {
    }

    public override bool Equals(object obj) => obj is ReplayEntryMerchantButtonBuyCard && base.Equals(obj);

    public override int GetHashCode() => HashCode.Combine(base.GetHashCode());
}
