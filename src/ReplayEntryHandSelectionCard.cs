/*
 * Replay entry recording which hand card, by index, was picked during a hand selection on the game
 * screen, stored as one byte in binary and as "<type>-card<n>" in text. Playback needs the game
 * screen open, lets a frame and half a second pass, asks HandUI to replay the pick, then waits
 * ReplayManager.WaitForResponseSecs.
 */
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using LansaLix;
using LansaLix.Logging;

public sealed class ReplayEntryHandSelectionCard : ReplayEntry
{
    private byte cardIndex = 0;

    public ReplayEntryHandSelectionCard() : base(ReplayEntryType.HandSelectionCard)
    {
    }

    public ReplayEntryHandSelectionCard(int setCardIndex) : base(ReplayEntryType.HandSelectionCard)
    {
        // The cast keeps only the low byte, so 256 would be stored as 0; the assert is what flags
        // such values.
        Log.Assert((setCardIndex >= default(byte)) && (setCardIndex <= byte.MaxValue), LogGroups.Engine, "", LogOptions.None);
        this.cardIndex = (byte)setCardIndex;
    }

    public override ScreenName GetRequiredScreen() => ScreenName.Game;

    public override bool Equals(object obj) => (obj is ReplayEntryHandSelectionCard other) && (base.Equals(obj)) && (cardIndex == other.cardIndex);

    public override int GetHashCode() => HashCode.Combine(base.GetHashCode(), cardIndex);

    public override string ToString() => string.Format("{0}-card{1}", entryType, cardIndex);

    public override bool TryInitFromString(string text)
    {
        // The capture takes digits only, with no sign, and byte.TryParse then rejects anything
        // above 255, e.g. "card300".
        Match match = Regex.Match(text, @"\w+-card(\d+)");
        if (!match.Success)
            return false;

        if (!byte.TryParse(match.Groups[1].Value, out cardIndex))
            return false;

        return true;
    }

    public override void Serialize(BinaryWriter writer)
    {
        writer.Write(cardIndex);
    }

    public override void Deserialize(BinaryReader reader)
    {
        cardIndex = reader.ReadByte();
    }

    protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
    {
        if (!replayManager.TryGetOpenScreen(ScreenName.Game, out GameScreen gameScreen))
            yield break;

        // Wait for cards to finish adding
        yield return null;
        yield return ManualCoroutine.WaitForSecondsOrBreak(0.5f);

        HandUI handUI = replayManager.GetHandUI();
        // Without a HandUI the step ends without selecting any card.
        if (handUI == null)
            yield break;

        yield return handUI.ReplayHandSelection(cardIndex);

        yield return ManualCoroutine.WaitForSecondsOrBreak(ReplayManager.WaitForResponseSecs);
    }
}
