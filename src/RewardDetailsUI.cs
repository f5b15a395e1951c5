/*
 * Shows a preview of a single reward inside a scalable container by choosing one of several
 * serialized sub-views: a card, a relic, an upgrade, a mutator, a sin relic or a generic icon.
 * Each public entry point activates the object and calls Reset. It then routes through
 * ShowCard/ShowCardState or ShowRelic, which hide the sub-views again, show the chosen one and
 * record its transform in FloatingRewardRoot. Auto-shown relic tooltips are delayed by a coroutine
 * on a global behaviour, and the blocked flag is re-checked around that delay. DOTween scale
 * tweens on the container drive the entrance (joined into a caller's sequence) and the exit
 * (AnimateOut), and Clear and OnDestroy kill them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

public sealed class RewardDetailsUI : MonoBehaviour, IDataView<GrantableRewardData>, IDataViewBase, IDataView<RewardDetailsUI.RewardPreviewData>
{
  [SerializeField]
  private Transform _rewardContainer;
  [SerializeField]
  private RelicInfoUI relicUI;
  [SerializeField]
  private RelicInfoUI upgradeUI;
  [SerializeField]
  private RelicInfoUI sinRelicUI;
  [SerializeField]
  private RelicInfoUI mutatorUI;
  [SerializeField]
  private CardUI cardUI;
  [SerializeField]
  private RewardIconUI genericRewardUI;
  [SerializeField]
  private CardTooltipContainer autoShowTooltipContainer;
  [SerializeField]
  private CardTooltipContainer.LoreTooltipSetting loreTooltipSetting;
  /// <summary>
  /// When true, ShowCardState renders the card in the Locked UI state instead of Screen. It is
  /// stored inverted by MarkUnlocked.
  /// </summary>
  private bool locked;
  /// <summary>
  /// Suppresses automatic tooltips. It is folded into autoShowTooltips, checked in ShowRelic and
  /// ShowTooltips, and checked before and after the coroutine's frame delay.
  /// </summary>
  private bool mTooltipsAreBlocked;
  /// <summary>
  /// Exit sequence built by AnimateOut. It is killed before a new one is built, and on Clear and
  /// destroy.
  /// </summary>
  private Sequence sequence;
  /// <summary>
  /// Handle to a coroutine started on LansaLix.GlobalMonoBehavior.Inst rather than on this object,
  /// so it has to be stopped explicitly. It is null when no delayed tooltip is pending.
  /// </summary>
  private Coroutine delayedTooltipsCoroutine;

  public GrantableRewardData RewardData { get; private set; }

  /// <summary>
  /// Transform of the visual currently shown: the card, the relic icon root or the generic icon. It
  /// is null after Reset or Clear, or when the shown view has no icon.
  /// </summary>
  public Transform FloatingRewardRoot { get; private set; }

  public Transform RewardContainer => this._rewardContainer;

  /// <summary>
  /// Set only by the RewardPreviewData overload; Reset and Clear put it back to None.
  /// </summary>
  public StoryChoiceData.PreviewType PreviewType { get; private set; }

  /// <summary>
  /// Kills this view's sequence and any tweens targeting the container so none keep running against
  /// a destroyed transform.
  /// </summary>
  private void OnDestroy()
  {
    this.sequence?.Kill();
    this.RewardContainer.DOKill();
  }

  /// <summary>
  /// Unlike Reset, this also drops RewardData and deactivates the whole object.
  /// </summary>
  public void Clear()
  {
    this.RewardData = null;
    this.gameObject.SetActive(false);
    this.FloatingRewardRoot = null;
    this.PreviewType = StoryChoiceData.PreviewType.None;
    this.sequence?.Kill();
    this.RewardContainer.DOKill();
    this.Reset();
  }

  /// <summary>
  /// Stored inverted and read only when a card is next shown, so it does not restyle a card already
  /// on screen.
  /// </summary>
  public void MarkUnlocked(bool unlocked) => this.locked = !unlocked;

  public void SetTooltipSide(TooltipSide side)
  {
    if (this.cardUI != null)
      this.cardUI.SetTooltipSide(side);
    if (this.relicUI != null)
      this.relicUI.SetTooltipSide(side);
    if (this.genericRewardUI != null)
      this.genericRewardUI.SetTooltipSide(side);
    if (this.mutatorUI != null)
      this.mutatorUI.SetTooltipSide(side);
    if (this.sinRelicUI == null)
      return;
    this.sinRelicUI.SetTooltipSide(side);
  }

  /// <summary>
  /// The first match wins: a CardRewardData goes to cardUI, a RelicRewardData goes to relicUI, and
  /// anything else goes to the generic icon. Index 0 puts tooltips on the left and any other index
  /// puts them on the right, so index 1 gives Right. Auto-tooltips are never requested on this
  /// path.
  /// </summary>
  public void Set(GrantableRewardData data, int index = 0)
  {
    if (data == null)
    {
      this.Clear();
      return;
    }
    this.RewardData = data;
    this.gameObject.SetActive(true);
    this.Reset();
    TooltipSide tooltipSide = index == 0 ? TooltipSide.Left : TooltipSide.Right;
    if (this.cardUI != null && data is CardRewardData cardRewardData)
    {
      // The relic manager may come back null; ShowCard then skips applying relic modifiers.
      RelicManager relicManager = AllGameManagers.Instance.OrNull().GetRelicManager();
      this.ShowCard(cardRewardData.GetCardData(), data.saveManager, relicManager, false, new TooltipSide?(tooltipSide));
      return;
    }
    if (this.relicUI != null && data is RelicRewardData relicRewardData)
    {
      this.ShowRelic(this.relicUI, relicRewardData.GetRelicData(), false, new TooltipSide?(tooltipSide));
      return;
    }
    if (this.genericRewardUI == null)
      return;
    this.genericRewardUI.Set(data, 0);
    // If the icon view has no Image, FloatingRewardRoot stays null.
    this.FloatingRewardRoot = this.genericRewardUI.Icon?.transform;
  }

  /// <summary>
  /// Resolves dataKey by name against the game data according to previewType, shows the result and
  /// marks it discovered in the metagame save. RewardData is left as it was.
  /// </summary>
  public void Set(RewardDetailsUI.RewardPreviewData data, int index = 0)
  {
    if (data == null)
    {
      this.Clear();
      return;
    }
    this.gameObject.SetActive(true);
    this.Reset();
    TooltipSide tooltipSide = index == 0 ? TooltipSide.Left : TooltipSide.Right;
    this.PreviewType = data.previewType;
    // Auto-tooltips are requested only when a tooltip container exists and tooltips are not
    // blocked.
    bool autoShowTooltips = this.autoShowTooltipContainer != null && !this.mTooltipsAreBlocked;
    switch (data.previewType)
    {
      case StoryChoiceData.PreviewType.Card:
        CardData cardData = data.saveManager.GetAllGameData().FindCardDataByName(data.dataKey);
        this.ShowCard(cardData, data.saveManager, data.relicManager, autoShowTooltips, new TooltipSide?(tooltipSide));
        data.saveManager.GetMetagameSave().MarkCardDiscovered(cardData);
        break;
      case StoryChoiceData.PreviewType.Relic:
        // Falls back to the endless mutator lookup when no collectable relic has this name; either
        // way the result is shown in relicUI.
        RelicData relicData = data.saveManager.GetAllGameData().FindCollectableRelicDataByName(data.dataKey);
        if ((object) relicData == null)
          relicData = data.saveManager.GetAllGameData().FindEndlessMutatorDataByName(data.dataKey);
        this.ShowRelic(this.relicUI, relicData, autoShowTooltips, new TooltipSide?(tooltipSide));
        data.saveManager.GetMetagameSave().MarkRelicDiscovered(relicData);
        break;
      case StoryChoiceData.PreviewType.Upgrade:
        RelicData enhancerData = data.saveManager.GetAllGameData().FindEnhancerDataByName(data.dataKey);
        this.ShowRelic(this.upgradeUI, enhancerData, autoShowTooltips, new TooltipSide?(tooltipSide));
        data.saveManager.GetMetagameSave().MarkRelicDiscovered(enhancerData);
        break;
      // Only continues for a relic reward flagged UseCachedCard. It gathers upgrades in order: the
      // cached card's permanent upgrades, then its temporary ones, then each relic effect's
      // card-upgrade parameter. For example, 1 permanent and 1 temporary upgrade plus a relic with
      // 2 effects, one of which carries an upgrade, gives 3 upgrades applied to a fresh card. On
      // any early break the sub-views stay hidden from Reset.
      case StoryChoiceData.PreviewType.DelayedEnhanceReward:
        RelicRewardData relicReward = data.saveManager.GetAllGameData().FindRewardDataByName(data.dataKey) as RelicRewardData;
        if ((object) relicReward == null || !relicReward.UseCachedCard)
          break;
        CardState cachedCardState = data.saveManager.GetEventCachedCardState();
        CardData cachedCardData = data.saveManager.GetAllGameData().FindCardData(cachedCardState.GetCardDataID());
        List<CardUpgradeData> cardUpgradeDatas = new List<CardUpgradeData>();
        if (cachedCardData == null)
          break;
        foreach (CardUpgradeState cardUpgrade in cachedCardState.GetCardStateModifiers().GetCardUpgrades())
          cardUpgradeDatas.Add(cardUpgrade.GetSourceCardUpgradeData());
        foreach (CardUpgradeState cardUpgrade in cachedCardState.GetTemporaryCardStateModifiers().GetCardUpgrades())
          cardUpgradeDatas.Add(cardUpgrade.GetSourceCardUpgradeData());
        foreach (RelicEffectData effect in relicReward.GetRelicData().GetEffects())
        {
          CardUpgradeData paramCardUpgradeData = effect.GetParamCardUpgradeData();
          if (paramCardUpgradeData != null)
            cardUpgradeDatas.Add(paramCardUpgradeData);
        }
        this.ShowUpgradedCard(data.saveManager, data.relicManager, cardUpgradeDatas, cachedCardData, null, autoShowTooltips, new TooltipSide?(tooltipSide));
        break;
      // The two reward types are tested independently. A cached-card reward copies the card's
      // existing permanent upgrades first and then adds its single upgrade. A build-card reward
      // shows the built card with its upgrade list and marks it discovered.
      case StoryChoiceData.PreviewType.Reward:
        GrantableRewardData rewardData = data.saveManager.GetAllGameData().FindRewardDataByName(data.dataKey);
        if (rewardData is GrantUpgradedCachedCardRewardData cachedCardReward)
        {
          CardStateModifiers startingModifiers = cachedCardReward.GetCardState(data.saveManager).GetCardStateModifiers();
          List<CardUpgradeData> upgrades = new List<CardUpgradeData>();
          upgrades.Add(cachedCardReward.GetCardUpgradeData());
          this.ShowUpgradedCard(data.saveManager, data.relicManager, upgrades, cachedCardReward.GetCardData(data.saveManager), startingModifiers, autoShowTooltips, new TooltipSide?(tooltipSide));
        }
        if (!(rewardData is BuildCardRewardData buildCardReward))
          break;
        CardData builtCardData = buildCardReward.GetCardData();
        this.ShowUpgradedCard(data.saveManager, data.relicManager, buildCardReward.GetUpgradeDatas(data.saveManager), builtCardData, null, autoShowTooltips, new TooltipSide?(tooltipSide));
        data.saveManager.GetMetagameSave().MarkCardDiscovered(builtCardData);
        break;
    }
  }

  /// <summary>
  /// The card takes precedence when both are given. The relic view is picked by type: MutatorData
  /// goes to mutatorUI, SinsData goes to sinRelicUI and anything else goes to relicUI. No tooltip
  /// side is passed and no tooltips are auto-shown. Discovery is marked through saveManager itself.
  /// </summary>
  public void SetCardOrRelic(CardData cardData, RelicData relicData, SaveManager saveManager)
  {
    if (cardData == null && relicData == null)
    {
      this.Clear();
      return;
    }
    this.gameObject.SetActive(true);
    this.Reset();
    if (cardData != null)
    {
      RelicManager relicManager = AllGameManagers.Instance.OrNull().GetRelicManager();
      this.ShowCard(cardData, saveManager, relicManager, false, new TooltipSide?());
      saveManager.MarkCardDiscovered(cardData);
    }
    else
    {
      if (relicData == null)
        return;
      this.ShowRelic(relicData is MutatorData ? this.mutatorUI : (relicData is SinsData ? this.sinRelicUI : this.relicUI), relicData, false, new TooltipSide?());
      saveManager.MarkRelicDiscovered(relicData);
    }
  }

  /// <summary>
  /// Displays the given state as it is: no relic manager is passed and no relic modifiers are
  /// applied.
  /// </summary>
  public void SetCardState(CardState cardState, SaveManager saveManager)
  {
    if (cardState == null)
    {
      this.Clear();
      return;
    }
    this.gameObject.SetActive(true);
    this.Reset();
    this.ShowCardState(cardState, saveManager, null, false, new TooltipSide?());
  }

  /// <summary>
  /// Blocking hides the current tooltips immediately. Unblocking only affects later shows and does
  /// not bring tooltips back.
  /// </summary>
  public void SetTooltipsAreBlocked(bool tooltipsAreBlocked)
  {
    if (tooltipsAreBlocked)
      this.HideTooltips();
    this.mTooltipsAreBlocked = tooltipsAreBlocked;
  }

  public void HideTooltips()
  {
    this.autoShowTooltipContainer?.DisableTooltips();
    this.cardUI?.ResetFocus();
  }

  /// <summary>
  /// Forces a persistent tooltip on the relic view only while it is locally active.
  /// </summary>
  public void ForceRelicTooltips()
  {
    if (this.relicUI == null || !this.relicUI.gameObject.activeSelf)
      return;
    UIElementTooltipManager.ForceTooltipSignal.Dispatch(this.relicUI, UIElementTooltipManager.ForcedDuration.Persistent);
  }

  public void HideRelicTooltips()
  {
    if (this.relicUI == null || !this.relicUI.gameObject.activeSelf)
      return;
    UIElementTooltipManager.HideForcedTooltipTooltipSignal.Dispatch(this.relicUI);
  }

  /// <summary>
  /// Hides the sub-views, releases the container's tooltip UIs and cancels a pending delayed
  /// tooltip. RewardData and the object's own active state are left untouched.
  /// </summary>
  public void Reset()
  {
    this.relicUI.OrNull()?.gameObject.SetActive(false);
    this.mutatorUI.OrNull()?.gameObject.SetActive(false);
    this.sinRelicUI.OrNull()?.gameObject.SetActive(false);
    this.cardUI.OrNull()?.SetCardVisibleAndInteractable(false, null);
    this.genericRewardUI.OrNull()?.gameObject.SetActive(false);
    this.autoShowTooltipContainer.OrNull()?.ClearAndReleaseTooltipUIs();
    this.FloatingRewardRoot = null;
    this.PreviewType = StoryChoiceData.PreviewType.None;
    this.KillShowTooltipsCoroutine();
  }

  /// <summary>
  /// Same reset-then-focus pair that ShowCardState uses when auto-showing card tooltips.
  /// </summary>
  public void ShowCardUITooltip()
  {
    this.cardUI.ResetFocus();
    this.cardUI.SetFocus(null, true, this.loreTooltipSetting, true, null);
  }

  public void HideCardUITooltip() => this.cardUI.ResetFocus();

  /// <summary>
  /// Builds a fresh CardState and applies relic modifiers when a manager exists. Null card data
  /// shows nothing, leaving the views as Reset left them.
  /// </summary>
  private void ShowCard(CardData cardData, SaveManager saveManager, RelicManager relicManager, bool autoShowTooltips = false, TooltipSide? tooltipSide = null)
  {
    if (cardData == null)
      return;
    CardState cardState = new CardState(cardData, saveManager, true, false);
    relicManager.OrNull()?.ApplyCardStateModifiers(cardState, true);
    this.ShowCardState(cardState, saveManager, relicManager, autoShowTooltips, tooltipSide);
  }

  /// <summary>
  /// Needs cardUI to be assigned. Mastery falls back to None when saveManager is null. Card
  /// tooltips are shown through cardUI focus rather than through the tooltip container, so the
  /// blocked flag only applies here through the caller's autoShowTooltips.
  /// </summary>
  private void ShowCardState(CardState cardState, SaveManager saveManager, RelicManager relicManager, bool autoShowTooltips, TooltipSide? tooltipSide)
  {
    this.ResetUIs();
    this.cardUI.gameObject.SetActive(true);
    this.cardUI.SetCardVisibleAndInteractable(true, null);
    this.cardUI.ApplyStateToUI(new CardUI.StateParams()
    {
      uiState = this.locked ? CardUI.CardUIState.Locked : CardUI.CardUIState.Screen,
      cardState = cardState,
      masteryType = saveManager.OrNull()?.GetMastery(cardState) ?? CardUI.MasteryType.None,
      saveManager = saveManager,
      relicManager = relicManager
    });
    this.FloatingRewardRoot = this.cardUI.transform;
    if (tooltipSide.HasValue)
      this.cardUI.SetTooltipSide(tooltipSide.Value);
    if (!autoShowTooltips)
      return;
    this.cardUI.ResetFocus();
    this.cardUI.SetFocus(null, true, this.loreTooltipSetting, true, null);
  }

  /// <summary>
  /// relicInfoUI must be assigned whenever relicData is not null. FloatingRewardRoot stays null
  /// when the view has no IconRoot. Tooltips are generated with lore and then handed to the delayed
  /// coroutine.
  /// </summary>
  private void ShowRelic(RelicInfoUI relicInfoUI, RelicData relicData, bool autoShowTooltips = false, TooltipSide? tooltipSide = null)
  {
    if (relicData == null)
      return;
    this.ResetUIs();
    relicInfoUI.gameObject.SetActive(true);
    RelicState relicState = new RelicState(relicData);
    relicInfoUI.Set(relicState, 0);
    if (relicInfoUI.IconRoot != null)
      this.FloatingRewardRoot = relicInfoUI.IconRoot.transform;
    if (!autoShowTooltips || this.autoShowTooltipContainer == null || this.mTooltipsAreBlocked)
      return;
    if (tooltipSide.HasValue)
      this.autoShowTooltipContainer.SetSide(tooltipSide.Value);
    List<TooltipContent> tooltips = new List<TooltipContent>();
    TooltipGenerator.GetRelicTooltips(tooltips, relicState, StatusEffectManager.Instance, StatusEffectManager.Instance.GetRelicManager(), TooltipGenerator.OptionalFlags.Lore, null);
    this.ShowTooltips(tooltips);
  }

  /// <summary>
  /// Restarting cancels any earlier pending list, so only the latest tooltips appear.
  /// </summary>
  private void ShowTooltips(List<TooltipContent> tooltips)
  {
    if (this.mTooltipsAreBlocked)
      return;
    this.KillShowTooltipsCoroutine();
    this.delayedTooltipsCoroutine = LansaLix.GlobalMonoBehavior.Inst.StartCoroutine(this.ShowTooltipsCoroutine(tooltips));
  }

  private void KillShowTooltipsCoroutine()
  {
    if (this.delayedTooltipsCoroutine == null)
      return;
    LansaLix.GlobalMonoBehavior.Inst.StopCoroutine(this.delayedTooltipsCoroutine);
    this.delayedTooltipsCoroutine = null;
  }

  /// <summary>
  /// Waits two end-of-frame yields before showing. The second block check means that blocking
  /// during the wait cancels the show.
  /// </summary>
  private IEnumerator ShowTooltipsCoroutine(List<TooltipContent> tooltips)
  {
    if (this.mTooltipsAreBlocked)
      yield break;
    yield return new WaitForEndOfFrame();
    yield return new WaitForEndOfFrame();
    if (this.mTooltipsAreBlocked)
      yield break;
    this.autoShowTooltipContainer.ShowNewTooltips(tooltips);
    this.delayedTooltipsCoroutine = null;
  }

  /// <summary>
  /// Unlike Reset, this also hides upgradeUI and deactivates cardUI's GameObject, but it leaves
  /// tooltips and FloatingRewardRoot alone.
  /// </summary>
  private void ResetUIs()
  {
    if (this.relicUI != null)
      this.relicUI.gameObject.SetActive(false);
    if (this.upgradeUI != null)
      this.upgradeUI.gameObject.SetActive(false);
    if (this.sinRelicUI != null)
      this.sinRelicUI.gameObject.SetActive(false);
    if (this.mutatorUI != null)
      this.mutatorUI.gameObject.SetActive(false);
    if (this.cardUI != null)
      this.cardUI.gameObject.SetActive(false);
    if (this.genericRewardUI == null)
      return;
    this.genericRewardUI.gameObject.SetActive(false);
  }

  /// <summary>
  /// Order matters: relic modifiers first, then the permanent upgrades copied from
  /// startingModifiers, then each listed upgrade in list order. An empty list shows the base card
  /// with modifiers only, and a null list or null card shows nothing.
  /// </summary>
  private void ShowUpgradedCard(SaveManager saveManager, RelicManager relicManager, List<CardUpgradeData> cardUpgradeDatas, CardData cardData, CardStateModifiers startingModifiers = null, bool autoShowTooltips = false, TooltipSide? tooltipSide = null)
  {
    if (cardUpgradeDatas == null || cardData == null)
      return;
    CardState cardState = new CardState(cardData, saveManager, false, false);
    relicManager.OrNull()?.ApplyCardStateModifiers(cardState, true);
    if (startingModifiers != null)
      cardState.CopyPermanentUpgrades(startingModifiers, saveManager.GetAllGameData(), saveManager, null);
    foreach (CardUpgradeData cardUpgradeData in cardUpgradeDatas)
    {
      CardUpgradeState cardUpgradeState = new CardUpgradeState();
      cardUpgradeState.Setup(cardUpgradeData, false, false);
      cardState.ApplyPermanentUpgrade(cardUpgradeState, saveManager, true, null);
    }
    this.ShowCardState(cardState, saveManager, relicManager, autoShowTooltips, tooltipSide);
  }

  public void SetStatusEffectManager(StatusEffectManager statusEffectManager)
  {
    this.relicUI.OrNull()?.SetStatusEffectManager(statusEffectManager);
    this.mutatorUI.OrNull()?.SetStatusEffectManager(statusEffectManager);
    this.sinRelicUI.OrNull()?.SetStatusEffectManager(statusEffectManager);
  }

  /// <summary>
  /// Does nothing when no card view is assigned.
  /// </summary>
  public void ToggleInteractivity(bool interactive) => this.cardUI.OrNull()?.EnableInteractivity(interactive);

  /// <summary>
  /// Zeroes the container's x and y scale, then scales it to 1 with OutBack, joined so it runs
  /// alongside the caller's other tweens. The caller owns the sequence. Each update forces a
  /// curved-text redraw.
  /// </summary>
  public void JoinTweenInToSequence(Sequence sequence, float duration = 0.5f)
  {
    GameObjectUtil.SetScale(this.RewardContainer, 0.0f, 0.0f, float.NaN);
    Tween scaleTween = this.RewardContainer.DOScale(1f, duration).SetEase(Ease.OutBack);
    sequence.Join(scaleTween);
    scaleTween.OnUpdate(() => this.ForceCurvedTextRedraw());
  }

  /// <summary>
  /// Redraws only the first active view in the order card, relic, mutator, sin relic.
  /// </summary>
  private void ForceCurvedTextRedraw()
  {
    if (this.cardUI && this.cardUI.gameObject.activeSelf)
      this.cardUI.ForceCurvedTextRedraw();
    else if (this.relicUI && this.relicUI.gameObject.activeSelf)
      this.relicUI.ForceCurvedTextRedraw();
    else if (this.mutatorUI && this.mutatorUI.gameObject.activeSelf)
    {
      this.mutatorUI.ForceCurvedTextRedraw();
    }
    else
    {
      if (!this.sinRelicUI || !this.sinRelicUI.gameObject.activeSelf)
        return;
      this.sinRelicUI.ForceCurvedTextRedraw();
    }
  }

  /// <summary>
  /// With a reward that needs player input, after the delay the container grows to 1.75 over 0.5s,
  /// the callback fires, and it then shrinks to 0 over 0.25s, so a delay of 0 ends at 0.75s.
  /// Otherwise the callback fires right after the delay and the shrink takes 0.5s. In both cases
  /// the callback runs before the container vanishes, and z scale stays 1.
  /// </summary>
  public void AnimateOut(float delay = 0.0f, Action callback = null)
  {
    this.RewardContainer.DOKill();
    this.sequence?.Kill();
    this.sequence = DOTween.Sequence();
    this.sequence.AppendInterval(delay);
    if (this.RewardData != null && this.RewardData.RequiresPlayerInput)
    {
      this.sequence.Append(this.RewardContainer.DOScale(new Vector3(1.75f, 1.75f, 1f), 0.5f).SetEase(Ease.InQuad));
      this.sequence.AppendCallback(() => callback?.Invoke());
      this.sequence.Append(this.RewardContainer.DOScale(new Vector3(0.0f, 0.0f, 1f), 0.25f).SetEase(Ease.InCubic));
    }
    else
    {
      this.sequence.AppendCallback(() => callback?.Invoke());
      this.sequence.Append(this.RewardContainer.DOScale(new Vector3(0.0f, 0.0f, 1f), 0.5f).SetEase(Ease.InQuad));
    }
  }

  /// <summary>
  /// Lookup key plus the managers that Set needs to resolve and show it. The parameterless
  /// constructor leaves every field at its default.
  /// </summary>
  public class RewardPreviewData
  {
    public StoryChoiceData.PreviewType previewType;
    public string dataKey;
    public SaveManager saveManager;
    public RelicManager relicManager;

    public RewardPreviewData()
    {
    }

    public RewardPreviewData(StoryChoiceData.RewardInfo rewardInfo, SaveManager setSaveManager, RelicManager setRelicManager)
    {
      this.previewType = rewardInfo.previewType;
      this.dataKey = rewardInfo.dataKey;
      this.saveManager = setSaveManager;
      this.relicManager = setRelicManager;
    }
  }
}
