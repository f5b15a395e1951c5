/*
 * Runs a draft in which the player picks one soul from a shuffled subset of a supplied list, with
 * rerolls and an optional skip. Setup stores the list, the pick count and a callback, computes
 * rerolls from the number of unlocked souls, then tries to initialize. Each deal or reroll
 * shuffles the whole list, keeps up to draftCountMax souls and builds their views and backgrounds.
 * Picks, rerolls and skips are written to the replay manager. TryGetDraftChoiceUI maps those
 * entries back to buttons or soul views. GrantRelicAndClose applies the picked soul and closes the
 * screen after its reward sequence.
 */
using UnityEngine;
using TMPro;
using LansaLix;
using System;
using System.Collections.Generic;
using System.Linq;
using LansaLix.Analytics;
using LansaLix.Logging;

public sealed class SoulDraftScreen : DraftScreenBase
{
    //references
    [SerializeField]
    List<CardDraftBgItem> cardDraftBgItems = new List<CardDraftBgItem>();

    [field: Space]
    [SerializeField]
    [LocalizedTextKey]
    string normalSoulDraftInstructionsKey;

    [SerializeField]
    [LocalizedTextKey]
    string rerollButtonKey;

    [SerializeField]
    [LocalizedTextKey]
    string rerollsRemainingFormatKey;

    [SerializeField]
    GameUISelectableButton rerollButton;

    [SerializeField]
    TMP_Text rerollButtonLabel;

    [SerializeField]
    TMP_Text instructionsLabel;

    [SerializeField]
    TransformResizer resizer;

    //dependencies
    StatusEffectManager statusEffectManager;

    //state
    List<SoulData> allSoulDraftChoices;
    /// <summary>
    /// Invoked at most once per pick or skip; it is cleared after use and on Close.
    /// </summary>
    Action<SoulData> soulChosenCallback;
    /// <summary>
    /// The soul view from the latest ApplyDraft, read by GrantRelicAndClose; reset on every
    /// Initialize and Close.
    /// </summary>
    SoulInfoUI soulChosenUI;
    /// <summary>
    /// ReplayRecordDraftChoice stores this value, so in RerollDraft the order of recording and
    /// decrementing matters.
    /// </summary>
    int rerollsRemaining;
    /// <summary>
    /// Upper bound on souls dealt per draw; fewer are dealt when the list is shorter.
    /// </summary>
    int draftCountMax;

    public void Setup(List<SoulData> allSoulDraftChoices, int draftCount, string title, bool canSkip, Action<SoulData> setSoulChosenCallback = null)
    {
        // The field holds a reference to the caller's list, not a copy, so clearing it in Close or
        // on deactivation also empties the caller's list.
        this.allSoulDraftChoices = allSoulDraftChoices;
        this.soulChosenCallback = setSoulChosenCallback;
        this.canSkip = canSkip;
        this.draftCountMax = draftCount;

        this.headerLabel.OrNull()?.SetTextSafe(title);

        // More unlocked souls grant bonus rerolls
        int numUnlockedSouls = SoulHelper.GetNumUniqueUnlockedSouls();
        BalanceData.RegionRunSoulOptionsData soulOptions = this.saveManager.GetBalanceData().GetRegionRunSoulOptions();
        // Thresholds are checked from bonus 3 down, so the largest bonus whose unlock count is met
        // wins. For example, with a base count of 1 and enough unlocks for bonus 2 but not bonus
        // 3, the player gets 3 rerolls.
        if (numUnlockedSouls >= soulOptions.draftRerollUnlocksForBonus3)
        {
            this.rerollsRemaining = soulOptions.draftRerollCount + 3;
        }
        else if (numUnlockedSouls >= soulOptions.draftRerollUnlocksForBonus2)
        {
            this.rerollsRemaining = soulOptions.draftRerollCount + 2;
        }
        else if (numUnlockedSouls >= soulOptions.draftRerollUnlocksForBonus1)
        {
            this.rerollsRemaining = soulOptions.draftRerollCount + 1;
        }
        else
        {
            this.rerollsRemaining = soulOptions.draftRerollCount;
        }

        this.TryInitialize(true);
    }

    protected override bool CanInitialize()
    {

        // The choice list must be non-empty, so once Close has cleared it the screen cannot
        // initialize again until Setup assigns a new list.
        return base.CanInitialize()
               && this.saveManager != null
               && this.statusEffectManager != null
               && !this.allSoulDraftChoices.IsNullOrEmpty();
    }

