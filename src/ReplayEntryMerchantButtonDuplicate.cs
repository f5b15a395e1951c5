/*
 * Payload-free merchant entry for the duplicate service that writes no bytes, parses only from
 * text equal to its ToString, and requires a ChooseCardDuplicate entry to follow. Playback needs
 * the merchant screen, waits half a second, clicks the service button found by EnhancerRewardData
 * and waits ReplayManager.WaitForResponseSecs; a missing screen or failed click ends it early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using LansaLix;

public sealed class ReplayEntryMerchantButtonDuplicate : ReplayEntry
{
    private static readonly ReplayEntryType[] requiredNextEntryTypes = new ReplayEntryType[]
    {
        ReplayEntryType.ChooseCardDuplicate,
    };

    public ReplayEntryMerchantButtonDuplicate() : base(ReplayEntryType.MerchantButtonDuplicate)
    {
    }

    public override IReadOnlyList<ReplayEntryType> GetRequiredNextEntryTypes() => requiredNextEntryTypes;

    public override ScreenName GetRequiredScreen() => ScreenName.Merchant;

    public override bool Equals(object obj) => obj is ReplayEntryMerchantButtonDuplicate && base.Equals(obj);

    public override int GetHashCode() => HashCode.Combine(base.GetHashCode());

    public override bool TryInitFromString(string text) => text.Equals(ToString());

    public override void Serialize(BinaryWriter writer)
    {
    }

    public override void Deserialize(BinaryReader reader)
    {
    }

    /// <summary>
    /// Unlike the other service entries, the lookup passes this entry's own type together with
    /// EnhancerRewardData rather than ReplayEntryType.None.
    /// </summary>
    protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
    {
        // Get MerchantScreen to find button
        if (!replayManager.TryGetOpenScreen(ScreenName.Merchant, out MerchantScreen screen))
            yield break;

        // Wait for view to be idle
        yield return new ManualCoroutine.WaitForSeconds(0.5f);

        // Find duplicate button and press it
        if (!ReplayManager.TryClickButton(screen.FindServiceBuyButton<EnhancerRewardData>(GetEntryType())))
            yield break;

        // Wait for cards to be added
        yield return new ManualCoroutine.WaitForSeconds(ReplayManager.WaitForResponseSecs);
    }
}
