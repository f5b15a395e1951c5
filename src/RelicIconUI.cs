/*
 * Displays one relic as an icon with an optional count label and selection highlight, builds its
 * tooltip flags from inspector toggles, and can play a short shake. Set and ApplyStateToUI fill
 * the icon from the relic state, while RefreshConditionLabel and HandleStatIncremented rewrite the
 * count from card statistics. The hidden flag and the shake sequence are shared state: hiding
 * stops the shake, disables tooltips and freezes the selection highlight.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class RelicIconUI : RelicTooltipProvider
{
    [SerializeField]
    private TooltipSide _tooltipSide;
    public override TooltipSide TooltipSide => _tooltipSide;

    [SerializeField]
    private Image icon;

    [SerializeField]
    private bool allowLoreTooltips = true;

    [SerializeField]
    private bool useSmallIcon;

    [SerializeField]
    private GameObject selectedHighlight;

    [SerializeField]
    private TMP_Text countLabel; // Has optional condition information

    [SerializeField]
    private bool allowDynamicInfoTooltips;

    private bool hidden = false;
    private Sequence _wiggleSequence;

    /// <summary>
    /// MainItem is always included; Lore and DynamicInfo are added only when their inspector
    /// toggles are on.
    /// </summary>
    protected override TooltipGenerator.OptionalFlags tooltipFlags =>
        TooltipGenerator.OptionalFlags.MainItem |
        (allowLoreTooltips ? TooltipGenerator.OptionalFlags.Lore : TooltipGenerator.OptionalFlags.None) |
        (allowDynamicInfoTooltips ? TooltipGenerator.OptionalFlags.DynamicInfo : TooltipGenerator.OptionalFlags.None);

    private void Start()
    {
        if (countLabel)
        {
            countLabel.SetTextSafe(string.Empty);
        }
    }

    public override void Set(RelicState setRelicState, int index)
    {
        if (setRelicState == null)
        {
            return;
        }

        // Stops any running shake before the icon is reused for the new relic.
        KillTween();
        base.Set(setRelicState, index);

        if (countLabel)
        {
            countLabel.SetTextSafe(string.Empty);
        }

        gameObject.SetActive(true);
        
        ApplyStateToUI(setRelicState);
    }

    public override void Clear()
    {
        base.Clear();
        KillTween();
        gameObject.SetActive(false);
    }

    public void ApplyStateToUI(RelicState relicState)
    {
        if (relicState == null)
        {
            return;
        }

        SetIcon(useSmallIcon ? relicState.GetIconSmall() : relicState.GetIcon());
    }

    public void RefreshConditionLabel(CardStatistics cardStatistics, bool forceUpdateCountLabel)
    {
        if (srcRelicState == null)
        {
            return;
        }

        // Without the force flag the label is rewritten only for relics with a meta condition or
        // that ask for forced updates; other relics keep the empty text Set gave them.
        var shouldUpdateCountLabel = (srcRelicState.GetContainsMetaCondition() || srcRelicState.ShouldForceUpdateCountLabel()) || forceUpdateCountLabel;
        if (shouldUpdateCountLabel && countLabel != null)
        {
            countLabel.SetTextSafe(srcRelicState.GetConditionCountDisplay(cardStatistics));
        }
    }

    private void SetIcon(Sprite sprite)
    {
        icon.sprite = sprite;
    }

    public void SetHidden(bool hidden)
    {
        this.hidden = hidden;
        icon.enabled = !hidden;
        TooltipsEnabled = !hidden;

        if (hidden)
        {
            KillTween();
        }
    }

    public void SetSelected(bool selected)
    {
        // While hidden the highlight stays in whatever state it had when SetHidden(true) was
        // called.
        if (selectedHighlight && selectedHighlight.activeSelf != selected && !hidden)
        {
            selectedHighlight.SetActive(selected);
        }
    }

    public void HandleStatIncremented(CardStatistics cardStatistics, CardStatistics.TrackedValueType trackedValueType)
    {
        if (srcRelicState != null && countLabel != null)
        {
            countLabel.SetTextSafe(srcRelicState.GetConditionCountDisplay(cardStatistics));
        }
    }

    public void DOShake()
    {
        // Kill(true) completes the previous shake first, so a restart begins from its end state
        // instead of stacking offsets.
        _wiggleSequence?.Kill(true);
        // A half-second shake of position strength 2 and rotation strength 15, both with vibrato
        // 10 and randomness 90, run together through Join.
        _wiggleSequence = DOTween.Sequence().Join(transform.DOShakePosition(.5f, 2, 10, 90f)).Join(transform.DOShakeRotation(.5f, 15, 10, 90f, true));
        _wiggleSequence.Play();
    }

    private void KillTween()
    {
        _wiggleSequence?.Kill(true);
        _wiggleSequence = null;
    }
}