    protected override void Initialize()
    {
        base.Initialize();

        // Set before dealing; while rerolls remain this also hides the skip button.
        this.SetUpRerollButton();

        this.soulChosenUI = null;

        this.instructionsLabel.OrNull()?.SetLocKey(this.normalSoulDraftInstructionsKey);

        this.itemLayout.EnableLayoutGroup();

        this.SetupDraftChoices();
    }

    protected override void ApplyDraft(IDraftableUI draftedItem)
    {

        // Only SoulInfoUI items count as picks; any other drafted item is ignored here.
        if(draftedItem is SoulInfoUI soulInfoUI) {

            this.soundManager.PlaySfx("Collect_Blessing");
            this.soulChosenUI = soulInfoUI;

            // Cleared after the first call so a later pick or skip cannot report a second result.
            if (this.soulChosenCallback != null) {
                
                this.soulChosenCallback(soulInfoUI.GetSoulData());
                this.soulChosenCallback = null;
            }
        }
    }

    void RerollDraft() {

        if (this.rerollsRemaining > 0) {

            // Records index -1 with the count before the decrement. TryGetDraftChoiceUI treats a
            // negative index with a positive count as the reroll button. Recording after the
            // decrement would make the last reroll (1 becoming 0) replay as a skip.
            this.ReplayRecordDraftChoice(null, null);

            this.rerollsRemaining--;
            // Out of rerolls: the reroll button is hidden and the skip button is shown only if
            // skipping is allowed.
            if (this.rerollsRemaining == 0) {

                this.rerollButton.gameObject.SetActive(false);
                this.skipButton.gameObject.SetActive(this.canSkip);
            }

            // Redeals from the full list, so souls from the previous draw can appear again.
            this.SetupDraftChoices();
        }
    }

    protected override void SkipDraft()
    {
        base.SkipDraft();

        // Reports null to the caller, and analytics records the pick as None.
        this.soulChosenCallback?.Invoke(null);
        this.soulChosenCallback = null;
        AnalyticsTrackSoulPick(null);

        // Index -1 with the current reroll count; during replay a count of zero maps back to the
        // skip button.
        this.ReplayRecordDraftChoice(null, null);
    }

    public void GrantRelicAndClose()
    {
        // Without a picked soul the screen closes at once.
        if (this.soulChosenUI?.GetSoulData() != null)
        {
            SoulData soulData = this.soulChosenUI.GetSoulData();
            Log.Info(LogGroups.Gameplay, $"Granted reward Soul {soulData.GetAssetKey()}");
            AnalyticsTrackSoulPick(soulData);
            this.ReplayRecordDraftChoice(this.soulChosenUI, soulData);
            SoulHelper.AddSelectedSoul(soulData, saveManager);
            switch (soulData.GetSoulType()) {

                // Artifact Souls will be attached and have their reward popup presented after we close the screen, allowing
                // relics to trigger on pickup and show their own popup.
                case SoulData.SoulType.Artifact:
                    // Artifact effects are attached before the floating reward starts, and Close
                    // runs as the reward's callback.
                    SoulHelper.AttachSoulEffect(soulData, false, this.relicManager, this.saveManager);
                    this.CreateFloatingReward(this.soulChosenUI, this.Close);
                    return;

                // Unit and spell souls will always trigger after we pick one.
                case SoulData.SoulType.Unit:
                case SoulData.SoulType.Spell:

                    // For unit and spell souls the order is reversed: the reward animation starts
                    // first and Close is passed to AttachSoulEffect instead.
                    this.CreateFloatingReward(this.soulChosenUI);
                    SoulHelper.AttachSoulEffect(soulData, false, this.relicManager, this.saveManager, this.Close);
                    return;

                default:
                    return;
            }
        }
        this.Close();
    }

    protected override void CreateFloatingReward(IDraftableUI draftedItem, Action callback = null)
    {
        // Soul icon
        FloatingRewardUI.Data soulData = new FloatingRewardUI.Data
        {
            type = RewardType.Soul
        };
        // Starts the reward from the drafted item's content object and passes the callback
        // through; GrantRelicAndClose uses it to close the screen.
        this.floatingRewardManager.CreateFloatingRewardFromObject(soulData, draftedItem.contentTransform.gameObject, callback, true);

        // Small ball that merges into icon
        this.SpawnSelectVFX(draftedItem.contentTransform, this.floatingRewardManager.transform);
    }

