/*
 * Replays picking a card in the draft: on the Draft screen, after a half-second pause, it finds
 * the choice by index and data-id hash and clicks it, then waits for a response.
 */
using System;
using System.Collections;
using LansaLix;
using UnityEngine;

public sealed class ReplayEntryCardDraftChoice : ReplayEntryDraftChoice
{
    public ReplayEntryCardDraftChoice()
        : this(0, "")
    {
    }

    public ReplayEntryCardDraftChoice( int choiceIndex, string choiceDataId )
        : base( ReplayEntryType.CardDraftChoice, choiceIndex, choiceDataId )
    {
    }

	public override ScreenName GetRequiredScreen()
	{
		return ScreenName.Draft;
	}

    public override bool Equals(object obj)
    {
        return obj is ReplayEntryCardDraftChoice && base.Equals(obj);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(base.GetHashCode());
    }

	/// <summary>
	/// Any missing screen, choice or failed click ends this try quietly so that the base loop can
	/// retry.
	/// </summary>
	protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
	{
		if ( !replayManager.TryGetOpenScreen( ScreenName.Draft, out CardDraftScreen screen ) )
		{
			yield break;
		}
		
        yield return new ManualCoroutine.WaitForSeconds( 0.5f );
        // Both the index and the hash must match, so a reordered or changed offer is not clicked.
        if ( !screen.TryGetDraftChoiceUI( choiceIndex, choiceDataIdHash, out MonoBehaviour draftChoiceUI ) )
        {
            yield break;
        }
        
		if ( !ReplayManager.TryClickButton( draftChoiceUI ) )
		{
			yield break;
		}

		// Wait for the game to respond before the base loop checks whether the entry was recorded.
		yield return new ManualCoroutine.WaitForSeconds( ReplayManager.WaitForResponseSecs );
	}
}
