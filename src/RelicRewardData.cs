/*
 * Grants one collectable relic as a reward, by one of three paths. With `_useCacheCard` set, the
 * relic's first card-upgrade effect is applied to the event's cached card and its copies.
 * Otherwise, when `ShouldOpenDeckScreen` asks for it, a coroutine on the screen manager opens the
 * deck screen, waits for the interaction to end, then may add a random extra upgrade to the chosen
 * card and cache that card. If neither applies, the relic is added at once. The relic is kept both
 * as a reference and as an ID string: `LoadFromFile` resolves the string, and `SetIdFromData`
 * writes it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.Serialization;

public class RelicRewardData : GrantableRewardData, IGrantableDataFromFileLoadable {
    [Header("Relic Reward Data")]
    [SerializeField] private CollectableRelicData _relicData;
    /// <summary>
    /// Read by `LoadFromFile`, `GetReplayDataID` and `GetRngDeterminismID`. `SetDataFromPool` and
    /// `SetRelicData` change `_relicData` without touching this string, so the two agree only after
    /// `SetIdFromData` runs.
    /// </summary>
    [SerializeField, HideInInspector] private string _relicDataId;
    [Header("Additional Random Options")]
    [SerializeField] private CardUpgradePool additionalUpgradeOptions = null;
    /// <summary>
    /// After the deck-screen flow, stores the picked card as the event's cached card so that a
    /// later reward with `_useCacheCard` set can upgrade it.
    /// </summary>
    [SerializeField] private bool _cacheSelectedCard = false;
    /// <summary>
    /// When set, `GrantReward` skips the deck screen and the relic is not added to the save. Only
    /// the cached card and its copies are upgraded.
    /// </summary>
    [SerializeField] private bool _useCacheCard = false;

    public bool UseCachedCard => _useCacheCard;

    public virtual RelicData GetRelicData() {
        return _relicData;
    }

    public override InteractionType interactionType {
        get {
            // Targeted when the relic needs the deck screen, instant otherwise. The screen mode
            // from the out parameter is not needed here.
            if (!ShouldOpenDeckScreen(GetRelicData(), out var _)) {
                return InteractionType.Instant;
            } else {
                return InteractionType.Targeted;
            }
        }
    }

    public virtual bool IsCompendiumAccesible {
        get {
            return true;
        }
    }

    public override string GetPoolDataID() {
        // An empty string stands in when there is no relic data.
        return GetRelicData()?.GetID() ?? string.Empty;
    }
    public override bool CanBeSkipped => true;
    public override int GetGoldForSkipping(BalanceData.GoldForSkippingRewardsData data) {
        return GetGoldForSkippingOverride(data.individualBlessing);
    }
    public override bool UnobtainableAfterShown => true;

    public override bool IsContentUnlocked(SaveManager saveManager, bool skipClassUnlockedCheck = false) {
        return saveManager.IsItemUnlockedForRun(GetRelicData() as CollectableRelicData, skipClassUnlockedCheck);
    }

    public override string GetReplayDataID() {
        return _relicDataId;
    }

    public override string GetRngDeterminismID() {
        return _relicDataId;
    }

    public override void SetDataFromPool<T>(T poolData, Sprite poolSprite, int[] costsOverride) {
        // The `as` cast gives null when the pool data is not a `CollectableRelicData`. The sprite
        // and cost overrides are ignored.
        _relicData = poolData as CollectableRelicData;
    }

    public virtual bool LoadFromFile(AllGameData allGameData, SaveManager saveManager) {
        // Returns false when no relic matches the stored ID.
        _relicData = allGameData.FindCollectableRelicData(_relicDataId);
        return _relicData != null;
    }

    public virtual void SetIdFromData() {
        _relicDataId = _relicData.GetID();
    }

    public virtual RewardType DraftCostType => RewardType.Relic;

    public override int[] Costs {
        get {
            // Looks up the gold draft-cost range for this reward type and the relic's rarity. The
            // relic must implement `IHasRarity` for the cast to work.
            Vector2Int costRange = this.saveManager.GetBalanceData().GetDraftCost(DraftCostType, (GetRelicData() as IHasRarity).GetRarity(), MerchantData.Currency.Gold);
            if (costRange != BalanceData.DraftCostNotFound) {
                // The upper bound of `Range` is exclusive, so `+1` makes `y` reachable. The draw
                // is then rounded to the nearest 5: 43 → 8.6 → 9 → 45, and 42 → 8.4 → 8 → 40. An
                // integer divided by 5 never ends in .5, so no ties arise.
                int cost = RandomManager.Range(costRange.x, costRange.y + 1, RngId.Rewards);
                cost = Mathf.FloorToInt(Mathf.Round(cost / 5f) * 5f); // round to a 5 multiple

                return new[] { cost };
            }

            // Falls back to the serialized costs when the balance data has no entry.
            return base.Costs;
        }
    }

    public override void PregenerateRelicRewards(IRewardGiver giver, RewardState.Location location, SaveManager saveManager, bool fromReroll = false) {
        saveManager.AddPregeneratedRelicReward(giver, location, GetRelicData(), false);
    }

    public override void GrantReward(GrantParams grantParams) {
        Log.Info(LogGroups.Gameplay, "Granted relic reward " + (GetRelicData().GetAssetKey()));
        RelicData relicData = GetRelicData();

        // The cached-card path returns early, so no deck screen opens and `AddRelic` is not
        // called.
        if (_useCacheCard) {
            OnGrantRewardToCachedCard(grantParams, relicData);
            return;
        }

        if (ShouldOpenDeckScreen(relicData, out var deckScreenMode)) {
            // The deck-screen flow is a coroutine hosted by the screen manager, because it must
            // wait for the player.
            grantParams.systemManagers.GetScreenManager().StartCoroutine(GrantRewardInner(grantParams, relicData, deckScreenMode));
        }
        else {
            OnGrantRewardNoDeckScreen(grantParams, relicData);
        }
    }

    private void OnGrantRewardToCachedCard(GrantParams grantParams, RelicData relicData) {
        // Only the first `RelicEffectCardUpgrade` on the relic counts. Its upgrade data is applied
        // to the cached card and to each of its copies.
        RelicEffectData effectData = relicData.GetFirstRelicEffectData<RelicEffectCardUpgrade>();
        CardUpgradeData upgradeData = effectData.GetParamCardUpgradeData();

        // Builds a fresh `CardUpgradeState` per card, so no two cards share one upgrade object.
        void UpgradeCachedCard(CardState cachedCardToUpgrade, bool ignoreUpgradeAnimation) {
            CardUpgradeState newCardUpgrade = new CardUpgradeState();
            newCardUpgrade.Setup(upgradeData, false, false);

            cachedCardToUpgrade.ApplyPermanentUpgrade(newCardUpgrade, saveManager, ignoreUpgradeAnimation);
        }

        var cachedCard = saveManager.GetEventCachedCardState();
        // With no cached card, nothing is upgraded and neither callback is invoked.
        if (cachedCard == null) {
            Log.Error(LogGroups.Gameplay, "Cached card state is null, cannot upgrade card");
            return;
        }

        // The main cached card plays the upgrade animation. Its copies below are upgraded
        // silently.
        UpgradeCachedCard(cachedCard, false);

        // The pooled list goes back to the pool when the `using` scope ends.
        using var _ = GenericPools.GetList<CardState>(out var cachedCardCopies);
        saveManager.GetEventCachedCardDuplicatesState(cachedCardCopies);
        foreach (var cachedCardCopy in cachedCardCopies) {
            UpgradeCachedCard(cachedCardCopy, true);
        }

        // Notify that we've used the relic
        grantParams.rewardGrantedCallback?.Invoke(new GrantResult(GetRelicData().GetID(),
            GetRelicData().GetAssetKey(), "Blessing"));
        grantParams.interactionCompleteCallback?.Invoke();
    }

    private IEnumerator GrantRewardInner(GrantParams grantParams, RelicData relicData, DeckScreen.Mode deckScreenMode) {
        CardState selectedCardState = null;
        bool interactionCompleted = false;
        // This flag is the coroutine's only signal that the whole interaction has finished, so it
        // is subscribed before the screen flow starts.
        grantParams.interactionCompleteCallback += () => { interactionCompleted = true; };

        DoUIScreenConfirmationFlow(ScreenName.Deck, grantParams, (screen, screenSetupConfirmation) => {
            // The confirmation param is for flow where the UI screen needs to be fully set up *before* the reward is granted.
            // We don't need that here, so we immediately call the grant reward implementation
            DeckScreen deckScreen = screen as DeckScreen;
            // Cancel is offered for any non-event source, and for events only when both the data
            // override and the grant parameters allow it. A Draft interaction confirms at zero
            // cost.
            deckScreen.Setup(new DeckScreen.Params() {
                mode = deckScreenMode,
                relicData = relicData,
                showCancel = grantParams.source != Source.Event || (_showCancelOverride && grantParams.allowCancelOverride),
                rewardSource = grantParams.source,
                confirmCost = this.interactionType == InteractionType.Draft ? 0 : grantParams.displayedCost,
                sourceRewardState = grantParams.correspondingReward
            });
            // Choosing a card adds the relic and passes the grant result to the confirmation
            // delegate.
            deckScreen.AddDeckScreenCardChosenDelegate(returnGrantedResult => {
                OnDeckScreenCardChosen(grantParams, screenSetupConfirmation, relicData, returnGrantedResult);
            });
            // Remembers the picked card so that the code after the wait can upgrade and cache it.
            deckScreen.AddDeckScreenCardStateChosenDelegate(returnCardState => {
                selectedCardState = returnCardState; 
            });
        }, RewardGrantedCallbackTiming.OnItemChosen);

        // `WaitWhile` re-checks each frame until the interaction-complete callback has fired.
        yield return new WaitWhile(() => !interactionCompleted);

        // With no card state reported, the flow ends here, with no extra upgrade and no caching.
        if (selectedCardState == null) {
            yield break;
        }

        using var _ = GenericPools.GetList<CardUpgradeData>(out var fillableList);
        additionalUpgradeOptions?.GetAllChoices(fillableList);
        if (fillableList != null && fillableList.Count > 0) {
            // The random pick uses the Rewards RNG stream, the same stream used for cost rolls.
            CardUpgradeData randomUpgrade = fillableList.RandomElement<CardUpgradeData>(RngId.Rewards);
            CardUpgradeState newCardUpgrade = new CardUpgradeState();
            newCardUpgrade.Setup(randomUpgrade, false, false);
            // The upgrade animation is suppressed because the result is shown on the reward screen
            // just below.
            selectedCardState.ApplyPermanentUpgrade(newCardUpgrade, saveManager, true);
            // Show it
            List<IRewardDisplayable> rewards = new List<IRewardDisplayable>();

            var gold = new CardDisplayedAsReward(selectedCardState);
            rewards.Add(gold);

            grantParams.systemManagers.GetScreenManager().ShowScreen(ScreenName.Reward,
                (screen => {
                    RewardScreen showRewardScreen = screen as RewardScreen;
                    showRewardScreen.ShowDisplayableRewards(rewards, Source.Event,
                        null, showMultipleRewardsAtOnce: true);
                }));
        }

        // Caching happens whether or not an extra upgrade was applied.
        if (_cacheSelectedCard) {
            saveManager.SetEventCachedCardState(selectedCardState);
        }
    }

    protected virtual void OnDeckScreenCardChosen(GrantParams grantParams, ScreenSetupConfirmationDelegate screenSetupConfirmation,
        RelicData relicData, GrantResult returnGrantedResult) {
        grantParams.coreGameManagers.GetSaveManager().AddRelic(relicData);
        screenSetupConfirmation(returnGrantedResult);
    }
    /// <summary>
    /// No-deck path: adds the relic, reports its ID and asset key under the "Blessing" label, then
    /// completes the interaction.
    /// </summary>
    protected virtual void OnGrantRewardNoDeckScreen(GrantParams grantParams, RelicData relicData) {
        grantParams.coreGameManagers.GetSaveManager().AddRelic(relicData);
        grantParams.rewardGrantedCallback?.Invoke(
            new GrantResult(GetRelicData().GetID(), GetRelicData().GetAssetKey(), "Blessing"));
        grantParams.interactionCompleteCallback?.Invoke();
    }

    public override string GetFallbackRewardTitle() {
        return GetRelicData().GetName();
    }
    public override Sprite GetFallbackRewardSprite() {
        return GetRelicData().GetIcon();
    }

    public override string GetDescriptionText(SaveManager saveManager) {
        return string.Format("RelicRewardData_Description_Format".Localize(), 
            GetRelicData().GetName());
    }
    
    public override FloatingRewardUI.Data GetFloatingReward() {
        return new FloatingRewardUI.Data() {
            type = RewardType.Relic,
            count = 1,
            sprite = RewardSprite,
        };
    }

    public override void MarkDiscoveredWhenVisible(MetagameSaveData metagameSave) {
        // Uses the field directly, so a subclass that overrides `GetRelicData` still marks the
        // serialized relic.
        metagameSave.MarkRelicDiscovered(_relicData);
    }

    /// <summary>
    /// Leaves `_relicDataId` unchanged. Call `SetIdFromData` afterwards if replay or RNG IDs must
    /// match.
    /// </summary>
    public void SetRelicData(CollectableRelicData relicData) {
        _relicData = relicData;
    }
}
