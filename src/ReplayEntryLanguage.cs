/*
 * Replay entry holding a language index as a signed byte (-128 to 127), stored as one byte and as
 * "<type>-<n>" in text. Playback hands the entry to ReplayManager.HandlePlaybackSetLanguage and
 * finishes without yielding a frame.
 */
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using LansaLix;
using LansaLix.Logging;

public sealed class ReplayEntryLanguage : ReplayEntry
{
    private sbyte languageIndex = 0;

    public ReplayEntryLanguage() : this(default(int))
    {
    }

    public ReplayEntryLanguage(int setLanguageIndex) : base(ReplayEntryType.Language)
    {
        Log.Assert((setLanguageIndex >= sbyte.MinValue) && (setLanguageIndex <= sbyte.MaxValue), LogGroups.Engine, "", LogOptions.None);
        // The cast keeps the low byte, e.g. 200 becomes -56.
        languageIndex = (sbyte)setLanguageIndex;
    }

    public int GetLanguageIndex() => languageIndex;

    public override bool Equals(object obj) => (obj is ReplayEntryLanguage other) && (base.Equals(obj)) && (languageIndex == other.languageIndex);

    public override int GetHashCode() => HashCode.Combine(base.GetHashCode(), languageIndex);

    /// <summary>
    /// Parsing looks for the literal "Language-", so text round-trips only while entryType prints
    /// as Language.
    /// </summary>
    public override string ToString() => string.Format("{0}-{1}", entryType, languageIndex);

    public override bool TryInitFromString(string text)
    {
        // "Language--3" gives -3; "Language-200" matches the pattern but fails sbyte.TryParse,
        // which also resets languageIndex to 0.
        Match match = Regex.Match(text, @"Language-([-0-9]+)");
        if (!match.Success)
            return false;

        if (!sbyte.TryParse(match.Groups[1].Value, out languageIndex))
            return false;

        return true;
    }

    public override void Serialize(BinaryWriter writer)
    {
        writer.Write(languageIndex);
    }

    public override void Deserialize(BinaryReader reader)
    {
        languageIndex = reader.ReadSByte();
    }

    protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
    {
        // Does no waiting, returns immediately
        replayManager.HandlePlaybackSetLanguage(this);
        yield break;
    }
}
