using System;
using System.Collections;
using System.IO;
using LansaLix;

/// <summary>
/// Merchant service that rerolls the shop stock; it is not followed by any card choice.
/// </summary>
public sealed class ReplayEntryMerchantButtonReroll : ReplayEntry
{
    // This button has no required next entry types

    public ReplayEntryMerchantButtonReroll() : base(ReplayEntryType.MerchantButtonReroll)
    {
    }

    public override ScreenName GetRequiredScreen() => ScreenName.Merchant;

    public override bool Equals(object obj) => obj is ReplayEntryMerchantButtonReroll && base.Equals(obj);

    public override int GetHashCode() => HashCode.Combine(base.GetHashCode());

    public override bool TryInitFromString(string text) => text.Equals(ToString());

    public override void Serialize(BinaryWriter writer)
    {
    }

    public override void Deserialize(BinaryReader reader)
    {
    }

    protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
    {
        // Get MerchantScreen to find button
        if (!replayManager.TryGetOpenScreen(ScreenName.Merchant, out MerchantScreen screen))
            yield break;

        // Wait for view to be idle
        yield return new ManualCoroutine.WaitForSeconds(0.5f);

        // Find reroll button and press it
        if (!ReplayManager.TryClickButton(screen.FindServiceBuyButton<RerollMerchantRewardData>(ReplayEntryType.None)))
            yield break;

        // Wait for cards to be added
        yield return new ManualCoroutine.WaitForSeconds(ReplayManager.WaitForResponseSecs);
    }
}
