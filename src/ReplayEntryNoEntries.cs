/*
 * Marker entry with no payload: it writes no bytes, parses only from its exact ToString text,
 * compares and hashes by the base entry alone, and on playback just passes one frame.
 */
using System;
using System.Collections;
using System.IO;

public sealed class ReplayEntryNoEntries : ReplayEntry
{
    public ReplayEntryNoEntries() : base(ReplayEntryType.NoEntries)
    {
    }

    public override bool Equals(object obj) => obj is ReplayEntryNoEntries && base.Equals(obj);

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
        yield return null;
    }
}
