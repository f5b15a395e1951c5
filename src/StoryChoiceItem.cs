/*
 * Displays one ink story choice and gives access to its rewards. Set fills the label and optional
 * parenthesized text, stores the choice data, and derives interactivity from the choice's
 * condition; the public properties read through that stored data. The reward queries scan the
 * choice's reward infos for the first deck-type entry. WillOpenDeckScreen inspects the referenced
 * reward data. PresentDeckReward and PresentDeckRewards resolve reward data by name through
 * SaveManager and pass it to the story manager's ink writer, which reports back through the
 * callback.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using TMPro;
using Ink.Runtime;
using LansaLix.Logging;
using UnityEngine;

[DisallowMultipleComponent]
public class StoryChoiceItem : MonoBehaviour, IDataView<StoryChoiceData>
{
    [SerializeField] private TMP_Text label;
    [SerializeField] private TMP_Text optionalRewardLabel;
    private StoryChoiceData choiceData;
    public GameUISelectableButton button { get; private set; }
    /// <summary>
    /// These properties dereference choiceData, so they are usable only after Set.
    /// </summary>
    public Choice choice { get { return choiceData.choice; } }
    public int choiceIndex { get { return choice.index; } }
    public string choiceText { get { return choice.text; } }
    public bool conditionsPassed { get { return choice.conditionPassed; } }

    public void Clear()
    {
        gameObject.SetActive(false);
    }

    public void Set(StoryChoiceData data, int index)
    {
        gameObject.SetActive(true);
        TextMeshProHelper.SetTextSafe(label, data.choice.text);

        // Hidden first so a reused item drops optional text from its previous choice.
        optionalRewardLabel.gameObject.SetActive(false);
        if (!string.IsNullOrEmpty(data.choice.optionalText))
        {
            optionalRewardLabel.gameObject.SetActive(true);
            // An optional text of "x" is shown as "(x)".
            TextMeshProHelper.SetTextSafe(optionalRewardLabel, ("(" + data.choice.optionalText + ")"));
        }

        choiceData = data;
        SetInteractable(data.choice.conditionPassed);
    }

    private const float DISABLED_ALPHA = 0.25f;
    private CanvasGroup canvasGroup;
    public void SetInteractable(bool interactable, bool markAsChosen = false)
    {
        // The button is fetched once and cached, so the property stays null until the first
        // SetInteractable call.
        button = button ?? GetComponent<GameUISelectableButton>();
        if (button)
        {
            button.interactable = interactable;
        }

        // markAsChosen only affects the canvas group: a chosen but non-interactable item keeps
        // group alpha 1 with labels at 0.25. An unchosen one also dims the group, giving about
        // 0.0625 combined.
        var showEnabled = interactable || markAsChosen;
        // Color is reset before alpha because assigning a color also replaces its alpha.
        label.color = Color.white;
        optionalRewardLabel.color = Color.white;
        label.alpha = interactable ? 1.0f : DISABLED_ALPHA;
        optionalRewardLabel.alpha = interactable ? 1.0f : DISABLED_ALPHA;
        canvasGroup = canvasGroup ?? GetComponent<CanvasGroup>();
        if (canvasGroup)
        {
            canvasGroup.alpha = showEnabled ? 1.0f : DISABLED_ALPHA;
        }
    }
    
    public List<StoryChoiceData.RewardInfo> GetRewardsInfo(bool includeDeckRewards = true)
    {
        // true returns every reward info, false returns the displayable subset, and both give null
        // when no data is set.
        return includeDeckRewards ? choiceData?.GetRewardsInfo() : choiceData?.GetDisplayableRewardsInfo();
    }
    
    public bool IsDeckReward()
    {
        return GetDeckRewardInfo() != null;
    }

    public StoryChoiceData.RewardInfo GetDeckRewardInfo()
    {
        // The first reward with DeckReward or DelayedEnhanceReward type wins.
        foreach (var choice in GetRewardsInfo())
        {
            if (choice.previewType == StoryChoiceData.PreviewType.DeckReward || 
                choice.previewType == StoryChoiceData.PreviewType.DelayedEnhanceReward)
            {
                return choice;
            }
        }

        return null;
    }

    public bool IsDeckRewards()
    {
        return GetDeckRewardsInfo() != null;
    }
    public StoryChoiceData.RewardInfo GetDeckRewardsInfo()
    {
        foreach (var choice in GetRewardsInfo())
        {
            if (choice.previewType == StoryChoiceData.PreviewType.DeckRewards)
            {
                return choice;
            }
        }

        return null;
    }

    public bool WillOpenDeckScreen(SaveManager saveManager)
    {       
        // A single deck reward is checked before a DeckRewards entry.
        StoryChoiceData.RewardInfo deckRewardInfo = GetDeckRewardInfo() ?? GetDeckRewardsInfo();

        if (deckRewardInfo == null)
        {
            return false;
        }

        // dataKey holds comma-separated reward names, split without trimming.
        var rewardDataNames = deckRewardInfo.dataKey.Split(',');
        foreach (var rewardDataName in rewardDataNames)
        {
            var rewardData = saveManager.GetAllGameData().FindRewardDataByName(rewardDataName);
            // Returns true at the first found reward that is neither a card reward nor a relic
            // reward using its cached card; names that are not found are skipped.
            if (rewardData != null && !(rewardData is CardRewardData) && !(rewardData is RelicRewardData relicRewardData && relicRewardData.UseCachedCard))
            {
                return true;
            }
        }

        return false;
    }

    public void PresentDeckReward(SaveManager saveManager, StoryManager storyManager, Action<bool> rewardGrantedCallback)
    {
        var deckRewardInfo = GetDeckRewardInfo();

        if (deckRewardInfo == null)
        {
            Log.Error(LogGroups.StoryEvents, "Trying to go through Deck Reward flow for event that does not have a Deck Reward");
            return;
        }

        var dataKey = deckRewardInfo.dataKey;
        // Unlike the plural flow, the whole dataKey is looked up as one name.
        RewardData rewardData = saveManager.GetAllGameData().FindRewardDataByName(dataKey);
        if (rewardData == null)
        {
            Log.Error(LogGroups.StoryEvents, "Could not find RewardData with name " + dataKey);
            return;
        }

        // The as-cast yields null for reward data that is not GrantableRewardData.
        storyManager.InkWriter.GrantDeckReward(rewardData as GrantableRewardData, rewardGrantedCallback);
    }

    public void PresentDeckRewards(SaveManager saveManager, StoryManager storyManager, Action<bool> rewardGrantedCallback)
    {
        var deckRewardsInfo = GetDeckRewardsInfo();

        if (deckRewardsInfo == null)
        {
            Log.Error(LogGroups.StoryEvents, "Trying to go through DeckRewards flow for event that does not have a DeckRewards element");
            return;
        }
        
        var rewardDataNames = deckRewardsInfo.dataKey.Split(',');

        var rewardDataList = new List<RewardData>();
        foreach(var rewardDataName in rewardDataNames)
        {
            // A single missing name aborts the whole grant before anything is granted or the
            // callback runs.
            var rewardData = saveManager.GetAllGameData().FindRewardDataByName(rewardDataName);
            if (rewardData == null)
            {
                Log.Error(LogGroups.StoryEvents, "Could not find RewardData with name " + rewardDataName);
                return;
            }

            rewardDataList.Add(rewardData);
        }

        // The grant runs as a coroutine hosted by saveManager, so it proceeds over frames after
        // this method returns.
        saveManager.StartCoroutine(storyManager.InkWriter.GrantDeckRewards(rewardDataList, rewardGrantedCallback));
    }
}
