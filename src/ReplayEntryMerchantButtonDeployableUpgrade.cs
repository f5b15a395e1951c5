/*
 * Payload-free merchant entry for the deployable upgrade service that writes no bytes, parses only
 * from text equal to its ToString, and requires a ChooseCardApplyUpgrade entry to follow. Playback
 * needs the merchant screen, waits half a second, clicks the service button found by
 * FrontlineRewardData and waits ReplayManager.WaitForResponseSecs; a missing screen or failed
 * click ends it before that final wait.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using LansaLix;

public sealed class ReplayEntryMerchantButtonDeployableUpgrade : ReplayEntry
{
    private static readonly ReplayEntryType[] requiredNextEntryTypes = new ReplayEntryType[]
    {
        ReplayEntryType.ChooseCardApplyUpgrade,
    };

    public ReplayEntryMerchantButtonDeployableUpgrade() : base(ReplayEntryType.MerchantButtonDeployableUpgrade)
    {
    }

    public override IReadOnlyList<ReplayEntryType> GetRequiredNextEntryTypes() => requiredNextEntryTypes;

    public override ScreenName GetRequiredScreen() => ScreenName.Merchant;

    public override bool Equals(object obj) => obj is ReplayEntryMerchantButtonDeployableUpgrade && base.Equals(obj);

    public override int GetHashCode() => HashCode.Combine(base.GetHashCode());

    public override bool TryInitFromString(string text) => text.Equals(ToString());

    public override void Serialize(BinaryWriter writer)
    {
    }

    public override void Deserialize(BinaryReader reader)
    {
    }

    /// <summary>
    /// The lookup passes ReplayEntryType.None, so the button is found by its reward data type
    /// alone, unlike the duplicate entry which passes its own type.
    /// </summary>
    protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
    {
        // Get MerchantScreen to find button
        if (!replayManager.TryGetOpenScreen(ScreenName.Merchant, out MerchantScreen screen))
            yield break;

        // Wait for view to be idle
        yield return new ManualCoroutine.WaitForSeconds(0.5f);

        // Find upgrade button and press it
        if (!ReplayManager.TryClickButton(screen.FindServiceBuyButton<FrontlineRewardData>(ReplayEntryType.None)))
            yield break;

        // Wait for cards to be added
        yield return new ManualCoroutine.WaitForSeconds(ReplayManager.WaitForResponseSecs);
    }
}
