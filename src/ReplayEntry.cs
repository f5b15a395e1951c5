using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using LansaLix;
using UnityEngine;

/// <summary>
/// One recorded player action. Playback drives the UI and retries until the manager reports the
/// action was recorded again.
/// </summary>
public abstract class ReplayEntry
{
	protected ReplayEntryType entryType;
	
	private ManualCoroutine coroutine;    

	protected bool playbackSuccess;
	protected int numTries;

	private float timeBegan;
	private float deltaTimeRunning;
	private float deltaTimeRunningPlayerControl;
	private int deltaFramesRunning;
	private int deltaFramesRunningPlayerControl;

	public abstract bool TryInitFromString(string text);
	public abstract void Serialize(BinaryWriter writer);
	public abstract void Deserialize(BinaryReader reader);
	protected abstract IEnumerator UpdatePlaybackInternal(ReplayManager replayManager);

	public ReplayEntry( ReplayEntryType setEntryType )
	{
		this.entryType = setEntryType;
	}

	public ReplayEntryType GetEntryType()
	{
		return entryType;
	}

    /// <summary>
    ///	Not scaled by timescale.
	///	You may need some delaying if any UI is in idle state since UI may have some
	///	idle timeout.
    /// </summary>
    public float GetAbsoluteTimeRunning()
    {
		return Time.unscaledTime - timeBegan;
    }

    /// <summary>
	/// This time accumulates whenever the player has control.
	/// Good time range to use for delaying.
	/// Assumes playback is never really aware of timescale changes throughout.
    /// </summary>
    public float GetTimeRunningWithPlayerControl()
    {
		return deltaTimeRunningPlayerControl;
    }

	/// <summary>
	/// This is like absolute time but only accumulates with deltaTime.
	/// Should not be scaled since we're assuming playback doesn't work with time scaling.
	/// </summary>
    public float GetTimeRunning()
    {
		return deltaTimeRunning;
    }

    /// <summary>
    /// This accumulates whenever the player has control.
    /// Good time range to use for delaying.
    /// Assumes playback is never really aware of timescale changes throughout.
    /// </summary>
    public int GetFramesRunningWithPlayerControl()
    {
		return deltaFramesRunningPlayerControl;
    }

    /// <summary>
    /// This is like absolute time but only accumulates with deltaTime.
    /// </summary>
    public int GetFramesRunning()
    {
		return deltaFramesRunning;
    }

	public virtual IReadOnlyList<ReplayEntryType> GetRequiredNextEntryTypes()
	{
		return null;
	}

    public virtual ScreenName GetRequiredScreen()
    {
	    return ScreenName.NONE;
    }

    public virtual ScreenName GetRequiredScreen2()
    {
	    return ScreenName.NONE;
    }

    public virtual ScreenName GetRequiredScreen3()
    {
	    return ScreenName.NONE;
    }

    protected virtual void OnDone(ReplayManager replayManager)
    {
    }

    public override bool Equals(object obj)
    {
        return obj is ReplayEntry entry &&
               entryType == entry.entryType;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(entryType);
    }

    public override string ToString()
    {
		return entryType.ToString();
    }

    public bool IsPlaybackDone()
    {
		// Done only after StartPlayback has run and DetectDone has succeeded.
		return coroutine != null && playbackSuccess;
    }

    public void StartPlayback(ReplayManager replayManager)
    {
		playbackSuccess = false;        
		timeBegan = Time.unscaledTime;
		deltaTimeRunning = 0.0f;
		deltaTimeRunningPlayerControl = 0.0f;
		deltaFramesRunning = 0;
		deltaFramesRunningPlayerControl = 0;
		numTries = 0;

		// Restarting stops any earlier coroutine so two loops never drive the same entry.
		if ( coroutine != null)
        {
	        coroutine.Stop();
        }

	    coroutine = new ManualCoroutine();
	    // Playback clicks UI elements, so mouse mode is forced.
	    InputManager.Inst.ForceInputDeviceMode( InputDeviceType.Mouse );
        coroutine.Start( PlaybackLoop( replayManager ) );
    }

    public void UpdatePlayback(ReplayManager replayManager)
    {
        UpdateTimeRunning(replayManager);
        coroutine.Update();
    }

    public void InstantUpdatePlayback(ReplayManager replayManager)
    {
        DetectDone(replayManager);
    }

    private void UpdateTimeRunning(ReplayManager replayManager)
    {
        // Each frame adds at most 0.05 s, so a long hitch or pause does not use up delay budgets
        // in one step.
        float deltaTime = Math.Min(Time.unscaledDeltaTime, 0.05f);
        deltaTimeRunning += deltaTime;
        deltaFramesRunning++;

        if ( replayManager.DoesPlayerHaveControlOfInput(true) )
        {
            deltaTimeRunningPlayerControl += deltaTime;
            deltaFramesRunningPlayerControl++;
        }
    }

	private IEnumerator PlaybackLoop( ReplayManager replayManager )
	{
		// Retries every 0.5 s with no limit until the action is recorded.
		while ( !playbackSuccess )
		{
			// On the first try, card and ability plays may cut the wait short.
			if ( numTries == 0 && ( entryType == ReplayEntryType.PlayCard || entryType == ReplayEntryType.PlayAbility ) )
			{
				yield return ManualCoroutine.WaitForSecondsOrBreak( 0.5f );
			}
			else
			{
				yield return new ManualCoroutine.WaitForSeconds( 0.5f );
			}

			yield return UpdatePlaybackInternal(replayManager );

            DetectDone(replayManager);
			
			numTries++;
		}
	}

    protected bool DetectDone(ReplayManager replayManager)
    {
        if ( replayManager.HasPlaybackEntryBeenRecorded() )
        {
            playbackSuccess = true;
            OnDone(replayManager);
            return true;
        }

		return false;
    }
}
