/*
 * The run summary control in a leaderboard row. It exposes its info button and acts as a tooltip
 * provider anchored on top. TrySetupToolTips rebuilds the tooltip list, holding one localized
 * blocked message when other players' run summaries may not be viewed and nothing otherwise.
 */
using System.Collections.Generic;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LeaderboardRunSummaryButton : GameUISelectable, ITooltipProvider
{
    [SerializeField] private GameUISelectableButton infoButton;
    [SerializeField] private GameUIControlMapping infoButtonHint;
    
    public bool TooltipsEnabled => true;
    public TooltipSide TooltipSide => TooltipSide.Top;
    public float TooltipSidePivot => 1f;
    public float TooltipAdditionalOffset => 0;
    public float TooltipDelay => 0;
    
    public GameUISelectableButton InfoButton => infoButton;
    public List<TooltipContent> Tooltips { get; } = new List<TooltipContent>();
    public Signal ClearTooltipsSignal { get; } = new Signal();

    public void TrySetupToolTips(bool allowViewingOtherRunSummaries)
    {
        Tooltips.Clear();
        
        if (!allowViewingOtherRunSummaries)
        {
            Tooltips.Add(new TooltipContent(null, "ScreenChallengeDetails_Leaderboard_RunSummaryBlocked".Localize()));
        }
    }
    
    public void EnableInfoButton(bool enabled)
    {
        // When not allowed, the button is put in the Disabled state and its control hint is
        // hidden.
        infoButton.SetState(enabled ? GameUISelectableButton.State.Default : GameUISelectableButton.State.Disabled, false);
        infoButtonHint.SetActive(enabled);
    }
}
