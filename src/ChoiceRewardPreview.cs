/*
 * Shows a panel that previews the rewards of a story choice and later turns the shown rewards into
 * floating reward effects. SetUp stores the save, status-effect and relic managers that Show hands
 * to each preview entry and row, so it must run first. Show converts reward infos into preview
 * data, resets and repopulates the row list, configures each row, and activates and places the
 * panel when any reward has a preview type. SelectReward reads the rows built by the last Show,
 * and Hide deactivates the panel and empties that list.
 */
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

public class ChoiceRewardPreview : PreviewTooltip
{
    [SerializeField] private LayoutGroup rewardDetailsLayout;
    /// <summary>
    /// Rows built by the last Show; null before the first Show and emptied by Hide.
    /// </summary>
    private System.Collections.Generic.List<RewardDetailsUI> rewardItems;
    private SaveManager saveManager;
    private StatusEffectManager statusEffectManager;
    private RelicManager relicManager;
    private RectTransform rectTransform;

    public void SetUp(SaveManager saveManager, StatusEffectManager statusEffectManager, RelicManager relicManager)
    {
        this.saveManager = saveManager;
        this.statusEffectManager = statusEffectManager;
        this.relicManager = relicManager;
        // Caches this panel's RectTransform into the inherited PreviewRectTransform property.
        PreviewRectTransform = GetComponent<RectTransform>();

    }

    public void Show(StoryChoiceItem choiceItem, bool shouldDisableMultipleTooltipsOnSmallAspectRatios = false)
    {
        if(choiceItem == null)
        {
            return;
        }

        // Passing false asks for the displayable subset of rewards rather than all of them; a null
        // choice returns without touching the current panel state.
        Show(choiceItem.GetRewardsInfo(false), choiceItem.GetComponent<RectTransform>(), null, shouldDisableMultipleTooltipsOnSmallAspectRatios);
    }

    public void Show(System.Collections.Generic.IEnumerable<StoryChoiceData.RewardInfo> rewardInfos, RectTransform choiceTransform,
        SelectablesCollection selectablesCollection = null, bool shouldDisableMultipleTooltipsOnSmallAspectRatios = false)
    {
        // A reward with PreviewType None still gets a row but does not by itself make the panel
        // appear; for example one None and one Card info give two rows and hasRewards true.
        bool hasRewards = false;
        var rewardPreviewDatas = new System.Collections.Generic.List<RewardDetailsUI.RewardPreviewData>();
        foreach (var rewardInfo in rewardInfos)
        {
            if (rewardInfo.previewType != StoryChoiceData.PreviewType.None)
            {
                hasRewards = true;
            }

            rewardPreviewDatas.Add(new RewardDetailsUI.RewardPreviewData(rewardInfo, saveManager, relicManager));
        }

        // Existing rows are reset before PopulateViewList fills the layout with the new data.
        ResetRewards();
        rewardItems = GameObjectUtil.PopulateViewList<RewardDetailsUI.RewardPreviewData, RewardDetailsUI>(rewardDetailsLayout, rewardPreviewDatas, true, selectablesCollection);
        int numRewardItems = 0;
        rewardItems.ForEach(ui =>
        {
            ui.SetStatusEffectManager(statusEffectManager);
            if (ui.PreviewType != StoryChoiceData.PreviewType.None)
            {
                numRewardItems++;
            }
        });

        bool tooltipsAreBlocked = shouldDisableMultipleTooltipsOnSmallAspectRatios;
        rewardItems.ForEach(ui =>
        {
            ui.SetTooltipsAreBlocked(tooltipsAreBlocked);
            ui.SetTooltipSide(tooltipSide);
        });

        // Counting only rows with a preview type: two Card rows lock the vertical axis, while one
        // Card row plus one None row gives a count of 1 and no lock.
        if (numRewardItems > 1)
        {
            lockAxis = Axis.Vertical;
        }
        else
        {
            lockAxis = Axis.None;
        }

        // With no previewable reward the panel is neither activated nor placed, and an already
        // visible panel is left as it was.
        if (hasRewards)
        {
            gameObject.SetActive(true);
            Place(choiceTransform);
        }
    }

    public void Hide()
    {
        gameObject.SetActive(false);

        // The null check covers Hide being called before any Show.
        rewardItems?.Clear();
    }
    
    public void SelectReward(FloatingRewardManager floatingRewardManager)
    {
        // Does nothing while the panel is inactive or no manager is given.
        if (!gameObject.activeSelf || floatingRewardManager == null)
        {
            return;
        }

        foreach (var rewardItem in rewardItems)
        {
            // Rows that map to Generic are skipped and keep their tooltips.
            var rewardType = GetRewardType(rewardItem.PreviewType);
            if (rewardType != RewardType.Generic)
            {
                rewardItem.HideTooltips();
                floatingRewardManager.CreateFloatingRewardFromObject(new FloatingRewardUI.Data { type = rewardType }, rewardItem.FloatingRewardRoot.gameObject);
            }
        }
    }

    /// <summary>
    /// Card and Reward previews both become Card, Relic stays Relic, and every other preview type
    /// falls through to Generic.
    /// </summary>
    private RewardType GetRewardType(StoryChoiceData.PreviewType previewType)
    {
        RewardType result = RewardType.Generic;
        switch (previewType)
        {
            case StoryChoiceData.PreviewType.Card:
            case StoryChoiceData.PreviewType.Reward:
                result = RewardType.Card;
                break;
            case StoryChoiceData.PreviewType.Relic:
                result = RewardType.Relic;
                break;
        }
        return result;
    }

    private void ResetRewards()
    {
        rewardItems?.ForEach((ui) => { ui.Reset(); });
    }
}
