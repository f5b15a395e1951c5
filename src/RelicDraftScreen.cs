/*
 * Draft screen that offers collectable relics and lets the player pick one or skip. Setup stores
 * the options, title, skip flag and an optional callback, then tries to initialize. Initialization
 * waits until the save manager, the injected status effect manager and a non-empty option list all
 * exist; it then builds one RelicInfoUI per option and marks each relic discovered. A pick plays a
 * sound, stores the chosen UI and runs the callback once. GrantRelicAndClose then saves the relic,
 * records analytics and a replay entry, and hands Close to a floating reward. A skip passes null
 * to the callback and records index -1.
 */
using DG.Tweening;
using LansaLix;
using LansaLix.Analytics;
using LansaLix.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

public sealed class RelicDraftScreen : DraftScreenBase
{
    [Space, SerializeField] private TMP_Text instructionsLabel;
    [SerializeField, LocalizedTextKey(false)] private string normalRelicDraftInstructionsKey;
    [SerializeField, LocalizedTextKey(false)] private string bossRelicDraftInstructionsKey;
    [SerializeField] private List<CardDraftBgItem> cardDraftBgItems = new List<CardDraftBgItem>();
    [SerializeField] private TransformResizer resizer;

    /// <summary>
    /// Setup stores the caller's list by reference, so the Clear calls in Close and on deactivation
    /// also empty the list the caller passed in.
    /// </summary>
    private List<CollectableRelicData> relicDataOptions;
    /// <summary>
    /// The callback runs at most once per setup: ApplyDraft and SkipDraft set it to null after
    /// calling it, and Close clears it as well.
    /// </summary>
    private Action<RelicData> relicChosenCallback;
    private RelicInfoUI chosenRelicUI;
    private StatusEffectManager statusEffectManager;

    // Input
    public void Setup(List<CollectableRelicData> relicDataOptions, string title, bool canSkip, Action<RelicData> setRelicChosenCallback = null)
    {
        this.relicDataOptions = relicDataOptions;
        relicChosenCallback = setRelicChosenCallback;
        this.canSkip = canSkip;
        
        if (headerLabel.OrNull() != null)
        {
            headerLabel.SetTextSafe(title);
        }
        
        TryInitialize(true);
    }

    // Required to be delayed upon injected that way it doesn't run before screen has been initialized
    protected override bool CanInitialize()
    {
        // Returns false until the save manager and the injected status effect manager exist and at
        // least one relic option is stored. Initialize therefore never runs with a null or empty
        // option list.
        return base.CanInitialize()
            && saveManager != null
            && statusEffectManager != null
            && !relicDataOptions.IsNullOrEmpty();
    }

    protected override void Initialize()
    {
        base.Initialize();

        chosenRelicUI = null;
        
        // A single boss-given option switches the instructions for the whole screen to the boss
        // text.
        bool anyBossRelics = relicDataOptions.Any(data => data.IsBossGivenRelic());

        if (instructionsLabel.OrNull() != null)
        {
            instructionsLabel.SetLocKey(anyBossRelics ? bossRelicDraftInstructionsKey : normalRelicDraftInstructionsKey);
        }
        
        itemLayout.EnableLayoutGroup();
        
        var relicInfoUIs = itemLayout.PopulateViewList<CollectableRelicData, RelicInfoUI>(relicDataOptions, true, selectablesCollection);
        
        foreach (RelicInfoUI ui in relicInfoUIs)
        {
            ui.SetStatusEffectManager(statusEffectManager);
            
            // Every offered relic is marked discovered as soon as it is shown, whether or not the
            // player picks it.
            saveManager.GetMetagameSave().MarkRelicDiscovered(ui.relicData);
            
            ui.TooltipsEnabled = true;
            ui.SetRevealed(false);
        }
        
        SetCardDraftBgItems(relicInfoUIs);
        
        // Only UI items whose GameObject is active take part in the draft. The backgrounds set
        // just above are counted with the same active test.
        FinishSetup(relicInfoUIs.Where(ui => ui.gameObject.activeSelf).ToList<IDraftableUI>());
    }

