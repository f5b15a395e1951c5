/*
 * Displays one reward in a Unity UI item and keeps its tooltip and claimed look in step with the
 * bound RewardState. The base Set stores the state and calls Refresh, which fills the icon, title,
 * quantity and trial marker, then rebuilds the tooltip list. ShowAsClaimed tints the icon, either
 * at once or as a DOTween fade, and toggles the indicator, button and quantity label.
 * SetFloatingRewardPosition converts the item's position to screen space and hands it to the
 * reward state. TryOverrideDraftIcon swaps the icon for draft rewards, and a later Refresh
 * replaces that swap again.
 */
using System.Collections.Generic;
using DG.Tweening;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RewardItemUI : RewardItemUIBase, ITooltipProvider
{
    [SerializeField] protected Image rewardIcon;
    [SerializeField] protected TMP_Text rewardTitleLabel;
    [SerializeField] protected TMP_Text rewardQuantityLabel;
    [SerializeField] protected GameObject trialMarker;
    [SerializeField] protected Button claimButton = null;
    [SerializeField] protected GameObject claimIndicator = null;
    /// <summary>
    /// Applied to the icon while claimed; unclaimed icons return to white, which leaves the
    /// sprite's own colours untouched.
    /// </summary>
    [SerializeField] protected Color claimedIconTint;

    public const float CLAIMED_TRANSITION_TIME = 0.5f;

    /// <summary>
    /// Filled lazily by SetFloatingRewardPosition from the nearest parent Canvas and reused on
    /// later calls.
    /// </summary>
    private Canvas canvas;

    public List<TooltipContent> Tooltips { get; } = new();
    public Signal ClearTooltipsSignal { get; } = new();
    /// <summary>
    /// Claiming hides the tooltip even though Tooltips still holds its entry.
    /// </summary>
    public bool TooltipsEnabled => Tooltips.Count > 0 && rewardState != null && !rewardState.Claimed;
    public TooltipSide TooltipSide => TooltipSide.Top;
    public float TooltipSidePivot => 0.5f;
    public float TooltipAdditionalOffset => 0;
    public float TooltipDelay => 0;
    
    void OnDestroy()
    {
        // Kills any running DOColor tween on the icon so it stops writing to an Image that is
        // being destroyed.
        rewardIcon.DOKill();
    }

    protected override void Refresh()
    {
        // The base applies the claimed state instantly before the content below is filled in.
        base.Refresh();
        if (this.rewardState?.RewardData == null)
        {
            return;
        }
        
        var title = rewardState.RewardData.RewardTitle;
        var description = rewardState.RewardData.RewardDescription;
        
        if(rewardIcon) 
        {
            // This branch sits inside the icon check, so the mutator's name and description
            // replace the reward's own only when rewardIcon is assigned.
            if (rewardState.RewardData is RegionMutatorRewardData mutatorRewardData &&
                mutatorRewardData.GetRelicData() is MutatorData data) 
            {
                rewardIcon.sprite = data.GetIcon();
                title = data.GetName();
                description = data.GetDescription();
            } 
            else
            {
                rewardIcon.sprite = rewardState.RewardData.RewardSprite;	
            }
            // Visibility follows the assigned sprite, so a mutator icon shows even when the reward
            // has no RewardSprite.
            rewardIcon.gameObject.SetActive(rewardIcon.sprite != null);
        }
        if(rewardTitleLabel)
        {
            TextMeshProHelper.SetTextSafe(rewardTitleLabel, title);
        }
        if(rewardQuantityLabel)
        {
            TextMeshProHelper.SetTextSafe(rewardQuantityLabel, rewardState.RewardData.RewardDetail);
        }
        
        trialMarker.SetActive(rewardState.FromTrial);
        
        // Cleared on each refresh so rebinding a reused item never stacks entries; with both title
        // and description empty the list stays empty and tooltips are disabled.
        Tooltips.Clear();
        if (!string.IsNullOrEmpty(title) || !string.IsNullOrEmpty(description))
        {
            var tooltipContent = new TooltipContent(title, description, TooltipDesigner.TooltipDesignType.Default);
            Tooltips.Add(tooltipContent);
        }
    }
    
    public override void ShowAsClaimed(bool claimed, bool instantly = false)
    {
        base.ShowAsClaimed(claimed, instantly);
        
        if(rewardIcon)
        {
            var targetColor = claimed ? claimedIconTint : Color.white;
            // RefreshClaimed passes true here, so a freshly bound item shows its state without a
            // fade.
            if (instantly)
            {
                rewardIcon.color = targetColor;
            }
            else
            {
                rewardIcon.DOColor(targetColor, CLAIMED_TRANSITION_TIME);
            }
        }        

        if (claimIndicator)
        {
            claimIndicator.gameObject.SetActive(claimed);
        }
        
        if (claimButton)
        {
            claimButton.interactable = !claimed;
        }
        
        if(rewardQuantityLabel)
        {
            rewardQuantityLabel.enabled = !claimed;
        }
    }

    public void SetFloatingRewardPosition()
    {
        // Unity's overloaded equality reports a destroyed component as null, so a call after
        // destruction exits here.
        if (this == null || this.gameObject == null)
        {
			return;
        }

        /* We only set this as the reward item UI has canvas/interaction availability */
        if (canvas == null)
        {
            canvas = this.GetComponentInParent<Canvas>();
            if (canvas == null)
            {
				return;
            }
        }

		Vector3 pos = this.transform.position;

		// Screen Space Overlay positions are already in screen space and are sent as is; otherwise
		// the world camera or Camera.main converts them, and with neither the raw position is sent.
		Camera targetCamera = canvas.rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : (canvas.worldCamera != null ? canvas.worldCamera : Camera.main);
		// Without a camera, pos keeps its world position.
		if (targetCamera != null)
		{
			pos = targetCamera.WorldToScreenPoint(pos);
		}

		// An unbound item computes a position but stores nothing.
		if (this.rewardState != null)
		{
			this.rewardState.SetFloatingRewardScreenPos(pos);
		}
	}

    /// <summary>
    /// Class types other than main and sub leave the sprite as it is.
    /// </summary>
    public void TryOverrideDraftIcon(Sprite mainClassIcon, Sprite subClassIcon)
    {
        if (rewardIcon)
        {
            if (rewardState?.RewardData is DraftRewardData draftRewardData)
            {
                if (draftRewardData.ClassType == RunState.ClassType.MainClass)
                {
                    rewardIcon.sprite = mainClassIcon;
                }
                else if (draftRewardData.ClassType == RunState.ClassType.SubClass)
                {
                    rewardIcon.sprite = subClassIcon;
                }
            }
        }
    }
}
