/*
 * Shows one team's relics, or a list of mutators, as a grid of icon views and keeps that grid in
 * step with relic notifications. Both Set overloads and SetMutators replace the stored relics and
 * call Refresh. The list-based ones drop hidden entries first. Refresh builds icons for a prefix
 * of the list, pushes the status effect manager and condition labels into them, resizes the grid
 * constraint and updates visibility. Card statistics and the status effect, save and combat
 * managers arrive through setters. Stat increment signals then flow back to each icon. While the
 * placement phase runs, relics barred from that phase are skipped. Incoming floating relic rewards
 * are aimed at the next grid slot and animated there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

public class RelicCollectionUI : FloatingRewardReceiver, IRelicNotifications
{
    /// <summary>
    /// Only RelicAddedNotification calls whose team matches this value rebuild the display.
    /// </summary>
    [SerializeField]
    private Team.Type team;

    /// <summary>
    /// When true, the whole object is also deactivated while no relics are stored, on top of the
    /// SetVisible flag.
    /// </summary>
    [SerializeField]
    private bool hideWhenNoRelics;

    /// <summary>
    /// Optional object switched on when the stored relics list is empty and off otherwise.
    /// </summary>
    [SerializeField]
    private GameObject placeholderToShowWhenNoRelics;

    /// <summary>
    /// Icon views built by the last Refresh, one per displayed relic in display order; null until
    /// the first Refresh.
    /// </summary>
    protected List<RelicIconUI> relicIcons;
    protected GridLayoutGroup gridLayoutGroup;
    protected RectTransform rectTransform;
    private StatusEffectManager statusEffectManager;
    private CardStatistics cardStatistics;
    protected SaveManager saveManager;
    protected CombatManager combatManager;
    private Tween _relicIconTween;
    /// <summary>
    /// Constraint count read in Awake, before any Refresh lowers it, and kept as the upper bound
    /// for later refreshes.
    /// </summary>
    private int maxGridConstraint;
    
    [SerializeField]
    RewardType _rewardType = RewardType.Relic;
    public override RewardType rewardType { get { return _rewardType; } }

    private bool visible = true;
    /// <summary>
    /// Full set last passed in; it can be longer than what is displayed, since Refresh shows only a
    /// prefix of it.
    /// </summary>
    protected List<RelicState> relics = new List<RelicState>();

    public SelectablesCollection SelectablesCollection { protected get; set; }

    protected void Awake()
    {
        // Keeps a layout group that is already assigned and only looks one up on this object
        // otherwise.
        gridLayoutGroup = gridLayoutGroup ?? GetComponent<GridLayoutGroup>();
        if (gridLayoutGroup)
        {
            maxGridConstraint = gridLayoutGroup.constraintCount;
        }
    }

    protected void OnDestroy()
    {
        ClearRelics();

        // Removes the handler added in SetCardStatistics; the null-conditional call covers the
        // case where no statistics were ever set.
        cardStatistics.OrNull()?.RemoveOnStatIncrementedSignal(HandleStatIncrementedSignal);

        // Stops a running reward animation; its OnKill callback puts the icon back at full scale.
        _relicIconTween?.Kill();
    }

    public IGameUIComponent GetDefaultGameUISelectable()
    {
        // Returns null when the first icon is missing or inactive; later icons are not searched.
        return GetFirstVisibleRelic()?.SelectableUI;
    }

    protected virtual RelicIconUI GetFirstVisibleRelic()
    {
        RelicIconUI relicIconUI = relicIcons.GetValueOrDefault(0);

        if (relicIconUI && relicIconUI.gameObject.activeSelf)
        {
            return relicIconUI;
        }

        return null;
    }

    private bool TryFindRelicUI(RelicState relicState, out RelicIconUI value)
    {
        bool found = false;
        value = null;

        if (relicState != null && relicIcons != null)
        {
            foreach (RelicIconUI relicIconUI in relicIcons)
            {
                // Matches by reference, so two states made from the same relic data are told
                // apart.
                if (relicIconUI.GetRelicState() == relicState)
                {
                    value = relicIconUI;
                    found = true;
                    break;
                }
            }
        }

        return found;
    }

    public void RelicAddedNotification(IReadOnlyList<RelicState> setRelics, RelicState newRelic, Team.Type team)
    {
        if (this.team == team)
        {
            Set(setRelics);
            // Re-passes the current manager; SetStatusEffectManager refreshes again and reapplies
            // it, so Set is followed by a second Refresh.
            SetStatusEffectManager(statusEffectManager);
        }
    }

    public void RelicTriggeredNotification(RelicState relic, IRelicEffect triggeredEffect)
    {
        
    }

    public void RelicTriggerAttemptedNotification(RelicState relic, IRelicEffect triggeredEffect)
    {
        // Only this effect type shakes the icon; other effects, and relics that have no icon
        // shown, do nothing.
        if (triggeredEffect is RelicEffectBalatroBananaShake && TryFindRelicUI(relic, out var relicIconUI))
        {
            relicIconUI.DOShake();
        }
    }

    public void SetVisible(bool visible)
    {
        this.visible = visible;
        RefreshVisibility();
    }

    protected void RefreshVisibility()
    {
        // A null list makes the comparison false, so it counts as having no relics.
        bool relicsExist = relics?.Count > 0;

        // Example: with visible true, hideWhenNoRelics true and zero relics the object goes
        // inactive; with hideWhenNoRelics false it stays active whenever visible is true.
        gameObject.SetActive(visible && (!hideWhenNoRelics || relicsExist));

        if (placeholderToShowWhenNoRelics)
        {
            placeholderToShowWhenNoRelics.SetActive(!relicsExist);
        }
    }

    public void SetMutators(IReadOnlyList<MutatorState> mutators)
    {
        ClearRelics();

        foreach (MutatorState mutator in mutators)
        {
            // Mutator states go into the relic list, so they take the same display path as relics.
            relics.Add(mutator);
        }
        
        // Hidden entries are removed before Refresh, so they get no icon and count toward neither
        // visibility nor grid size.
        relics.RemoveAll(i => i.IsHidden);

        Refresh();
    }

    public void Set(IReadOnlyList<RelicState> setRelics)
    {
        ClearRelics();

        relics.AddRange(setRelics);

        relics.RemoveAll(i => i.IsHidden);

        Refresh();
    }

    public void Set(RelicData[] relicDatas)
    {
        ClearRelics();

        foreach (RelicData relicData in relicDatas)
        {
            // Null entries are skipped; unlike the list overload, hidden relics are not filtered
            // here.
            if (relicData != null)
            {
                relics.Add(new RelicState(relicData));
            }
        }

        Refresh();
    }

    protected virtual void ClearRelics()
    {
        // Only empties the stored list; the icons are rebuilt by the next Refresh.
        relics.Clear();
    }

    protected override void Refresh()
    {
        // Takes the first N relics, with N from GetAdjustedDisplayCount applied to the full count.
        List<RelicState> relicsToDisplay = relics.Take(GetAdjustedDisplayCount(relics.Count)).ToList();

        // Icons must exist before the manager and label passes below can reach them.
        relicIcons = GameObjectUtil.PopulateViewList<RelicState, RelicIconUI>(this, relicsToDisplay, true, SelectablesCollection);

        ApplyStatusEffectManagerToRelicIcons();
        RefreshConditionLabels();

        if (gridLayoutGroup)
        {
            // Example: with a cap of 5 read in Awake, 3 displayed relics set the constraint to 3
            // and 8 relics set it to 5.
            gridLayoutGroup.constraintCount = Mathf.Min(relicsToDisplay.Count, maxGridConstraint);
        }

        RefreshVisibility();
    }

    public bool SetSelectedRelic(RelicIconUI relicIcon)
    {
        bool relicFound = false;

        if (relicIcons != null)
        {
            // Every icon is visited, so all others are deselected; if relicIcon is not in the
            // list, all end up deselected and false is returned.
            for (int i = 0, c = relicIcons.Count; i < c; ++i)
            {
                RelicIconUI relicInList = relicIcons[i];
                relicInList.SetSelected(relicInList == relicIcon);

                relicFound = relicFound || relicInList == relicIcon;
            }
        }

        return relicFound;
    }

    public void SetStatusEffectManager(StatusEffectManager setStatusEffectManager)
    {
        // Refreshes first so the manager reaches freshly built icons; a null argument keeps the
        // previous manager, which Refresh has already reapplied.
        Refresh();

        if (setStatusEffectManager != null)
        {
            statusEffectManager = setStatusEffectManager;
            ApplyStatusEffectManagerToRelicIcons();
        }
    }

    protected void RefreshConditionLabels(bool forceUpdateCountLabel = false)
    {
        if (cardStatistics != null && relicIcons != null)
        {
            foreach (RelicIconUI relicIconUI in relicIcons)
            {
                RelicState relicState = relicIconUI.GetRelicState();
                // While the placement phase runs, relics marked as disallowed there keep their
                // current label instead of updating.
                if (combatManager != null
                    && relicState != null
                    && relicState.DisallowedInPlacementPhase
                    && combatManager.IsPlacementPhase)
                {
                    continue;
                }

                relicIconUI.RefreshConditionLabel(cardStatistics, forceUpdateCountLabel);
            }
        }
    }

    protected void ApplyStatusEffectManagerToRelicIcons()
    {
        if (statusEffectManager != null && relicIcons != null)
        {
            foreach (RelicIconUI relicIconUI in relicIcons)
            {
                relicIconUI.SetStatusEffectManager(statusEffectManager);
            }
        }
    }

    public void SetCardStatistics(CardStatistics cardStatistics)
    {
        this.cardStatistics = cardStatistics;
        // Paired with the removal in OnDestroy.
        cardStatistics.AddOnStatIncrementedSignal(HandleStatIncrementedSignal);
    }

    private void HandleStatIncrementedSignal(CardState affectedCard, CardStatistics.TrackedValueType trackedValueType)
    {
        // Applies the same placement-phase skip as RefreshConditionLabels to each stat increment.
        foreach (RelicIconUI relicIconUI in relicIcons)
        {
            RelicState relicState = relicIconUI.GetRelicState();
            if (combatManager != null
                && relicState != null
                && relicState.DisallowedInPlacementPhase
                && combatManager.IsPlacementPhase)
            {
                continue;
            }

            relicIconUI.HandleStatIncremented(cardStatistics, trackedValueType);
        }
    }

    public void SetSaveManager(SaveManager setSaveManager)
    {
        this.saveManager = setSaveManager;
    }

    public void SetCombatManager(CombatManager setCombatManager)
    {
        // With no combat manager set, the placement-phase skip never applies.
        this.combatManager = setCombatManager;
    }
    
    protected override Vector3 GetFloatingRewardTargetPoint(FloatingRewardUI rewardUI)
    {
        gridLayoutGroup = gridLayoutGroup ?? GetComponent<GridLayoutGroup>();
        // Example: a cell of (64,64), spacing of (8,8) and index 2 give (144,144), and adding the
        // half cell gives (176,176).
        Vector3 centerPoint = (Vector3) (gridLayoutGroup.cellSize + gridLayoutGroup.spacing) * GetFinalIndexInGrid();
        centerPoint += (Vector3) gridLayoutGroup.cellSize / 2;

        // Zeroes the cross axis, so the target lies along the first row or column; the horizontal
        // case above becomes (176,0).
        if (gridLayoutGroup.startAxis == GridLayoutGroup.Axis.Horizontal)
        {
            centerPoint.y = 0f;
        }
        else
        {
            centerPoint.x = 0f;
        }

        // Converts the grid-local point to world space for the floating reward.
        return transform.TransformPoint(centerPoint);
    }

    protected virtual int GetFinalIndexInGrid()
    {
        return GetAdjustedDisplayCount(relics.Count);
    }
    
    protected override void DoReceiveRewardAnimation()
    {
        // Hidden collections skip the animation entirely.
        if (!visible)
        {
            return;
        }

        int indexToAnimate = GetVisibleRelicCount() - 1;   // Assumes that relic is added to the last (most-right) slot of the grid
        
        // Guards a short or empty icon list; for example, a count of 0 gives index -1.
        if (relicIcons.HasIndex(indexToAnimate))
        {
            // Killing the previous tween first makes its OnKill restore that icon to full scale
            // before the new one starts.
            _relicIconTween?.Kill();
            
            Transform relicTransform = relicIcons[indexToAnimate].transform;
            // Starts from zero so DOScale grows the icon to full size with an OutBack overshoot
            // over half a second.
            relicTransform.SetScale(0f, 0f);

            _relicIconTween = relicTransform.DOScale(1, 0.5f).SetEase(Ease.OutBack)
                .OnComplete(() => relicTransform.SetScale(0f, 0f))
                .OnKill(() => relicTransform.SetScale(1f, 1f));
        }
    }

    protected virtual int GetVisibleRelicCount()
    {
        return GetAdjustedDisplayCount(relics.Count);
    }
}
