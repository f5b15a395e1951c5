/*
 * Base for rewards that can be granted, with the parameters and callbacks a grant reports through.
 * Subclasses implement GrantReward and report through the callbacks in GrantParams. Instant
 * rewards call them directly. Screen-based rewards go through DoUIScreenConfirmationFlow, which
 * activates a screen, lets the subclass set it up, and routes the chosen GrantResult to the
 * granted, skipped and complete callbacks according to the chosen timing. Gold for skipping is the
 * total of the GoldForSkipping values from relic effects in the run, with a fallback when that
 * total is not positive.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

public abstract class GrantableRewardData : RewardData
{
    protected const float CostMultiple = 5f;

    /// <summary>
    /// Not serialized, so it must be set through SetSaveManager at runtime; several members here
    /// and in subclasses read it.
    /// </summary>
    [NonSerialized]
    public SaveManager saveManager;

    public bool CanBeSkippedOverride;
    public bool ForceContentUnlocked;

    [SerializeField] private bool      _isServiceMerchantReward;
    /// <summary>
    /// Inspector range 0 to 3; the value is only exposed through MerchantServiceIndex.
    /// </summary>
    [SerializeField] [Range(0, 3)] private int         _merchantServiceIndex;
    [SerializeField] [Tooltip("Will apply Trial Relic Modifiers to the reward (currently only gold rewards)")]
    private                                bool        _applyTrialDataModifiers;

    public struct GrantParams
    {
        public ISystemManagers       systemManagers;
        public IGameRunManagers      coreGameManagers;
        public Action<GrantResult>   rewardGrantedCallback;
        public Action                rewardSkippedCallback;
        public Action                interactionCompleteCallback;
        public Source                source;
        public int                   displayedCost;
        public RewardState           correspondingReward;
        public PregeneratedRewardID  pregenRewardId;

        public bool allowCancelOverride;
        public bool includeTemporaryCardsInBattle;
    }

    public enum InteractionType
    {
        Instant,
        Draft,
        Targeted
    }

    public enum Source
    {
        None,
        Map,
        Event,
        Battle,
        Merchant
    }

    protected enum RewardGrantedCallbackTiming
    {
        None,
        OnItemChosen,
        OnScreenActivated,
        OnScreenDeactivated
    }

    protected delegate void ScreenSetupConfirmationDelegate(GrantResult returnedGrantResult);

    public abstract void GrantReward(GrantParams grantParams);

    public void SetSaveManager(SaveManager saveManager)
    {
        this.saveManager = saveManager;
    }

    public virtual InteractionType interactionType => InteractionType.Instant;

    /// <summary>
    /// Any interaction type other than Instant, that is Draft or Targeted, needs player input.
    /// </summary>
    public bool RequiresPlayerInput => interactionType != InteractionType.Instant;

    public virtual bool CanBeGranted(SaveManager saveManager)
    {
        return true;
    }

    public virtual bool IsContentUnlocked(SaveManager saveManager, bool skipClassUnlockedCheck = false)
    {
        return true;
    }

    public virtual bool CanBeSkipped => false;

    public virtual int NumUses => 0;

    public virtual int GetGoldForSkipping(BalanceData.GoldForSkippingRewardsData data)
    {
        return GetGoldForSkippingOverride(0);
    }

    /// <summary>
    /// The relic total wins only when it is positive: relic effects giving 10 and 15 return 25,
    /// while a total of 0 or less returns fallbackGold.
    /// </summary>
    protected int GetGoldForSkippingOverride(int fallbackGold)
    {
        int goldForSkipping = GetGoldForSkippingFromRelicEffect();
        if (goldForSkipping > 0)
        {
            return goldForSkipping;
        }

        return fallbackGold;
    }

    public virtual bool UnobtainableAfterShown => false;

    public virtual string NoEffectDescription => null;

    public virtual bool WillHaveEffect(SaveManager saveManager)
    {
        return true;
    }

    public virtual string GetPoolDataID()
    {
        return null;
    }

    public virtual string GetReplayDataID()
    {
        return "";
    }

    public virtual string GetRngDeterminismID()
    {
        // An asset with an empty name falls back to the runtime type name.
        if (string.IsNullOrEmpty(name))
        {
            return GetType().Name;
        }

        return GetID();
    }

    public virtual void SetDataFromPool<T>(T poolData, Sprite poolSprite, int[] costsOverride) where T : GameData
    {
    }

    public bool IsSerivceMerchantReward => _isServiceMerchantReward;
    public int MerchantServiceIndex => _merchantServiceIndex;
    public bool ApplyTrialDataModifiers => _applyTrialDataModifiers;

    public override void GatherGrantableRewards(ICollection<GrantableRewardData> rewardsList, SaveManager saveManager, PregeneratedRewardID pregenId, ICollection<GrantableRewardData> excludeList = null, bool fromReroll = false)
    {
        rewardsList.Add(this);
    }

    public override void GatherAllPossibleRewards(ICollection<GrantableRewardData> rewardsList)
    {
        rewardsList.Add(this);
    }

    public virtual void MarkDiscoveredWhenVisible(MetagameSaveData metagameSave)
    {
    }

    public virtual FloatingRewardUI.Data GetFloatingReward()
    {
        return null;
    }

    /// <summary>
    /// Picks the deck screen mode from the relic's effects in a fixed priority: card upgrade, then
    /// duplicator, then purge-to-exhaust, then purify. A relic with both a duplicator and a purify
    /// effect gets CardDuplication. Returns false, with the mode left at Deck, when the relic has
    /// none of these effects.
    /// </summary>
    protected bool ShouldOpenDeckScreen(RelicData relicData, out DeckScreen.Mode deckScreenMode)
    {
        deckScreenMode = DeckScreen.Mode.Deck;

        RelicEffectData firstRelicEffectData               = relicData.GetFirstRelicEffectData<RelicEffectCardUpgrade>();
        RelicEffectData firstDuplicatorRelicEffectData     = relicData.GetFirstRelicEffectData<RelicEffectCardDuplicator>();
        RelicEffectData firstExhaustUpgradeRelicEffectData = relicData.GetFirstRelicEffectData<RelicEffectPurgeToExhaustUpgrade>();
        RelicEffectData firstPurifyRelicEffectData         = relicData.GetFirstRelicEffectData<RelicEffectPurify>();

        if (firstRelicEffectData != null)
        {
            deckScreenMode = DeckScreen.Mode.ApplyUpgrade;
        }
        else if (firstDuplicatorRelicEffectData != null)
        {
            deckScreenMode = DeckScreen.Mode.CardDuplication;
        }
        else if (firstExhaustUpgradeRelicEffectData != null)
        {
            deckScreenMode = DeckScreen.Mode.PurgeToExhaust;
        }
        else if (firstPurifyRelicEffectData != null)
        {
            deckScreenMode = DeckScreen.Mode.PurifyCard;
        }

        return deckScreenMode != DeckScreen.Mode.Deck;
    }

    /// <summary>
    /// The granted callback fires at one of three points chosen by rewardOnClose; the complete
    /// callback always fires when the screen completes.
    /// </summary>
    protected void DoUIScreenConfirmationFlow(
        ScreenName                                screenName,
        GrantParams                               grantParams,
        Action<IScreen, ScreenSetupConfirmationDelegate> screenSetup,
        RewardGrantedCallbackTiming               rewardOnClose = RewardGrantedCallbackTiming.OnItemChosen)
    {
        // Shared by the closures below: the setup callback writes the result, and the completion
        // handler reads it.
        GrantResult grantResult    = default;
        bool        grantResultSet = false;
        grantParams.systemManagers.GetScreenManager().SetScreenActive
            (
             screenName, true, delegate (IScreen screen)
                               {
                                   // At activation nothing has been chosen yet, so this timing
                                   // reports the default, empty result.
                                   if (rewardOnClose == RewardGrantedCallbackTiming.OnScreenActivated)
                                   {
                                       grantParams.rewardGrantedCallback?.Invoke(grantResult);
                                   }

                                   // The subclass calls the delegate passed here with the player's
                                   // choice; with OnItemChosen only a non-empty result is reported
                                   // at once.
                                   screenSetup.Invoke(screen, delegate(GrantResult returnedGrantResult)
                                                               {
                                                                   grantResult    = returnedGrantResult;
                                                                   grantResultSet = true;
                                                                   if (rewardOnClose == RewardGrantedCallbackTiming.OnItemChosen)
                                                                   {
                                                                       if (!grantResult.IsEmpty)
                                                                       {
                                                                           grantParams.rewardGrantedCallback?.Invoke(grantResult);
                                                                       }
                                                                   }
                                                               }
                                       );

                                   // Registered only after the screen has activated and been set
                                   // up.
                                   grantParams.systemManagers.GetScreenManager().OnScreenCompleted
                                       (screenName, delegate
                                                    {
                                                        if (rewardOnClose == RewardGrantedCallbackTiming.OnScreenDeactivated)
                                                        {
                                                            grantParams.rewardGrantedCallback?.Invoke(grantResult);
                                                        }

                                                        // A skip needs a reported empty result; a screen
                                                        // closed without any result reported does not count
                                                        // as skipped.
                                                        if (grantResultSet && grantResult.IsEmpty)
                                                        {
                                                            grantParams.rewardSkippedCallback?.Invoke();
                                                        }

                                                        grantParams.interactionCompleteCallback?.Invoke();
                                                    }
                                       );
                               }
            );
    }

    /// <summary>
    /// Walks every effect of every relic and sums the GoldForSkipping values of those that modify
    /// draft skipping; reads the saveManager field.
    /// </summary>
    private int GetGoldForSkippingFromRelicEffect()
    {
        int gold = 0;
        foreach (RelicState relic in saveManager.GetAllRelics())
        {
            foreach (IRelicEffect effect in relic.GetEffects())
            {
                if (effect is IModifyDraftSkipRelicEffect modifyGoldEffect)
                {
                    gold += modifyGoldEffect.GoldForSkipping;
                }
            }
        }

        return gold;
    }
}