    void AnalyticsTrackSoulPick(SoulData soulChosen) {

        // The name is used only in the warning; the event itself carries IDs.
        string soulChosenId = soulChosen != null ? soulChosen.name : "None";
        if (this.saveManager == null)
        {
            Log.Warning(LogGroups.Analytics,$"AnalyticsTrackSoulPick: soulChosen [{soulChosenId}] not tracked because saveManager is null");
            return;
        }

        // The slot fields hold the IDs of the first three dealt items, or null for empty slots and
        // non-soul items. For example, with two souls dealt, string3 is null.
        Analytics.Track(new AnalyticsEvent.SoulPickEvent(this.saveManager.GetCommonAnalyticsRunProperties())
        {
            string1 = this.draftItems.Count > 0 ? (this.draftItems[0] as SoulInfoUI)?.GetSoulData()?.GetID() : null,
            string2 = this.draftItems.Count > 1 ? (this.draftItems[1] as SoulInfoUI)?.GetSoulData()?.GetID() : null,
            string3 = this.draftItems.Count > 2 ? (this.draftItems[2] as SoulInfoUI)?.GetSoulData()?.GetID() : null,
            stringSelected1 = soulChosen != null ?  soulChosen.GetID() : "None"
        });
    }

    void ReplayRecordDraftChoice(SoulInfoUI soulInfoUI, SoulData soulChosen)
    {
        // -1 marks a reroll or skip; the assert checks that a supplied view is one of the current
        // draft items.
        int choiceIndex = soulInfoUI != null ? this.draftItems.IndexOf(soulInfoUI) : -1;
        Log.Assert(soulInfoUI == null || choiceIndex >= 0);
        // An empty ID means no soul was chosen.
        string soulId = soulChosen?.GetID() ?? string.Empty;
        this.allGameManagers.GetReplayManager().RecordEntry(new ReplayEntrySoulDraftChoice(choiceIndex, soulId, this.rerollsRemaining));
    }

    public bool TryGetDraftChoiceUI(int choiceIndex, byte relicDataIdHash, int rerollsLeft, out MonoBehaviour draftChoiceUI)
    {
        // A negative index means the entry was a reroll or skip. The recorded reroll count chooses
        // which button is returned, and both buttons' visibility is set to match first.
        if (choiceIndex < 0)
        {
            if (rerollsLeft > 0)
            {
                this.rerollButton.gameObject.SetActive(true);
                this.skipButton.gameObject.SetActive(false);
                draftChoiceUI = this.rerollButton;
            }
            else
            {
                this.rerollButton.gameObject.SetActive(false);
                this.skipButton.gameObject.SetActive(this.canSkip);
                draftChoiceUI = this.skipButton;
            }

            return true;
        }

        // Out-of-range indexes fail, for example index 2 when only two souls were dealt.
        if (!this.draftItems.HasIndex(choiceIndex))
        {
            draftChoiceUI = null;
            return false;
        }

        SoulInfoUI soulInfoUI = this.draftItems[choiceIndex] as SoulInfoUI;

        // The recorded one-byte hash must match the hash of the soul now in that slot, so a replay
        // whose deal differs fails instead of returning a different soul.
        byte soulIdHash = ReplayManager.HashString(soulInfoUI?.GetSoulData()?.GetID() ?? "");
        if (relicDataIdHash != soulIdHash)
        {
            draftChoiceUI = null;
            return false;
        }

        draftChoiceUI = soulInfoUI;
        // Still false if the slot held no SoulInfoUI but the hash of the empty ID matched.
        return draftChoiceUI != null;
    }

    protected override int GetGoldForSkipping(BalanceData.GoldForSkippingRewardsData data)
    {

        // Skip gold uses the blessing-draft entry of the balance data.
        return this.GetGoldForSkippingOverride(data.blessingDraft);
    }

    public override void Close()
    {
        base.Close();

        this.soulChosenUI = null;
        this.soulChosenCallback = null;

        // Also empties the list the caller passed to Setup.
        this.allSoulDraftChoices?.Clear();
    }

    public override ScreenName GetScreenName()
    {

        return ScreenName.SoulChoice;
    }

    public override void NewProviderAvailable(IProvider newProvider) {

        base.NewProviderAvailable(newProvider);

        // This manager is handed to each soul view when choices are dealt, and CanInitialize
        // requires it.
        DepInjector.MapProvider(newProvider, ref this.statusEffectManager);
    }
	
    public override void ProviderRemoved(IProvider removeProvider) {

        base.ProviderRemoved(removeProvider);
        DepInjector.UnmapProvider(removeProvider, ref this.statusEffectManager);
    }

