/*
 * Replay entry that marks the end of a game and carries the final score as a 32-bit int, stored as
 * four bytes in binary and as "<type>-score<n>" in text. Its playback passes one frame, and OnDone
 * then asks the ReplayManager to verify the score.
 */
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;

public sealed class ReplayEntryGameOver : ReplayEntry
{
    private int score = 0;

    public ReplayEntryGameOver() : this(default(int))
    {
    }

    public ReplayEntryGameOver(int setScore) : base(ReplayEntryType.GameOver)
    {
        this.score = setScore;
    }

    public int GetScore() => score;

    /// <summary>
    /// Equality and the hash use only the base entry, so two game-over entries with different
    /// scores compare equal.
    /// </summary>
    public override bool Equals(object obj) => obj is ReplayEntryGameOver && base.Equals(obj);

    public override int GetHashCode() => HashCode.Combine(base.GetHashCode());

    public override string ToString() => string.Format("{0}-score{1}", entryType, score);

    public override bool TryInitFromString(string text)
    {
        // The match is unanchored and allows a sign, so "GameOver-score-5" yields -5; a capture
        // such as "5-3" fails int.TryParse, which leaves score at 0.
        Match match = Regex.Match(text, @"\w+-score([-0-9]+)");
        if (!match.Success)
            return false;

        if (!int.TryParse(match.Groups[1].Value, out score))
            return false;

        return true;
    }

    public override void Serialize(BinaryWriter writer)
    {
        writer.Write(score);
    }

    public override void Deserialize(BinaryReader reader)
    {
        score = reader.ReadInt32();
    }

    protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
    {
        yield return null;
    }

    protected override void OnDone(ReplayManager replayManager)
    {
        replayManager.VerifyScore();
    }
}
