/*
 * Payload-free merchant entry for the merge service that writes no bytes, parses only from text
 * equal to its ToString, and requires a ChooseCardMerge entry to follow. Playback needs the
 * merchant screen, waits half a second, clicks the service button found by
 * EquipmentMergeRewardData and waits ReplayManager.WaitForResponseSecs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using LansaLix;

public sealed class ReplayEntryMerchantButtonMerge : ReplayEntry
{
    private static readonly ReplayEntryType[] requiredNextEntryTypes = new ReplayEntryType[]
    {
        ReplayEntryType.ChooseCardMerge,
    };

    public ReplayEntryMerchantButtonMerge() : base(ReplayEntryType.MerchantButtonMerge)
    {
    }

    public override IReadOnlyList<ReplayEntryType> GetRequiredNextEntryTypes() => requiredNextEntryTypes;

    public override ScreenName GetRequiredScreen() => ScreenName.Merchant;

    public override bool Equals(object obj) => obj is ReplayEntryMerchantButtonMerge && base.Equals(obj);

    public override int GetHashCode() => HashCode.Combine(base.GetHashCode());

    public override bool TryInitFromString(string text) => text.Equals(ToString());

    public override void Serialize(BinaryWriter writer)
    {
    }

    public override void Deserialize(BinaryReader reader)
    {
    }

    /// <summary>
    /// Playback stops early if the merchant screen is not open or TryClickButton returns false;
    /// only a successful click is followed by the response wait.
    /// </summary>
    protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
    {
        // Get MerchantScreen to find button
        if (!replayManager.TryGetOpenScreen(ScreenName.Merchant, out MerchantScreen screen))
            yield break;

        // Wait for view to be idle
        yield return new ManualCoroutine.WaitForSeconds(0.5f);

        // Find merge button and press it
        if (!ReplayManager.TryClickButton(screen.FindServiceBuyButton<EquipmentMergeRewardData>(ReplayEntryType.None)))
            yield break;

        // Wait for cards to be added
        yield return new ManualCoroutine.WaitForSeconds(ReplayManager.WaitForResponseSecs);
    }
}