    public override void SetScreenActive(bool active) {

        base.SetScreenActive(active);

        if(!active) {

            this.allSoulDraftChoices?.Clear();
        }
    }

    private void SetupDraftChoices() {

        this.CancelAnimateIn();

        using UsingGenericPoolObject<List<SoulData>> allSoulChoicesUsingWrapper = GenericPools.GetList(out List<SoulData> allSoulChoices, this.allSoulDraftChoices); //using wrapper: allSoulChoices
        // The pool wrapper is disposed when the method returns. After shuffling with the rewards
        // RNG, only the first draftCount entries are kept. For example, a max of 3 with 5 choices
        // keeps 3 and removes 2, while a max of 3 with 2 choices keeps both and removes none.
        allSoulChoices.Shuffle(RngId.Rewards);

        // Count is the min of the draftCount or the number of choices, whichever is smallest
        int draftCount = Mathf.Min(this.draftCountMax, allSoulChoices.Count);

        // Remove souls until there are only draftCount number of souls left
        allSoulChoices.RemoveRange(draftCount, allSoulChoices.Count - draftCount);

        List<SoulInfoUI> choicesUI = GameObjectUtil.PopulateViewList<SoulData, SoulInfoUI>(this.itemLayout, allSoulChoices, true, selectablesCollection);
        // Each view starts unrevealed, with tooltips on and the status effect manager it needs.
        foreach (SoulInfoUI c in choicesUI) {
            //setup view
            c.SetStatusEffectManager(this.statusEffectManager);
            c.TooltipsEnabled = true;
            c.SetRevealed(false);
        }

        // Set up Card BGs
        this.SetCardDraftBgItems(choicesUI);

        this.FinishSetup(choicesUI.Where(ui => ui.gameObject.activeSelf).ToList<IDraftableUI>()); //so navigation group can consider active or not
    }

    void SetCardDraftBgItems(List<SoulInfoUI> relicInfoUIs) {

        int activeBGItems = 0;

        // Backgrounds pair with views by index. For example, four backgrounds and three active
        // views turn on the first three, turn off the fourth and size the resizer for 3.
        for (int i = 0; i < this.cardDraftBgItems.Count; i++) {

            CardDraftBgItem bgItem = this.cardDraftBgItems[i];

            SoulInfoUI relicInfoUI = i < relicInfoUIs.Count ? relicInfoUIs[i] : null;
            if (relicInfoUI != null && relicInfoUI.gameObject.activeSelf) {
                bgItem.gameObject.SetActive(true);
                // Every soul background uses Common rarity.
                bgItem.SetRarity(CollectableRarity.Common);
                activeBGItems++;
            }
            else {
                bgItem.gameObject.SetActive(false);
            }
        }

        this.resizer.ApplyDimensions(activeBGItems);
    }

    private void SetUpRerollButton() {

        // With no rerolls left only the reroll button is hidden; the skip button is left as it is.
        if (this.rerollsRemaining <= 0) {

            this.rerollButton.gameObject.SetActive(false);
            return;
        }

        this.rerollButton.gameObject.SetActive(true);
        this.rerollButton.interactable = true;

        // Add the rerolls remaining text to the reroll button
        string buttonText = this.rerollButtonKey.Localize();
        // The label is the reroll text followed by the localized remaining count, rebuilt on each
        // call so it shows the count after every reroll.
        buttonText += LocalizationUtil.LocalizeWithNumber(this.rerollsRemainingFormatKey, this.rerollsRemaining);
        this.rerollButtonLabel.SetTextSafe(buttonText);

        // Skip stays hidden while rerolls remain; RerollDraft shows it once they run out.
        this.skipButton.gameObject.SetActive(false);
    }

    protected override void DisableInteraction()
    {
        base.DisableInteraction();

        // Also hides the reroll button, so no reroll is offered once interaction is disabled.
        this.rerollButton.gameObject.SetActive(false);
    }

    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        // Settings input is checked before the reroll button and the base draft handling.
        if (this.screenManager.TryHandleSettingsInput(triggeredMappingID)) {
            return true;
        }

        if (this.rerollButton.TryTrigger(mapping, triggeredUI, triggeredMappingID)) {
            this.RerollDraft();
            // Refreshes the label with the new count, or hides the button once the count reaches
            // zero.
            this.SetUpRerollButton();
            return true;
        }

        return base.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID);
    }
}
