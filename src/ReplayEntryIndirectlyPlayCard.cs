/*
 * Game-screen entry with no payload whose playback ends at once without acting; it serializes
 * nothing and parses only from text equal to its ToString.
 */
using System;
using System.Collections;
using System.IO;

public sealed class ReplayEntryIndirectlyPlayCard : ReplayEntry
{
    public ReplayEntryIndirectlyPlayCard() : base(ReplayEntryType.IndirectlyPlayCard)
    {
    }

    public override ScreenName GetRequiredScreen() => ScreenName.Game;

    public override bool Equals(object obj) => obj is ReplayEntryIndirectlyPlayCard && base.Equals(obj);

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
        // The enumerator yields no steps at all, unlike entries that yield null to pass one frame.
        yield break;
    }
}
