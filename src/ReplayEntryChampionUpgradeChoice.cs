/*
 * Replays picking a champion upgrade on the ChampionUpgrade screen: it pauses, finds the choice
 * item by index and data-id hash, and clicks its selectable as a button.
 */
using System;
using System.Collections;
using LansaLix;

public sealed class ReplayEntryChampionUpgradeChoice : ReplayEntryDraftChoice
{
    public ReplayEntryChampionUpgradeChoice()
        : this(0, "")
    {
    }

    public ReplayEntryChampionUpgradeChoice( int choiceIndex, string choiceDataId )
        : base( ReplayEntryType.ChampionUpgradeChoice, choiceIndex, choiceDataId )
    {
    }

    public override ScreenName GetRequiredScreen()
    {
	    return ScreenName.ChampionUpgrade;
    }

    public override bool Equals(object obj)
    {
        return obj is ReplayEntryChampionUpgradeChoice && base.Equals(obj);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(base.GetHashCode());
    }
    
    /// <summary>
    /// A missing screen, an unmatched choice or a failed click ends this try, and the base loop
    /// repeats it.
    /// </summary>
    protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
	{
		if ( !replayManager.TryGetOpenScreen( ScreenName.ChampionUpgrade, out ChampionUpgradeScreen screen ) )
		{
			yield break;
		}

		yield return new ManualCoroutine.WaitForSeconds( 0.5f );
		if ( !screen.TryGetDraftChoiceUI( choiceIndex, choiceDataIdHash, out UpgradeCardChoiceItem draftChoiceUI ) )
		{
			yield break;
		}
        
		// The selectable is cast with 'as', so a non-button selectable is passed as null.
		if ( !ReplayManager.TryClickButton( draftChoiceUI.SelectableUI as GameUISelectableButton ) )
		{
			yield break;
		}

		yield return new ManualCoroutine.WaitForSeconds( ReplayManager.WaitForResponseSecs );
	}
}
