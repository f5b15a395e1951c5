/*
 * Abstract base for merchant purchase entries: it stores the slot index of the bought item and a
 * one-byte hash of the item's data id from ReplayManager.HashString. Both values travel as two
 * bytes, index then hash, and as "<type>-index<i>-hash<h>" in text. Playback needs the merchant
 * screen, waits half a second, clicks the button FindItemBuyButton matches to index and hash, then
 * waits ReplayManager.WaitForResponseSecs.
 */
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using LansaLix;
using LansaLix.Logging;

public abstract class ReplayEntryMerchantButtonBuyItem : ReplayEntry
{
    private byte itemIndex = 0;
    /// <summary>
    /// One byte holds only 256 values, so different data ids can share a hash; the button lookup
    /// receives the index as well.
    /// </summary>
    private byte choiceDataIdHash = 0;

    public ReplayEntryMerchantButtonBuyItem(ReplayEntryType entryType, int setItemIndex, string choiceDataId) : base(entryType)
    {
        Log.Assert((setItemIndex >= default(byte)) && (setItemIndex <= byte.MaxValue), LogGroups.Engine, "", LogOptions.None);
        this.itemIndex = (byte)setItemIndex;
        this.choiceDataIdHash = ReplayManager.HashString(choiceDataId);
    }

    public override ScreenName GetRequiredScreen() => ScreenName.Merchant;

    public override bool Equals(object obj) => (obj is ReplayEntryMerchantButtonBuyItem other) && (base.Equals(obj)) && (itemIndex == other.itemIndex) && (choiceDataIdHash == other.choiceDataIdHash);

    public override int GetHashCode() => HashCode.Combine(base.GetHashCode(), itemIndex, choiceDataIdHash);

    public override string ToString() => string.Format("{0}-index{1}-hash{2}", entryType, itemIndex, choiceDataIdHash);

    public override bool TryInitFromString(string text)
    {
        // Any word before "-index" is accepted, so the entry type in the text is not checked here;
        // e.g. "X-index2-hash17" sets index 2 and hash 17.
        Match match = Regex.Match(text, @"\w+-index(\d+)-hash(\d+)");
        if (!match.Success)
            return false;

        if (!byte.TryParse(match.Groups[1].Value, out itemIndex))
            return false;

        if (!byte.TryParse(match.Groups[2].Value, out choiceDataIdHash))
            return false;

        return true;
    }

    public override void Serialize(BinaryWriter writer)
    {
        // The write order must match the read order in Deserialize.
        writer.Write(itemIndex);
        writer.Write(choiceDataIdHash);
    }

    public override void Deserialize(BinaryReader reader)
    {
        itemIndex = reader.ReadByte();
        choiceDataIdHash = reader.ReadByte();
    }

    /// <summary>
    /// A missing merchant screen or a false result from TryClickButton ends playback early,
    /// skipping the response wait.
    /// </summary>
    protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
    {
        // Get MerchantScreen to find button
        if (!replayManager.TryGetOpenScreen(ScreenName.Merchant, out MerchantScreen screen))
            yield break;

        // Wait for view to be idle
        yield return new ManualCoroutine.WaitForSeconds(0.5f);

        // Find button at index and press it
        if (!ReplayManager.TryClickButton(screen.FindItemBuyButton(itemIndex, choiceDataIdHash)))
            yield break;

        // Wait for cards to be added
        yield return new ManualCoroutine.WaitForSeconds(ReplayManager.WaitForResponseSecs);
    }
}
