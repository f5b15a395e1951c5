/*
 * Drives card animations with DOTween sequences: cards entering the hand, being played, discarded,
 * exhausted, upgraded or forged. Callers mostly go through static signals, which Start binds to
 * PlayCardMovementAnimation, PlayHandCardVFX and the upgrade-queue methods, with
 * CardAnimationParameters carrying each request. PlayCardMovementAnimation either uses a given
 * CardUI or takes a temporary one from a pool. It attaches a trail, builds a sequence whose stage
 * lengths it sums into effectDelay, and schedules a completion timer at that total; the timer
 * fires the callback, releases the trail and returns pooled cards. Upgrades are queued with
 * AddRecentCardUpgrade and later chained one after another by PlayRecentCardUpgradeAnimations.
 * Managers arrive through the dependency injector, and tweens are tracked in lists so OnDestroy
 * can kill them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using LansaLix;
using UnityEngine;
using static LansaLix.CardTrailManager;

/// <summary>
/// MonoBehaviour registered as an injector client; one static instance, set in Start, backs the
/// static helpers.
/// </summary>
public sealed class CardAnimator : MonoBehaviour, IClient
{
    /// <summary>
    /// Request for one card animation, passed by value: PlayCardMovementAnimation edits its own
    /// copy (effectDelay, targetLocation) and its lambdas capture that copy.
    /// </summary>
    public struct CardAnimationParameters
    {
        public CardState cardState;
        public CardUI    cardUI;
        public HandUI    handUI;

        /// <summary>
        /// When true, the card first runs CardUI.AnimatePlay and the play duration is added to
        /// effectDelay before any FX.
        /// </summary>
        public bool wasPlayed;

        /// <summary>
        /// Selects both the FX (Exhausted, Ephemeral, Purged, PlayedMonster) and whether the card
        /// ends by moving (Default) or by discarding.
        /// </summary>
        public HandUI.DiscardEffect discardEffect;
        /// <summary>
        /// Starting delay in seconds; PlayCardMovementAnimation adds each stage's length to it, and
        /// the final sum is when the completion timer fires.
        /// </summary>
        public          float                     effectDelay;

        /// <summary>
        /// FromCardState sets both to 1; recent-upgrade playback sets them to the upgrade's
        /// position and count before they reach AnimateCardAdded.
        /// </summary>
        public int currentCardIndex;
        public int maxCardsToShowcase;

        /// <summary>
        /// Pile a new card flies in from; None makes it appear from addedCardArea.
        /// </summary>
        public CardPile sourcePile;
        
        public Vector3 targetLocation;
        public Vector3 targetRotation;
        /// <summary>
        /// Neither factory sets this, so it stays 0 unless the caller sets it or transformRetrieval
        /// supplies a scale.
        /// </summary>
        public float targetScale;
        /// <summary>
        /// When set and the FloatingRewardManager has a receiver for it, that receiver's position
        /// replaces targetLocation, on the non-FX path only.
        /// </summary>
        public RewardType? rewardReceiver;
        /// <summary>
        /// Edge of this animator's rect where a newly spawned card starts; FromCardState uses
        /// Bottom.
        /// </summary>
        public Side    startSide;

        /// <summary>
        /// Invoked by the completion timer, and only if the card UI still exists at that point.
        /// </summary>
        public Action animCompleteCallback;
        /// <summary>
        /// Private, so only the factories decide it; a default-constructed struct leaves it false
        /// and therefore animates cardUI instead of spawning a card.
        /// </summary>
        private bool  createNewCardUI;

        /// <summary>
        /// If set, it is called when the card starts its final move and overrides targetLocation,
        /// targetRotation and targetScale with the layout at that moment.
        /// </summary>
        public GetAssociatedCardTransform transformRetrieval;

        /// <summary>
        /// When non-null, a new card's entry becomes an upgrade showcase: slots are shown up front
        /// and DoUpgradeSequence runs after the reveal.
        /// </summary>
        public CardState cardStateAfterUpgrade;

        /// <summary>
        /// Reform entry: a Consume trail, no show delay, the reform FX, and the card stays hidden
        /// until the FX disappear time.
        /// </summary>
        public bool showingReform;
        
        /// <summary>
        /// False leaves the card where the entry animation put it, with no final move or discard.
        /// </summary>
        public bool moveToTargetLocation;

        /// <summary>
        /// Speed multiplier for the sequences; 0, the value in a default struct, is read as 1.
        /// </summary>
        public float timeScale;
        
        /// <summary>
        /// Passed to AnimatePlay when wasPlayed is set.
        /// </summary>
        public SpawnPoint dropLocation;

        /// <summary>
        /// Builds a request that spawns a pooled card for the given state, with no delay, a start
        /// at the bottom edge and a move to target.
        /// </summary>
        public static CardAnimationParameters FromCardState(CardState card,
            HandUI handUI,
            Vector3 target,
            Vector3 targetRotation = default,
            HandUI.DiscardEffect discardEffect = HandUI.DiscardEffect.Default)
        {
            return new CardAnimationParameters
            {
                cardState = card,
                handUI = handUI,
                wasPlayed = false,
                discardEffect = discardEffect,
                effectDelay = 0f,
                currentCardIndex = 1,
                maxCardsToShowcase = 1,
                targetLocation = target,
                targetRotation = targetRotation,
                createNewCardUI = true,
                startSide = Side.Bottom,
                moveToTargetLocation = true,
                sourcePile = CardPile.None,
                timeScale = 1f
            };
        }

        /// <summary>
        /// Builds a request that animates a card UI that already exists; cardState is read from it,
        /// or left null when cardUI is null.
        /// </summary>
        public static CardAnimationParameters FromExistingCardUI(CardUI  cardUI,
                                                                 HandUI  handUI = null,
                                                                 bool    wasPlayed = false,
                                                                 HandUI.DiscardEffect discardEffect = HandUI.DiscardEffect.Default,
                                                                 float                 effectDelay = 0f,
                                                                 Vector3               targetLocation = default,
                                                                 Action                animCompleteCallback = null)
        {
            return new CardAnimationParameters
            {
                cardState = cardUI != null ? cardUI.GetCardState() : null,
                createNewCardUI = false,
                cardUI = cardUI,
                handUI = handUI,
                wasPlayed = wasPlayed,
                discardEffect = discardEffect,
                effectDelay = effectDelay,
                targetLocation = targetLocation,
                animCompleteCallback = animCompleteCallback,
                moveToTargetLocation = true,
                sourcePile = CardPile.None,
                timeScale = 1f
            };
        }

        /// <summary>
        /// True only for requests built by FromCardState; it decides both spawning and whether the
        /// card goes back to the pool afterwards.
        /// </summary>
        public bool NewCardCreated()
        {
            return createNewCardUI;
        }
    }

    /// <summary>
    /// One queued upgrade waiting for playback; cardStateBefore holds the state the upgrade is
    /// shown starting from.
    /// </summary>
    public sealed class CardUpgradeAnimationInfo
    {
        public readonly CardState        cardStateBefore;
        public readonly CardUpgradeState cardUpgrade;
        public          CardPile         sourcePile;
        public          CardPile         targetPile;
        public GetAssociatedCardTransform transformRetrieval;
        /// <summary>
        /// Index of this card among totalCardsUpgraded, copied into the showcase parameters; both
        /// default to 1.
        /// </summary>
        public int                        cardUpgradedIndex;
        public          int              totalCardsUpgraded;

        public CardUpgradeAnimationInfo(CardState cardStateBefore, CardUpgradeState cardUpgrade, CardPile sourcePile = CardPile.None, CardPile targetPile = CardPile.DeckPileTop, int cardUpgradedIndex = 1, int totalCardsUpgraded = 1)
        {
            this.cardStateBefore = cardStateBefore;
            this.cardUpgrade = cardUpgrade;
            this.sourcePile = sourcePile;
            this.targetPile = targetPile;
            this.cardUpgradedIndex = cardUpgradedIndex;
            this.totalCardsUpgraded = totalCardsUpgraded;
        }

    }

    /// <summary>
    /// Transform snapshot returned by GetAssociatedCardTransform; rotation is a Vector3 passed on
    /// to AnimateMovement.
    /// </summary>
    public struct CardTransformData
    {
        public Vector3 position;
        public Vector3 rotation;
        public float scale;
    }

    /// <summary>
    /// Evaluated lazily in MoveToTargetLocation, so the destination reflects the layout when the
    /// move begins rather than when the request was made.
    /// </summary>
    public delegate CardTransformData GetAssociatedCardTransform();

    /// <summary>
    /// Edge of this RectTransform used by GetStartPosition; values outside these four give the
    /// origin.
    /// </summary>
    public enum Side
    {
        Top    = 0,
        Left   = 1,
        Right  = 2,
        Bottom = 3
    }

    /// <summary>
    /// Dispatched with the card and discard effect once the non-FX sequence is built; the FX path
    /// does not dispatch it.
    /// </summary>
    public static Signal<CardUI, HandUI.DiscardEffect> CardMovementAnimationStarted = new Signal<CardUI, HandUI.DiscardEffect>();
    public static Signal<CardUI> CardMovementAnimationFinished = new Signal<CardUI>();
    /// <summary>
    /// The Do signals are request channels: Start binds each one to its method and OnDestroy
    /// unbinds them.
    /// </summary>
    public static Signal<CardAnimationParameters> DoCardMovementAnimation = new Signal<CardAnimationParameters>();
    public static Signal<CardUI, HandUI.HandVFX> DoHandCardVFX = new Signal<CardUI,HandUI.HandVFX>();
    public static Signal DoClearRecentCardUpgrades = new Signal();
    public static Signal<CardUpgradeAnimationInfo> DoAddRecentCardUpgrade = new Signal<CardUpgradeAnimationInfo>();
    public static Signal<Action,HandUI> DoRecentCardUpgradeAnimations = new Signal<Action,HandUI>();
    /// <summary>
    /// Both carry currentlyAddedCards after it changes, so listeners see how many spawned cards are
    /// still in flight.
    /// </summary>
    public static Signal<int> CardAddedAnimationStarted = new Signal<int>();
    public static Signal<int> CardAddedAnimationFinished = new Signal<int>();

    [SerializeField] private BalanceData balanceData;
    [SerializeField] private CardUI      cardPrefab;
    /// <summary>
    /// Parent for idle pooled cards; DespawnCardUI reparents cards here.
    /// </summary>
    [SerializeField] private Transform   cardPrefabPoolRoot;
    /// <summary>
    /// Its rotation is given to new cards, and its position is where they are shown and where they
    /// start if no source pile is set.
    /// </summary>
    [SerializeField] private Transform   addedCardArea;

    [Space, SerializeField] private VFXData cardPlayedFX;
    [SerializeField] private VFXData        spellPlayedFX;
    [SerializeField] private VFXData        cardWithExhaustPlayedFX;
    [SerializeField] private VFXData        cardWithEphemeralPlayedFX;
    [SerializeField] private VFXData        cardWithPurgePlayedFX;
    [SerializeField] private VFXData        cardRevealFX;
    [SerializeField] private VFXData        cardReformFX;
    [SerializeField] private GameObject     cardFreezeFX;

    [SerializeField] private GameObject cardEnhanceFX;

    /// <summary>
    /// Looked up through balanceData anew on each access.
    /// </summary>
    private BalanceData.AnimationTimingData timingData { get { return balanceData.GetAnimationTimingData(); } }

    /// <summary>
    /// Number of spawned cards whose completion timer has not run yet; it goes up on entry and is
    /// clamped at zero on completion.
    /// </summary>
    private int currentlyAddedCards;

    /// <summary>
    /// Pool of temporary CardUIs used when a request asks for a new card.
    /// </summary>
    private CardPoolUtility _cardPool = new CardPoolUtility();

    private ScreenManager screenManager;
    private SoundManager soundManager;

    private CardStatistics cardStatistics;
    private MonsterManager monsterManager;
    private HeroManager    heroManager;
    private RelicManager   relicManager;
    private SaveManager    saveManager;

    private CombatManager combatManager;

    private GameVFXManager gameVfxManager;

    private FloatingRewardManager floatingRewardManager;

    private GameScreen gameScreen;

    /// <summary>
    /// Sequences, FX tweens and completion timers are kept here so later calls can prune finished
    /// ones and OnDestroy can kill all of them.
    /// </summary>
    private List<Sequence> animationSequences = new List<Sequence>();
    private List<Tween>    spawnEffectTweens  = new List<Tween>();
    private List<Tween>    cardPlayedTweens   = new List<Tween>();

    /// <summary>
    /// Showcase slot indices in use; AnimateCardAdded receives the list by reference, and its
    /// callback frees a slot when that card is done.
    /// </summary>
    private List<int> occupiedCardShownPositionIndices = new List<int>();
    /// <summary>
    /// Upgrades queued by AddRecentCardUpgrade until PlayRecentCardUpgradeAnimations or
    /// ClearRecentCardUpgrades empties the list.
    /// </summary>
    private List<CardUpgradeAnimationInfo> recentCardUpgrades = new List<CardUpgradeAnimationInfo>(4);

    /// <summary>
    /// Fetched lazily by GetStartPosition.
    /// </summary>
    private RectTransform rectTransform;

    /// <summary>
    /// Registers with the injector so managers arrive through NewProviderAvailable, fills the pool,
    /// then publishes the instance and binds the request signals.
    /// </summary>
    private void Start()
    {
        DepInjector.AddClient(this);

        InitCardUIPool();

        instance = this;

        DoCardMovementAnimation.AddListener(PlayCardMovementAnimation);
        DoHandCardVFX.AddListener(PlayHandCardVFX);
        DoClearRecentCardUpgrades.AddListener(ClearRecentCardUpgrades);
        DoAddRecentCardUpgrade.AddListener(AddRecentCardUpgrade);
        DoRecentCardUpgradeAnimations.AddListener(PlayRecentCardUpgradeAnimations);
    }

    /// <summary>
    /// The signals are static and outlive this object, so the listeners must be removed; killing
    /// every tracked tween keeps their callbacks from touching destroyed objects.
    /// </summary>
    private void OnDestroy()
    {
        DepInjector.Remove<CardAnimator>(this);

        instance = null;

        DoCardMovementAnimation.RemoveListener(PlayCardMovementAnimation);
        DoHandCardVFX.RemoveListener(PlayHandCardVFX);
        DoClearRecentCardUpgrades.RemoveListener(ClearRecentCardUpgrades);
        DoAddRecentCardUpgrade.RemoveListener(AddRecentCardUpgrade);
        DoRecentCardUpgradeAnimations.RemoveListener(PlayRecentCardUpgradeAnimations);

        PruneTweenList(ref animationSequences, true);
        PruneTweenList(ref spawnEffectTweens, true);
        PruneTweenList(ref cardPlayedTweens, true);
        _cardPool?.DestroyAllCardUIs();
    }

    private void AddTweenToList<T>(ref List<T> list, T tween) where T : Tween
    {
        list.Add(tween);
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not shift entries not yet visited. A tween is killed and
    /// dropped when cleanAll is set, when it is no longer active, or when it is active but
    /// complete; running tweens stay.
    /// </summary>
    private void PruneTweenList<T>(ref List<T> list, bool cleanAll = false) where T : Tween
    {
        for (int i = list.Count - 1; i >= 0; i--)
        {
            if (cleanAll
                || !list[i].IsActive()
                || (list[i].IsActive() && list[i].IsComplete())
            )
            {
                list[i].Kill();
                list.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// The delegate hides each pooled card and tolerates a null card.
    /// </summary>
    private void InitCardUIPool()
    {

        _cardPool.InitCardPool(cardPrefab,
                               delegate(CardUI cardUI)
                               {
                                   cardUI?.SetCardVisibleAndInteractable(false);
                               },
                               cardPrefabPoolRoot, 5, 5);
    }

    /// <summary>
    /// Returns null if the pool gives nothing. Rotation and scale are reset because a pooled
    /// instance keeps whatever transform its last animation left.
    /// </summary>
    public CardUI SpawnCardUI()
    {
        var ret = _cardPool?.SpawnCardUI();
        if (ret != null)
        {
            ret.SetCardVisibleAndInteractable(true);
            ret.transform.rotation = Quaternion.identity;
            ret.transform.localScale = Vector3.one;
        }

        return ret;
    }

    /// <summary>
    /// Reparents and hides the card before returning it to the pool; card must not be null.
    /// </summary>
    public void DespawnCardUI(CardUI card)
    {
        card.transform.SetParent(cardPrefabPoolRoot);
        card.SetCardVisibleAndInteractable(false);
        _cardPool.DespawnCardUI(card);
    }
    
    /// <summary>
    /// Only Freeze is handled; other VFX types do nothing. The freeze FX is spawned at the origin
    /// and then parented to the card's freeze anchor, keeping its local scale.
    /// </summary>
    public void PlayHandCardVFX(CardUI cardUI, HandUI.HandVFX vfxType)
    {
        switch (vfxType)
        {
            case HandUI.HandVFX.Freeze:
            {
                if (cardFreezeFX != null && cardUI.GetFreezeTriggerFxTransform() != null)
                {
                    var vfxInst = gameVfxManager?.SpawnVfx(cardFreezeFX, Vector3.zero, true);                    
                    if (vfxInst == null)
                    {
                        return;
                    }
                    vfxInst.transform.SetParentKeepLocalScale(cardUI.GetFreezeTriggerFxTransform());
                }
                break;
            }
        }
    }

    /// <summary>
    /// With no instance the lifted comparison null &gt; 0 is false, so the result is false;
    /// otherwise it is true while any pooled card is in use.
    /// </summary>
    public static bool AreAnyTempCardsAnimating()
    {
        return instance.OrNull()?._cardPool.NumInstancesInUse > 0;
    }

    /// <summary>
    /// There are two paths. If the discard effect maps to an FX, the card plays that FX (an
    /// Exhausted card also flies to the exhausted pile) and is then hidden. Otherwise a sequence
    /// reveals, upgrades or reforms new cards and then moves or discards the card. Both paths add
    /// their durations to parameters.effectDelay, and a delayed call at that total fires the
    /// callback, releases the trail and recycles or hides the card.
    /// </summary>
    public void PlayCardMovementAnimation(CardAnimationParameters parameters)
    {
        // E.g. 0 gives 1, while 2 gives 2.
        float timeScale = Mathf.Approximately(parameters.timeScale, 0f) ? 1f : parameters.timeScale;
        
        CardUI cardUI = parameters.cardUI;

        // New cards start hidden at scale zero on the chosen edge, filled from cardState, and are
        // placed first among their siblings so later siblings draw over them.
        if (parameters.NewCardCreated())
        {
            cardUI = SpawnCardUI();
            cardUI.transform.position = GetStartPosition(parameters.startSide);
            cardUI.transform.rotation = addedCardArea.rotation;

            cardUI.transform.SetScale(0f, 0f, 0f);

            cardUI.SetUIState(CardUI.CardUIState.Hand);
            cardUI.ApplyStateToUI(parameters.cardState, cardStatistics, monsterManager, heroManager, relicManager, saveManager, saveManager.GetMastery(parameters.cardState), true, false, null, null, null);
            cardUI.SetCardVisible(false);
            cardUI.EnableInteractivity(false);            
            
            cardUI.transform.SetAsFirstSibling();

            if (parameters.cardStateAfterUpgrade != null)
            {
                // Shows the upgraded state's slot count up front so DoUpgradeSequence later has
                // slots to fill.
                cardUI.ShowUpgradeSlots(parameters.cardStateAfterUpgrade.GetVisibleUpgradeCount(true, true));
            }
        }

        // Reform takes precedence: a reform with a non-default discard effect still gets the
        // Consume trail.
        var trailType = TrailType.Normal;
        if (parameters.showingReform) trailType = TrailType.Consume;
        else if (parameters.discardEffect != HandUI.DiscardEffect.Default) trailType = TrailType.Discard;

        // Animated cards, new or existing, trail in the hand's space.
        var trailLocation = CardTrailManager.TrailLocation.Hand;
        // cardTrailFX is a captured local. The reform callback reassigns it, so the release in the
        // completion timer acts on whichever trail is current at that time.
        var cardTrailFX = gameVfxManager.CardTrailManager.AttachTrail(cardUI.transform, trailType, trailLocation);

        VFXData cardFXToPlay = null;
        // Default, and any effect not listed, leave cardFXToPlay null, which selects the non-FX
        // path below.
        switch (parameters.discardEffect)
        {
            case HandUI.DiscardEffect.Exhausted:
            {
                // Exhausted cards always head to the exhausted pile in non-screen coordinates,
                // whatever target was given.
                parameters.targetLocation = GetPileLocation(CardPile.ExhaustedPile, false);
                cardFXToPlay = cardWithExhaustPlayedFX;
                break;
            }
            case HandUI.DiscardEffect.Ephemeral:
            {
                cardFXToPlay = cardWithEphemeralPlayedFX;
                break;
            }
            case HandUI.DiscardEffect.Purged:
            {
                cardFXToPlay = cardWithPurgePlayedFX;
                break;
            }


            case HandUI.DiscardEffect.PlayedMonster:
            {
                cardFXToPlay = cardPlayedFX;
                break;
            }
        }

        if (parameters.wasPlayed)
        {
            // The first argument is true when no FX will follow.
            cardUI.AnimatePlay(cardFXToPlay == null, parameters.effectDelay, parameters.dropLocation);
            // Pushes the FX start back by the length of the play animation.
            parameters.effectDelay += timingData.cardPlayAnimationDuration;
        }

        if (cardFXToPlay != null)
        {
            PruneTweenList(ref spawnEffectTweens, false);
            float totalDelay = parameters.effectDelay;
            
            var vfxTween = DOTween.Sequence();
            vfxTween.timeScale = timeScale;

            AddTweenToList(ref spawnEffectTweens, vfxTween);

            // Starts the FX early so that it finishes disappearing when the original delay ends.
            // E.g. a delay of 0.6 and a disappear time of 0.25: wait 0.35, spawn, wait 0.25, so
            // the FX is gone at 0.6. A delay shorter than the disappear time clamps to 0.
            float newDelay = Mathf.Max(0,
                                       parameters.effectDelay
                                       - cardFXToPlay.GetCardPlayedFXDisappearTime());
            vfxTween.AppendInterval(newDelay);
            // effectDelay is reset to the shortened wait and rebuilt from the stages appended
            // after it.
            parameters.effectDelay = newDelay;

            vfxTween.AppendCallback(delegate
            {
                // The card may have been destroyed by the time this callback runs.
                if (cardUI != null && cardUI.transform != null)
                {
                    var vfxInst = gameVfxManager?.SpawnVfx(cardFXToPlay.gameObject, Vector3.zero);
                    if (vfxInst == null)
                    {
                        return;
                    }
                    // FX spawned at the origin and then parented to the card keep their local
                    // scale and follow the card.
                    vfxInst.transform.SetParentKeepLocalScale(cardUI.transform);
                }
            });

            vfxTween.AppendInterval(cardFXToPlay.GetCardPlayedFXDisappearTime());
            parameters.effectDelay += cardFXToPlay.GetCardPlayedFXDisappearTime();

            bool shouldSuppressShake = parameters.cardState != null && parameters.cardState.ShouldSuppressCameraShake();
            
            if (cardFXToPlay.GetShouldShake() && !shouldSuppressShake)
            {
                // Inserted at an absolute time in the sequence, newDelay plus the FX's shake
                // delay, regardless of what is appended later. The trail is released with true
                // just before the camera shakes.
                vfxTween.InsertCallback(newDelay + cardFXToPlay.GetShakeDelay(), delegate
                {
                    gameVfxManager.CardTrailManager.ReleaseTrail(cardTrailFX, true);
                    
                    screenManager.ShakeCamera(cardFXToPlay.GetShakeParams());
                });
            }

            vfxTween.AppendCallback(delegate
            {
                // Hides the card once the FX disappear time has passed.
                cardUI.SetCardVisibleAndInteractable(false);
            });

            if (parameters.discardEffect == HandUI.DiscardEffect.Exhausted)
            {
                // Assigned inside the later callback and read by the release callback, which runs
                // after the discard.
                CardTrail followupTrail = null;
                // Exhausted cards wait for the FX particle system's main duration, then get a
                // Consume trail and fly to the exhausted pile.
                vfxTween.AppendInterval(cardFXToPlay.GetParticleSystem().main.duration);
                vfxTween.AppendCallback(() =>
                {
                    followupTrail = gameVfxManager.CardTrailManager.AttachTrail(cardUI.transform, TrailType.Consume, trailLocation);
                });
                vfxTween.Append(cardUI.AnimateDiscard(parameters.targetLocation, totalDelay));
                vfxTween.AppendCallback(() =>
                {
                    gameVfxManager.CardTrailManager.ReleaseTrail(followupTrail, false);
                });
                // Matches the two exhaust stages just appended, so the completion timer waits for
                // them.
                parameters.effectDelay += cardFXToPlay.GetParticleSystem().main.duration;
                parameters.effectDelay += timingData.cardDiscardAnimationDuration;
            }

            // totalDelay, the effectDelay from before this block, is added on top of the sum; e.g.
            // a starting 0.6 with a disappear time of 0.25 ends at 0.35 + 0.25 + 0.6 = 1.2 when
            // there are no exhaust stages.
            parameters.effectDelay += totalDelay;
        }
        else
        {
            // Reward receivers apply only on this path; FX cards keep their target.
            if (parameters.rewardReceiver != null)
            {
                if (floatingRewardManager?.GetReciever(parameters.rewardReceiver.Value) != null)
                {
                    parameters.targetLocation = floatingRewardManager.GetReciever(parameters.rewardReceiver.Value).transform.position;
                }
            }

            // Captured before any stage is added; it becomes the start delay for the final move or
            // discard.
            float originalDelay = parameters.effectDelay;

            // Show delay for new cards; it stays 0 unless set below.
            float tempValue = 0f;
            var showUpgrade = parameters.cardStateAfterUpgrade != null;
            PruneTweenList(ref animationSequences);
            var addToHandTween = DOTween.Sequence();
            addToHandTween.timeScale = timeScale;

            AddTweenToList(ref animationSequences, addToHandTween);

            // Existing cards skip the entry stage and go straight to the move or discard.
            if (parameters.NewCardCreated())
            {
                // Counts spawned cards in flight; the completion timer decrements it.
                currentlyAddedCards++;
                CardAddedAnimationStarted.Dispatch(currentlyAddedCards);

                // We didn't get an accurate count of the battle cards added, so just show the battle cards all quickly for now
                float inCombatDelay = combatManager != null ? saveManager.GetActiveTiming().addBattleCardShowDelay : timingData.defaultAddCardShowDelay;
                // Choice of show delay: with an upgrade, the active timing's pre-upgrade delay;
                // for a reform, 0; otherwise the battle delay if a CombatManager is present, else
                // the default add delay.
                tempValue = showUpgrade                   ? saveManager.GetActiveTiming().cardShowDelayBeforeUpgrade
                            : parameters.showingReform    ? 0
                                                          : inCombatDelay;              // If this is a reform, move it in to position without a wait

                
                // Cards are shown at addedCardArea; a source pile only changes where they fly in
                // from.
                Vector3 fromPosition = addedCardArea.position;
                if (parameters.sourcePile != CardPile.None)
                {
                    
                    if (parameters.sourcePile == CardPile.ExhaustedPile)
                    {
                        // At least 0.4 seconds: e.g. a configured 0.25 becomes 0.4, while 0.6
                        // stays 0.6.
                        var extraCardConsumeTime = Mathf.Max(0.4f, timingData.cardConsumeReturnAnimationDuration);
                        parameters.effectDelay += extraCardConsumeTime;
                    }
                    else
                    {
                        parameters.effectDelay += timingData.cardDrawAnimationDuration;
                    }
                    fromPosition = GetPileLocation(parameters.sourcePile, false);
                }
                else
                {
                    parameters.effectDelay += timingData.cardAddedAnimationDuration;
                }
                // The entry tween claims a showcase slot from the shared index list, and its
                // callback removes that slot when done.
                addToHandTween.Append(cardUI.AnimateCardAdded(addedCardArea.position,
                                                                           parameters,
                                                                           fromPosition,
                                                                           tempValue,
                                                                           ref occupiedCardShownPositionIndices,
                                                                           delegate(int positionIndex) { occupiedCardShownPositionIndices.Remove(positionIndex); }
                ));
                parameters.effectDelay += tempValue;

                if (showUpgrade)
                {
                    float upgradeAnimDuration = 0.0f;
                    // The enhance FX is placed at the card's position when the callback runs but
                    // is parented to this animator, so it does not follow the card.
                    addToHandTween.AppendCallback(delegate
                    {
                        var vfxInst = gameVfxManager?.SpawnVfx(cardEnhanceFX, cardUI.transform.position);
                        if (vfxInst == null)
                        {
                            return;
                        }
                        vfxInst.transform.SetParentKeepLocalScale(transform, true);
                    });

                    // A fixed 0.5 seconds, added both to the sequence and to effectDelay.
                    float enhanceDelay = 0.5f;
                    // Add some extra delay to sync up with the upgrade FX being spawned on the card
                    addToHandTween.AppendInterval(enhanceDelay);
                    parameters.effectDelay += enhanceDelay;

                    // The upgrade duration comes back through the out parameter and is added to
                    // effectDelay after the call.
                    addToHandTween.Append(cardUI.DoUpgradeSequence(parameters.cardStateAfterUpgrade, out upgradeAnimDuration, cardStatistics, saveManager, monsterManager, heroManager, relicManager));
                    parameters.effectDelay += upgradeAnimDuration;
                    addToHandTween.AppendInterval(saveManager.GetActiveTiming().cardShowDelayAfterUpgrade);
                    parameters.effectDelay += saveManager.GetActiveTiming().cardShowDelayAfterUpgrade;
                }
                else if(parameters.showingReform)
                {
                    // Swaps the Consume trail for a Normal one when the reform FX starts.
                    addToHandTween.AppendCallback(delegate
                    {
                        var vfxInst = gameVfxManager?.SpawnVfx(cardReformFX.gameObject, Vector3.zero, true);
                        if (vfxInst != null)
                        {
                            vfxInst.transform.SetParentKeepLocalScale(cardUI.transform);
                        }
                        
                        gameVfxManager.CardTrailManager.ReleaseTrail(cardTrailFX, false);
                        cardTrailFX = gameVfxManager.CardTrailManager.AttachTrail(cardUI.transform, TrailType.Normal, trailLocation);
                    });

                    // The reform FX's total length is split at its disappear time, which is when
                    // the card becomes visible. E.g. a length of 1.0 and a disappear time of 0.3:
                    // visible at 0.3, then the sequence runs 0.7 more.
                    float delay = cardReformFX.GetCardPlayedFXDisappearTime();
                    addToHandTween.AppendInterval(delay);
                    parameters.effectDelay += delay;

                    addToHandTween.AppendCallback(delegate
                    {
                        cardUI.SetCardVisible(true);
                    });

                    float remainingDelay = cardReformFX.GetDuration() - cardReformFX.GetCardPlayedFXDisappearTime();
                    addToHandTween.AppendInterval(remainingDelay);
                    parameters.effectDelay += remainingDelay;
                }
                else
                {
                    // Runs immediately rather than inside the sequence, so the reveal FX starts at
                    // the card's start position as the call is made, and it is parented to this
                    // animator.
                    var vfxInst = gameVfxManager?.SpawnVfx(cardRevealFX.gameObject, cardUI.transform.position);
                    if (vfxInst != null)
                    {
                        vfxInst.transform.SetParentKeepLocalScale(transform, true);
                    }

                    bool shouldSuppressShake = parameters.cardState != null && parameters.cardState.ShouldSuppressCameraShake();
                    
                    if (cardRevealFX.GetShouldShake() && !shouldSuppressShake)
                    {
                        // Scheduled as a standalone delayed call rather than on the sequence, so
                        // the sequence's timeScale does not apply to it.
                        DOVirtual.DelayedCall(cardRevealFX.GetShakeDelay(), delegate
                        {
                            screenManager.ShakeCamera(cardRevealFX.GetShakeParams());
                        });
                    }
                }
            }

            if (parameters.moveToTargetLocation)
            {
                // Added whether the card moves or discards.
                parameters.effectDelay += timingData.cardDiscardAnimationDuration;
                if (parameters.discardEffect == HandUI.DiscardEffect.Default)
                {
                    // OnComplete runs after the whole entry sequence, so the move waits for the
                    // reveal, upgrade or reform stages; MoveToTargetLocation then applies
                    // originalDelay as well.
                    addToHandTween.OnComplete(delegate
                    {
                        MoveToTargetLocation(parameters, cardUI, originalDelay);
                    });
                }
                else
                {
                    if (parameters.wasPlayed
                        && parameters.discardEffect == HandUI.DiscardEffect.Default)
                    {
                        // Spell exhausted card
                        addToHandTween.AppendCallback(delegate
                        {
                            if (cardUI != null && cardUI.transform != null)
                            {
                                var vfxInst = gameVfxManager?.SpawnVfx(spellPlayedFX.gameObject, Vector3.zero);
                                if (vfxInst == null)
                                {
                                    return;
                                }
                                vfxInst.transform.SetParentKeepLocalScale(cardUI.transform);
                            }
                        });
                        addToHandTween.AppendInterval(spellPlayedFX.GetCardPlayedFXDisappearTime());
                        parameters.effectDelay += spellPlayedFX.GetCardPlayedFXDisappearTime();
                    }
                    
                    // Non-default effects end in a discard to targetLocation, delayed by
                    // originalDelay.
                    addToHandTween.Append(cardUI.AnimateDiscard(parameters.targetLocation, originalDelay));
                }
            }

            // Only the non-FX path signals the start.
            CardMovementAnimationStarted.Dispatch(cardUI, parameters.discardEffect);
        }

        PruneTweenList(ref cardPlayedTweens);
        // Completion timer at the summed effectDelay, separate from the sequences; the final false
        // makes it follow Unity's time scale.
        var animCompleteTween = DOVirtual.DelayedCall(parameters.effectDelay, delegate
        {
            // The callback is skipped if the card UI has been destroyed, but the finished signal
            // still goes out.
            if (cardUI != null)
            {
                parameters.animCompleteCallback?.Invoke();
            }

            CardMovementAnimationFinished.Dispatch(cardUI);

            bool shouldHide = false;
            // Spawned cards with the default effect release their trail with hide set; all others
            // release it without.
            if (parameters.NewCardCreated() && parameters.discardEffect == HandUI.DiscardEffect.Default)
            {
                shouldHide = true;
            }
            
            gameVfxManager.CardTrailManager.ReleaseTrail(cardTrailFX, shouldHide);
            
            // Spawned cards go back to the pool, while cards that were passed in are only hidden.
            if (parameters.NewCardCreated())
            {
                currentlyAddedCards = Mathf.Max(0, currentlyAddedCards - 1);
                CardAddedAnimationFinished.Dispatch(currentlyAddedCards);
                DespawnCardUI(cardUI);
            }
            else
            {
                cardUI.SetCardVisibleAndInteractable(false);
            }
        }, false);

        // E.g. a timeScale of 2 gives 1.75 and 0.5 gives 0.625, so this timer shifts less than the
        // sequences do.
        animCompleteTween.timeScale = Mathf.Lerp(1f, timeScale, 0.75f); // This timer is a failsafe and shouldn't be sped up as much
        AddTweenToList(ref cardPlayedTweens, animCompleteTween);
    }

    /// <summary>
    /// Static entry point; does nothing when no instance exists.
    /// </summary>
    public static void AnimateForgedFromDeck(CardAnimationParameters parameters)
    {
        instance.OrNull()?.PlayDeckCardForgedAnimation(parameters);
    }

    /// <summary>
    /// Shared across calls and cycled through -1, 0 and 1 to spread consecutive forged cards over a
    /// 3 by 3 grid of small offsets.
    /// </summary>
    static int lastForgedX = -1;
    static int lastForgedY = -1;

    /// <summary>
    /// Shows a card raised above its target, scales it in, runs its upgrade sequence with enhance
    /// FX, and discards it back to the target. No trail, counter or completion callback is used,
    /// and spawned cards return to the pool at the end of the sequence.
    /// </summary>
    private void PlayDeckCardForgedAnimation(CardAnimationParameters parameters)
    {
        float timeScale = Mathf.Approximately(parameters.timeScale, 0f) ? 1f : parameters.timeScale;
        
        CardUI cardUI = parameters.cardUI;

        if (parameters.NewCardCreated())
        {
            cardUI = SpawnCardUI();
            cardUI.transform.position = GetStartPosition(parameters.startSide);
            cardUI.transform.rotation = addedCardArea.rotation;

            cardUI.transform.SetScale(0f, 0f, 0f);

            cardUI.SetUIState(CardUI.CardUIState.Hand);
            cardUI.ApplyStateToUI(parameters.cardState, cardStatistics, monsterManager, heroManager, relicManager, saveManager, saveManager.GetMastery(parameters.cardState), true, false, null, null, null);
            cardUI.SetCardVisible(false);
            cardUI.EnableInteractivity(false);
            
            cardUI.transform.SetAsFirstSibling();
        }

        // This local shadows the timingData property and reads timing through AllGameManagers
        // instead.
        var timingData = AllGameManagers.Instance.OrNull()?.GetAllGameData().GetBalanceData().GetAnimationTimingData();
        var forgeTiming = saveManager.GetActiveTiming();
        var cardAnimDuration = timingData.cardPlayAnimationDuration;
        var cardForgeDelay = forgeTiming.cardShowDelayBeforeUpgrade;
        var cardShowDelayAfterUpgrade = forgeTiming.cardShowDelayAfterUpgrade;
        
        var tween = DOTween.Sequence();
        tween.timeScale = timeScale;
        
        // Set scale offset
        float scaleOffsetRange = cardUI.rectTransform.rect.width * 0.05f;
        // X uses its value from before the increment, Y its value after the wrap. Starting from
        // -1,-1: the first call offsets by (-1,-1) and X becomes 0; the second by (0,-1) and X
        // becomes 1; the third uses X as 1, wraps X to -1 and Y to 0, so its offset is (1,0).
        float scaleOffsetX     = scaleOffsetRange * lastForgedX;
        if (++lastForgedX > 1)
        {
            lastForgedX = -1;
            if (++lastForgedY > 1)
            {
                lastForgedY = -1;
            }
        }
        float scaleOffsetY = cardUI.rectTransform.rect.height * 0.05f * lastForgedY;

        // The card sits 40% of its height above the target, plus the 5%-of-size steps from the
        // offsets.
        float topOffsetDist = cardUI.rectTransform.rect.height * 0.4f;

        Vector3 target = parameters.targetLocation;
        Vector3 desired = new Vector3(target.x + scaleOffsetX, target.y + topOffsetDist + scaleOffsetY, target.z);
        // The offset point is in world space; converting it through the parent lets localPosition
        // be set directly.
        Vector3 localPos = cardUI.transform.parent.InverseTransformPoint(desired);
        cardUI.transform.localPosition = localPos;

        cardUI.ResetEnhanceFX();
        cardUI.SetCardVisible(true);
        
        // Grows from the current scale to 1 with an overshoot; spawned cards start at 0.
        tween.Append(cardUI.transform.DOScale(1f, cardAnimDuration).SetEase(Ease.OutBack));
        
        tween.AppendInterval(cardForgeDelay);
        tween.Append(cardUI.DoUpgradeSequence(parameters.cardStateAfterUpgrade, out float upgradeAnimDuration, cardStatistics, saveManager, monsterManager, heroManager, relicManager, true));

        tween.AppendCallback(delegate
        {
            cardUI.ShowEnhanceFX();
        });
        
        tween.AppendInterval(cardShowDelayAfterUpgrade);
        
        // Here effectDelay is used only as the discard's delay.
        tween.Append(cardUI.AnimateDiscard(parameters.targetLocation, parameters.effectDelay));
        tween.AppendCallback(delegate
        {
            cardUI.ResetEnhanceFX();
            // Cards that were passed in stay where the discard left them.
            if (parameters.NewCardCreated())
            {
                DespawnCardUI(cardUI);
            }
        });
    }

    /// <summary>
    /// Called from the entry sequence's OnComplete; this == null catches an animator that Unity has
    /// destroyed.
    /// </summary>
    private void MoveToTargetLocation(CardAnimationParameters animationParameters, CardUI cardUI, float originalDelay)
    {
        if (this == null || cardUI == null) return;

        Vector3 targetLocation = animationParameters.targetLocation;
        Vector3 targetRotation = animationParameters.targetRotation;
        float targetScale = animationParameters.targetScale;

        if (animationParameters.transformRetrieval != null)
        {
            var transformData = animationParameters.transformRetrieval();
            targetLocation = transformData.position;
            targetRotation = transformData.rotation;
            targetScale    = transformData.scale;
        }

        // The movement tween is tracked with the sequences, so it is pruned and killed like them.
        var tween = cardUI.AnimateMovement(targetLocation, targetRotation, targetScale, originalDelay);
        AddTweenToList(ref animationSequences, tween);
    }

    /// <summary>
    /// Returns the midpoint of one edge of this rect in world space, with z set to 0.
    /// </summary>
    private Vector3 GetStartPosition(Side side)
    {
        if (!rectTransform)
        {
            rectTransform = GetComponent<RectTransform>();
        }

        // World corners come in the order bottom-left, top-left, top-right, bottom-right, so
        // indices 0 and 2 are opposite corners.
        var corners = new Vector3[4];
        rectTransform.GetWorldCorners(corners);

        var bottomLeft = corners[0];
        var topRight = corners[2];
        var center = (bottomLeft + topRight) / 2;

        switch (side)
        {
            case Side.Bottom:
                return new Vector3(center.x, bottomLeft.y);
            case Side.Top:
                return new Vector3(center.x, topRight.y);
            case Side.Left:
                return new Vector3(bottomLeft.x, center.y);
            case Side.Right:
                return new Vector3(topRight.x, center.y);
            default:
                return new Vector3();
        }
    }

    /// <summary>
    /// In preview mode all three upgrade-queue methods do nothing.
    /// </summary>
    private void ClearRecentCardUpgrades()
    {
        if (saveManager.PreviewMode)
            return;

        recentCardUpgrades.Clear();
    }

    /// <summary>
    /// Stores the card's upgraded state without the new upgrade as the starting state, and keeps
    /// the new upgrade separately; playback applies it on top later.
    /// </summary>
    private void AddRecentCardUpgrade(CardUpgradeAnimationInfo animationInfo)
    {
        if (saveManager.PreviewMode)
            return;

        // Store the state before we applied the upgrade, make a fake state with the upgraded cards, then apply all upgrades to that one card that was acquired
        var cardStateAfter = CardManager.GetUpgradedCardState(saveManager.GetAllGameData().FindCardData(animationInfo.cardStateBefore.GetCardDataID()), animationInfo.cardStateBefore, null, saveManager, saveManager.GetAllGameData(), false);

        // A fresh CardUpgradeState, set up from the given upgrade, is stored instead of the object
        // passed in.
        var recentUpgrade = new CardUpgradeState();
        recentUpgrade.Setup(animationInfo.cardUpgrade);

        var newAnimInfo = new CardUpgradeAnimationInfo(cardStateAfter, recentUpgrade, animationInfo.sourcePile, animationInfo.targetPile, animationInfo.cardUpgradedIndex, animationInfo.totalCardsUpgraded);
        newAnimInfo.transformRetrieval = animationInfo.transformRetrieval;

        recentCardUpgrades.Add(newAnimInfo);
    }

    /// <summary>
    /// Builds the chain backwards so that each card's completion callback starts the next card.
    /// With A, B and C queued: C's callback is the caller's, B's callback plays C, A's plays B, and
    /// A starts at once. An empty queue invokes the callback straight away.
    /// </summary>
    private void PlayRecentCardUpgradeAnimations(Action animCompleteCallback = null, HandUI handUI = null)
    {
        if (saveManager.PreviewMode)
            return;

        // Nothing to show? Ignore
        if (recentCardUpgrades.Count == 0)
        {
            animCompleteCallback?.Invoke();
            return;
        }
        
        // Holds the action that the card built in the current iteration will run on completion.
        var runningCallback = animCompleteCallback;

        // Play in reverse for each card added so they don't overlap animations
        for (int i = recentCardUpgrades.Count-1; i >= 0;  i--)
        {
            var recentUpgradeInfo = recentCardUpgrades[i];
            // The starting state plus the queued upgrade gives the state the showcase upgrades to.
            var cardStateAfter = CardManager.GetUpgradedCardState(saveManager.GetAllGameData().FindCardData(recentUpgradeInfo.cardStateBefore.GetCardDataID()), recentUpgradeInfo.cardStateBefore, recentUpgradeInfo.cardUpgrade, saveManager, saveManager.GetAllGameData(), false);
            var parameters = CardAnimationParameters.FromCardState(recentUpgradeInfo.cardStateBefore, handUI, Vector3.zero, Vector3.zero);
            
            parameters.cardStateAfterUpgrade = cardStateAfter;
            parameters.animCompleteCallback = runningCallback;
            parameters.sourcePile = recentUpgradeInfo.sourcePile;
            // Screen-space pile location; it is replaced at move time when transformRetrieval is
            // set.
            parameters.targetLocation = GetPileLocation(recentUpgradeInfo.targetPile);
            parameters.transformRetrieval = recentUpgradeInfo.transformRetrieval;
            parameters.currentCardIndex = recentUpgradeInfo.cardUpgradedIndex;
            parameters.maxCardsToShowcase = recentUpgradeInfo.totalCardsUpgraded;
            
            // With no target pile, the card stays in the showcase and makes no final move.
            if (recentUpgradeInfo.targetPile == CardPile.None)
            {
                parameters.moveToTargetLocation = false;
            }

            if (i > 0)
            {
                // parameters is declared inside the loop, so each lambda keeps its own card's
                // values.
                runningCallback = delegate
                {
                    PlayCardMovementAnimation(parameters);
                };
            }
            else
            {
                PlayCardMovementAnimation(parameters);
            }
        }

        // Cleared once every animation has been started or chained; the chain already holds its
        // own parameters.
        recentCardUpgrades.Clear();
    }

    /// <summary>
    /// Both deck piles map to the draw pile. Any other pile, or a missing GameScreen, gives the
    /// origin.
    /// </summary>
    private Vector3 GetPileLocation(CardPile cardPile, bool useScreenSpace = true)
    {
        Vector3 location = Vector3.zero;

        switch(cardPile)
        {
            case CardPile.DeckPile:
            case CardPile.DeckPileTop:
                if(gameScreen != null)
                {
                    location = gameScreen.GetDrawPileLocation(useScreenSpace);
                }
                break;

            case CardPile.DiscardPile:
                if(gameScreen != null)
                {
                    location = gameScreen.GetDiscardPileLocation(useScreenSpace);
                }
                break;

            case CardPile.ExhaustedPile:
                if(gameScreen != null)
                {
                    location = gameScreen.GetConsumePileLocation(useScreenSpace);
                }
                break;

            case CardPile.EatenPile:
                if(gameScreen != null)
                {
                    location = gameScreen.GetEatenPileLocation(useScreenSpace);
                }
                break;
        }

        return location;
    }

    #region IClient

    /// <summary>
    /// Tries each manager field against the new provider.
    /// </summary>
    public void NewProviderAvailable(IProvider newProvider)
    {
        DepInjector.MapProvider(newProvider, ref screenManager);

        DepInjector.MapProvider(newProvider, ref heroManager);
        DepInjector.MapProvider(newProvider, ref relicManager);
        DepInjector.MapProvider(newProvider, ref saveManager);
        DepInjector.MapProvider(newProvider, ref monsterManager);
        DepInjector.MapProvider(newProvider, ref soundManager);
        DepInjector.MapProvider(newProvider, ref gameScreen);
        DepInjector.MapProvider(newProvider, ref cardStatistics);
        DepInjector.MapProvider(newProvider, ref combatManager);
        DepInjector.MapProvider(newProvider, ref floatingRewardManager);
        // The FX pools are set up only when this call maps the VFX manager; the four played-card
        // pools are sized by the maximum hand size.
        if (DepInjector.MapProvider(newProvider, ref gameVfxManager))
        {
            gameVfxManager.SetupVfxPool(cardPlayedFX.gameObject, null, (uint)balanceData.GetMaxHandSize(), 2);
            gameVfxManager.SetupVfxPool(spellPlayedFX.gameObject, null, (uint)balanceData.GetMaxHandSize(), 2);
            gameVfxManager.SetupVfxPool(cardWithExhaustPlayedFX.gameObject, null, (uint)balanceData.GetMaxHandSize(), 2);
            gameVfxManager.SetupVfxPool(cardWithEphemeralPlayedFX.gameObject, null, (uint)balanceData.GetMaxHandSize(), 2);
            gameVfxManager.SetupVfxPool(cardWithPurgePlayedFX.gameObject, null, 3, 2);
            gameVfxManager.SetupVfxPool(cardRevealFX.gameObject, null, 5, 2);
            gameVfxManager.SetupVfxPool(cardFreezeFX.gameObject, null, 3, 2);
            gameVfxManager.SetupVfxPool(cardEnhanceFX.gameObject, null, 3, 2);
            gameVfxManager.SetupVfxPool(cardReformFX.gameObject, null, 3, 2);
        }
    }

    public void NewProviderFullyInstalled(IProvider newProvider)
    {
    }


    /// <summary>
    /// Reverses the mappings made in NewProviderAvailable.
    /// </summary>
    public void ProviderRemoved(IProvider removeProvider)
    {
        DepInjector.UnmapProvider(removeProvider, ref screenManager);
        
        DepInjector.UnmapProvider(removeProvider, ref heroManager);
        DepInjector.UnmapProvider(removeProvider, ref relicManager);
        DepInjector.UnmapProvider(removeProvider, ref saveManager);
        DepInjector.UnmapProvider(removeProvider, ref monsterManager);
        DepInjector.UnmapProvider(removeProvider, ref soundManager);
        DepInjector.UnmapProvider(removeProvider, ref gameScreen);
        DepInjector.UnmapProvider(removeProvider, ref cardStatistics);
        DepInjector.UnmapProvider(removeProvider, ref floatingRewardManager);
        DepInjector.UnmapProvider(removeProvider, ref gameVfxManager);
        DepInjector.UnmapProvider(removeProvider, ref combatManager);
    }

    #endregion

    /// <summary>
    /// Set in Start and cleared in OnDestroy; the static helpers go through it.
    /// </summary>
    private static CardAnimator instance = null;
}
