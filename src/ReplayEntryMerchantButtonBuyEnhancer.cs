/*
 * Merchant purchase entry for enhancers, built on ReplayEntryMerchantButtonBuyItem, that also
 * declares which entry must come next.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;

public sealed class ReplayEntryMerchantButtonBuyEnhancer : ReplayEntryMerchantButtonBuyItem
{
    /// <summary>
    /// A bought enhancer must be followed by a ChooseCardApplyUpgrade entry; the one static array
    /// is shared by all instances and handed out as a read-only list.
    /// </summary>
    private static readonly ReplayEntryType[] requiredNextEntryTypes = new ReplayEntryType[]
    {
        ReplayEntryType.ChooseCardApplyUpgrade,
    };

    public ReplayEntryMerchantButtonBuyEnhancer() : this(default(int), "")
    {
    }

    public ReplayEntryMerchantButtonBuyEnhancer(int itemIndex, string dataId) : base(ReplayEntryType.MerchantButtonBuyEnhancer, itemIndex, dataId)
    {
    }

    public override IReadOnlyList<ReplayEntryType> GetRequiredNextEntryTypes() => requiredNextEntryTypes;

    public override bool Equals(object obj) => obj is ReplayEntryMerchantButtonBuyEnhancer && base.Equals(obj);

    public override int GetHashCode() => HashCode.Combine(base.GetHashCode());
}