    protected override void ApplyDraft(IDraftableUI draftedItem)
    {
        // Drafted items that are not RelicInfoUI are ignored: no sound, no stored choice and no
        // callback.
        if (draftedItem is RelicInfoUI relicInfoUI)
        {
            soundManager.PlaySfx("Collect_Blessing");
            
            // Store reference and run callback
            chosenRelicUI = relicInfoUI;

            if (relicChosenCallback != null)
            {
                relicChosenCallback(relicInfoUI.relicData);
                relicChosenCallback = null;
            }
        }
    }

    public void GrantRelicAndClose()
    {
        // If nothing was drafted, or the draft was skipped, the screen only closes and grants
        // nothing.
        if (chosenRelicUI?.relicData != null)
        {
            RelicData relic = chosenRelicUI.relicData;
            Log.Info(LogGroups.Gameplay, $"Granted reward relic {relic.GetAssetKey()}");
            saveManager.AddRelic(relic);
            
            AnalyticsTrackBlessingPick(relic);
            ReplayRecordDraftChoice(chosenRelicUI, chosenRelicUI.relicData);
            
            // Close is passed to the floating reward as its callback instead of being called here.
            CreateFloatingReward(chosenRelicUI, Close);
        }
        else
        {
            Close();
        }
    }
    
    protected override void CreateFloatingReward(IDraftableUI draftedItem, Action callback = null)
    {
        // Expects a RelicInfoUI. The floating reward starts from its icon root, and the select VFX
        // is spawned under the floating reward manager's transform.
        floatingRewardManager.CreateFloatingRewardFromObject(new FloatingRewardUI.Data() { type = RewardType.Relic }, (draftedItem as RelicInfoUI).IconRoot.gameObject, callback, true);
        SpawnSelectVFX((draftedItem as RelicInfoUI).IconRoot, floatingRewardManager.transform);
    }

    private void AnalyticsTrackBlessingPick(RelicData relicChosen)
    {
        string relicChosenName = relicChosen != null ? relicChosen.name : "None";
        
        if (saveManager == null)
        {
            Log.Warning(LogGroups.Analytics, $"AnalyticsTrackBlessingPick: relicChosen [{relicChosenName}] not tracked because saveManager is null");
            return;
        }

        // Records the IDs of the first three offered relics in display order, with null for empty
        // slots. The selection is the picked ID, or "None" on a skip.
        Analytics.Track(new AnalyticsEvent.BlessingPickEvent(saveManager.GetCommonAnalyticsRunProperties())
        {
            string1 = draftItems.Count > 0 ? (draftItems[0] as RelicInfoUI)?.relicData?.GetID() : null,
            string2 = draftItems.Count > 1 ? (draftItems[1] as RelicInfoUI)?.relicData?.GetID() : null,
            string3 = draftItems.Count > 2 ? (draftItems[2] as RelicInfoUI)?.relicData?.GetID() : null,
            stringSelected1 = relicChosen != null ? relicChosen.GetID() : "None"
        });
    }
    
    private void ReplayRecordDraftChoice(RelicInfoUI relicInfoUI, RelicData relicChosen)
    {
        // The replay stores the item's position in draftItems, or -1 for a skip.
        // TryGetDraftChoiceUI turns -1 back into the skip button.
        int choiceIndex = relicInfoUI != null ? draftItems.IndexOf(relicInfoUI) : -1;
        
        Log.Assert(relicInfoUI == null || choiceIndex >= 0);
        
        // A skip records an empty ID, which matches the empty-string hash used during lookup.
        string relicId = relicChosen?.GetID() ?? string.Empty;
        allGameManagers.GetReplayManager().RecordEntry(new ReplayEntryRelicDraftChoice(choiceIndex, relicId));
    }

