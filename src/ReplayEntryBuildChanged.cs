/*
 * Records a build change as a build number plus a commit hash shortened to 8 characters, and
 * converts it to and from a dash-separated string and a binary form. Playback just passes the
 * entry to the replay manager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

public sealed class ReplayEntryBuildChanged : ReplayEntry
{
    private const int COMMIT_HASH_LEN = 8;
    /// <summary>
    /// Unanchored match with two dash-separated word groups: "BuildChanged-102-abcd1234" gives
    /// "102" and "abcd1234". \w does not match '.', so a dotted build number would not be captured
    /// whole.
    /// </summary>
    private const string REGEX_STRING = @"\w+-(\w*)-(\w*)";

    private string buildNumber;
    private string commitHash;

    public ReplayEntryBuildChanged()
        : this(string.Empty, string.Empty)
    {
    }

    public ReplayEntryBuildChanged(string setBuildNumber, string setCommitHash)
        : base( ReplayEntryType.BuildChanged )
    {
	    buildNumber = setBuildNumber;
	    // A 40-character hash keeps its first 8 characters, and shorter ones are kept as they are.
	    // TryInitFromString and Deserialize assign the hash without this cut.
	    if ( setCommitHash.Length > COMMIT_HASH_LEN )
	    {
		    commitHash = setCommitHash.Substring(0, COMMIT_HASH_LEN );    
	    }
	    else
	    {
		    commitHash = setCommitHash;
	    }
    }

    public string GetBuldNumber()
    {
	    return buildNumber;
    }

    public string GetCommitHash()
    {
	    return commitHash;
    }

    public override bool Equals(object obj)
    {
        return obj is ReplayEntryBuildChanged buildChanged &&
               base.Equals(obj) &&
               buildNumber == buildChanged.buildNumber &&
               commitHash == buildChanged.commitHash;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(base.GetHashCode(), buildNumber, commitHash);
    }

    public override string ToString()
    {
		// Same dash layout that REGEX_STRING parses back.
		return string.Format("{0}-{1}-{2}", entryType, buildNumber, commitHash);
    }

	public override bool TryInitFromString(string text)
	{
		Match match = Regex.Match( text, REGEX_STRING );
		if ( !match.Success )
		{
			return false;
		}

		{
			buildNumber = match.Groups[1].Value;
			commitHash = match.Groups[2].Value;
			return true;
		}
	}

	public override void Serialize(BinaryWriter writer)
	{
		writer.Write( buildNumber );
		writer.Write( commitHash );
	}

	public override void Deserialize(BinaryReader reader)
	{
		buildNumber = reader.ReadString();
		commitHash = reader.ReadString();
	}

	protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
	{
		// No UI is clicked; completion is still decided by the base class's DetectDone.
		replayManager.HandlePlaybackBuildChanged( this );

		yield break;
	}
}
