/*
 * Merchant purchase entry for relics; index, hash, text and binary forms and playback all come
 * from ReplayEntryMerchantButtonBuyItem, and this class adds only its entry type and the type
 * check in Equals.
 */
using System;
using LansaLix;
using LansaLix.Logging;

public sealed class ReplayEntryMerchantButtonBuyRelic : ReplayEntryMerchantButtonBuyItem
{
    public ReplayEntryMerchantButtonBuyRelic() : this(default(int), "")
    {
    }

    public ReplayEntryMerchantButtonBuyRelic(int itemIndex, string dataId) : base(ReplayEntryType.MerchantButtonBuyRelic, itemIndex, dataId)
    {
    }

    public override bool Equals(object obj) => obj is ReplayEntryMerchantButtonBuyRelic && base.Equals(obj);

    public override int GetHashCode() => HashCode.Combine(base.GetHashCode());
}
