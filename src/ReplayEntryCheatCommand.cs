/*
 * Replays a cheat console command, stored as the text after the entry type name. Playback waits
 * for any cheat in progress, requires the player to have input control and at least 15 frames into
 * the turn, then submits the command and waits again for it to finish.
 */
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

public sealed class ReplayEntryCheatCommand : ReplayEntry
{
    /// <summary>
    /// Everything after the first dash is the command: "CheatCommand-add gold 10" yields "add gold
    /// 10", and later dashes stay in the command.
    /// </summary>
    private const string REGEX_STRING = @"\w+-(.+)";
    private const float MaxTimeForChaeatToTakeInSecs = 2.0f;

    private string cheatCommand;

    /// <summary>
    /// Waiting ends when the deadline passes, when the cheat manager is no longer busy, or when it
    /// is waiting for player input.
    /// </summary>
    public sealed class WaitForCheatDoneCustomYield : CustomYieldInstruction
    {
	    private readonly float timeDone;
	    
        public override bool keepWaiting => !IsTimedOut() && CheatManager.IsBusy && !CheatManager.IsWaitingForPlayerInput;

        public bool IsTimedOut()
        {
            return Time.realtimeSinceStartup > timeDone;
        }

        public WaitForCheatDoneCustomYield( float maxDurationSecs )
        {
            timeDone = Time.realtimeSinceStartup + maxDurationSecs;
        }
    }

    public ReplayEntryCheatCommand()
        : this("")
    {
    }

    public ReplayEntryCheatCommand(string setCheatCommand)
        : base( ReplayEntryType.CheatCommand )
    {
	    cheatCommand = setCheatCommand;
    }

    public override ScreenName GetRequiredScreen()
    {
        return ScreenName.Deck;
    }

    public override bool Equals(object obj)
	{
		return obj is ReplayEntryCheatCommand command &&
		       base.Equals(obj) &&
		       cheatCommand == command.cheatCommand;
	}

	public override int GetHashCode()
	{
		return HashCode.Combine(base.GetHashCode(), cheatCommand);
	}

	public override string ToString()
	{
		return string.Format("{0}-{1}", entryType, cheatCommand);
	}

	public override bool TryInitFromString(string text)
	{
		Match match = Regex.Match( text, REGEX_STRING );
		if ( !match.Success )
		{
			return false;
		}

		cheatCommand = match.Groups[1].Value;
		return true;
	}

	public override void Serialize(BinaryWriter writer)
	{
		writer.Write( cheatCommand );
	}

	public override void Deserialize(BinaryReader reader)
	{
		cheatCommand = reader.ReadString();
	}

	protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
	{
		// Outside the editor, cheats are not submitted while verifying.
		if ( replayManager.IsVerifying() && !CoreUtil.IsEditor() )
		{
			yield break;
		}
		
        yield return WaitForCheatDone(replayManager);
        if ( !replayManager.DoesPlayerHaveControlOfInput(false) )
        {
            yield break;
        }
            
        // Fewer than 15 frames after the turn began, this try is abandoned and retried later.
        if ( Time.frameCount - replayManager.GetFrameTurnBegan() < 15 )
        {
            yield break;
        }
        
        CheatManager.SubmitCommand(cheatCommand, true);
        yield return WaitForCheatDone(replayManager);

        // Uses real time, so this wait is not affected by the time scale.
        yield return new ManualCoroutine.WaitForSecondsRealtime(ReplayManager.WaitForResponseSecs);
	}
	
	/// <summary>
	/// Waits at most 2 seconds and logs a warning naming the last recorded entry if that limit runs
	/// out.
	/// </summary>
	private IEnumerator WaitForCheatDone(ReplayManager replayManager)
	{
        WaitForCheatDoneCustomYield customYield = new WaitForCheatDoneCustomYield(MaxTimeForChaeatToTakeInSecs);
        yield return customYield;
        if ( customYield.IsTimedOut() )
        {
            Log.Warning(LogGroups.Engine, "Playback of cheat timed out. Last replay entry was " + replayManager.GetLastRecordedEntryDescription() );
        }
	}
}
