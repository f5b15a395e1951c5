/*
 * Payload-free merchant entry for the purge service that writes no bytes, parses only from text
 * equal to its ToString, and requires a ChooseCardPurge entry to follow. Playback needs the
 * merchant screen, waits half a second, clicks the service button found by PurgeRewardData and
 * waits ReplayManager.WaitForResponseSecs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using LansaLix;

public sealed class ReplayEntryMerchantButtonPurge : ReplayEntry
{
    private static readonly ReplayEntryType[] requiredNextEntryTypes = new ReplayEntryType[]
    {
        ReplayEntryType.ChooseCardPurge,
    };

    public ReplayEntryMerchantButtonPurge() : base(ReplayEntryType.MerchantButtonPurge)
    {
    }

    public override IReadOnlyList<ReplayEntryType> GetRequiredNextEntryTypes() => requiredNextEntryTypes;

    public override ScreenName GetRequiredScreen() => ScreenName.Merchant;

    public override bool Equals(object obj) => obj is ReplayEntryMerchantButtonPurge && base.Equals(obj);

    public override int GetHashCode() => HashCode.Combine(base.GetHashCode());

    public override bool TryInitFromString(string text) => text.Equals(ToString());

    public override void Serialize(BinaryWriter writer)
    {
    }

    public override void Deserialize(BinaryReader reader)
    {
    }

    /// <summary>
    /// The button is found by PurgeRewardData with ReplayEntryType.None; if it cannot be clicked,
    /// playback stops before the response wait.
    /// </summary>
    protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
    {
        // Get MerchantScreen to find button
        if (!replayManager.TryGetOpenScreen(ScreenName.Merchant, out MerchantScreen screen))
            yield break;

        // Wait for view to be idle
        yield return new ManualCoroutine.WaitForSeconds(0.5f);

        // Find purge button and press it
        if (!ReplayManager.TryClickButton(screen.FindServiceBuyButton<PurgeRewardData>(ReplayEntryType.None)))
            yield break;

        // Wait for cards to be added
        yield return new ManualCoroutine.WaitForSeconds(ReplayManager.WaitForResponseSecs);
    }
}
