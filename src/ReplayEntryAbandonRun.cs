/*
 * Replays abandoning the run. If the Settings screen is not open, it clicks the HUD settings
 * button, waits up to a second for Settings to appear, then clicks Abandon, pausing before each
 * click. A missing screen or a failed click ends this attempt without error, leaving the base
 * playback loop to try again.
 */
using System;
using System.Collections;
using System.IO;
using LansaLix;

public sealed class ReplayEntryAbandonRun : ReplayEntry
{
	public ReplayEntryAbandonRun()
		: base( ReplayEntryType.AbandonRun )
	{
	}

	public override ScreenName GetRequiredScreen()
	{
		return ScreenName.Settings;
	}

    public override bool Equals(object obj)
    {
        return obj is ReplayEntryAbandonRun && base.Equals(obj);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(base.GetHashCode());
    }

	/// <summary>
	/// Only text exactly equal to the entry type name matches, because this entry has no payload.
	/// </summary>
	public override bool TryInitFromString(string text)
	{
		return ( text.Equals( ToString() ) );
	}

	/// <summary>
	/// There is nothing beyond the type to write or read.
	/// </summary>
	public override void Serialize(BinaryWriter writer)
	{
	}

	public override void Deserialize(BinaryReader reader)
	{
	}

	protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
	{
		// When Settings is already open, the HUD step is skipped.
		if ( !replayManager.TryGetOpenScreen( ScreenName.Settings, out SettingsScreen settingsScreen ) )
		{
			// We also do time delay right after button was clicked.
			if ( !replayManager.TryGetOpenScreen( ScreenName.Hud, out Hud hudScreen ) )
			{
				yield break;
			}
			
			yield return new ManualCoroutine.WaitForSeconds( 0.5f );
			if ( !ReplayManager.TryClickButton( hudScreen.GetSettingsButton() ) )
			{
				yield break;
			}
			
			yield return new ManualCoroutine.WaitForSeconds( ReplayManager.WaitForResponseSecs );
		}

		// Waits until Settings opens or 1 second passes. The following check fetches the screen
		// again, because the wait may have ended by timeout.
		yield return new ManualCoroutine.WaitForSecondsOrCondition( 1.0f, () => replayManager.TryGetOpenScreen( ScreenName.Settings, out settingsScreen ) );
		if ( !replayManager.TryGetOpenScreen( ScreenName.Settings, out settingsScreen ) )
		{
			yield break;
		}

		yield return new ManualCoroutine.WaitForSeconds( 0.5f );
		if ( !ReplayManager.TryClickButton( settingsScreen.GetAbandonButton() ) )
		{
			yield break;
		}

		yield return new ManualCoroutine.WaitForSeconds( ReplayManager.WaitForResponseSecs );
	}
}