    public bool TryGetDraftChoiceUI(int choiceIndex, byte relicDataIdHash, out MonoBehaviour draftChoiceUI)
    {
        // Any negative index means the recorded choice was a skip, so the skip button is returned
        // with no hash check.
        if (choiceIndex < 0)
        {
            draftChoiceUI = skipButton;
            return true;
        }
        
        if (!draftItems.HasIndex(choiceIndex))
        {
            draftChoiceUI = null;
            return false;
        }

        RelicInfoUI relicInfoUI = draftItems[choiceIndex] as RelicInfoUI;
        // The stored byte hash of the relic ID must match the item now at that index. For example,
        // if index 1 now holds a different relic whose ID hashes to another byte, the method
        // returns false with a null UI.
        byte hash = ReplayManager.HashString(relicInfoUI?.relicData?.GetID() ?? "");
        
        if (relicDataIdHash != hash)
        {
            draftChoiceUI = null;
            return false;
        }
        
        draftChoiceUI = relicInfoUI;
        // Also returns false when the item at that index is not a RelicInfoUI.
        return draftChoiceUI != null;
    }

    protected override int GetGoldForSkipping(BalanceData.GoldForSkippingRewardsData data) => GetGoldForSkippingOverride(data.blessingDraft);

    protected override void SkipDraft()
    { 
        base.SkipDraft(); 
        
        // To simplify logic, pass back null
        if (relicChosenCallback != null)
        {
            relicChosenCallback(null);
        }
        relicChosenCallback = null;
        
        // Analytics records the skip with "None" as the selection, and the replay records index -1
        // with an empty ID.
        AnalyticsTrackBlessingPick(null);
        ReplayRecordDraftChoice(null, null);
    }

    public override void Close()
    {
        base.Close();

        chosenRelicUI = null;
        relicChosenCallback = null;
        
        // Uses a null-conditional call because Close can run before Setup has stored any options.
        relicDataOptions?.Clear();
    }
    
    // -- IControllableScreen --
    public override ScreenName GetScreenName() => ScreenName.RelicChoice;
    
    // -- IProviderAcceptor --
    public override void NewProviderAvailable(IProvider newProvider)
    {
        base.NewProviderAvailable(newProvider);
        // The status effect manager arrives only through this provider mapping, and CanInitialize
        // stays false until it does.
        DepInjector.MapProvider(newProvider, ref statusEffectManager);
    }

    public override void ProviderRemoved(IProvider removeProvider)
    {
        base.ProviderRemoved(removeProvider);
        DepInjector.UnmapProvider(removeProvider, ref statusEffectManager);
    }
    
    // -- ScreenBase --
    public override void SetScreenActive(bool active)
    {
        base.SetScreenActive(active);
        
        // Clear reference to saves a bit of memory
        if (!active)
        {
            relicDataOptions?.Clear();
        }
    }
    
    private void SetCardDraftBgItems(List<RelicInfoUI> relicInfoUIs)
    {
        int numActiveCardDraftBgItems = 0;
        
        for (int cardDraftBgItemI = 0; cardDraftBgItemI < cardDraftBgItems.Count; cardDraftBgItemI++)
        {
            CardDraftBgItem cardDraftBgItem = cardDraftBgItems[cardDraftBgItemI];

            // Background slots past the number of relic UIs, and slots whose UI is inactive, are
            // hidden. Every shown slot gets Common rarity, whatever the relic's own rarity is.
            RelicInfoUI relicInfoUI = cardDraftBgItemI < relicInfoUIs.Count ? relicInfoUIs[cardDraftBgItemI] : null;

            if (relicInfoUI != null && relicInfoUI.gameObject.activeSelf)
            {
                cardDraftBgItem.gameObject.SetActive(true);
                cardDraftBgItem.SetRarity(CollectableRarity.Common);
                numActiveCardDraftBgItems++;
            }
            else
            {
                cardDraftBgItem.gameObject.SetActive(false);
            }
        }

        // The resizer receives the number of shown backgrounds. For example, 3 slots with 2 active
        // relic UIs gives 2.
        resizer.ApplyDimensions(numActiveCardDraftBgItems);
    }
}
