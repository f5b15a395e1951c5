/*
 * Shows a relic as a panel with icon, title and description, serving as a data view for
 * collectable relics and as a draftable item that can start hidden and flip open. Set(RelicData)
 * wraps the data in a fresh RelicState and passes it to Set(RelicState), which fills the labels
 * and icon; a null relic clears and deactivates the panel. SetRevealed and AnimateReveal handle
 * the hidden-to-shown change, and EnableInteractivity switches the selectable and tooltips
 * together.
 */
using DG.Tweening;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;

public class RelicInfoUI : RelicTooltipProvider, IDataView<CollectableRelicData>, IDraftableUI, IGameUISubComponent
{
    #region Editor fields

    [SerializeField]
    private Image icon;

    [SerializeField]
    private Transform iconRoot;

    [SerializeField]
    private TMP_Text titleLabel;

    [SerializeField]
    private TMP_Text descriptionLabel;

    [SerializeField]
    private Color iconDisabledColor;

    [SerializeField]
    private bool useSmallIcon;
    
    [Space]
    [SerializeField]
    private GameObject typeLabelRoot;

    [SerializeField]
    private TMP_Text typeLabel;
    
    [Space]
    [SerializeField, Tooltip("Push the tooltip away from the target")]
    private float tooltipAdditionalOffset;

    #endregion

    //
    // ─── UTILS ──────────────────────────────────────────────────────────────────────
    //

    #region Utils

    private TooltipSide _tooltipSide = TooltipSide.Right;
    /// <summary>
    /// Defaults to Right and changes only through SetTooltipSide.
    /// </summary>
    public override TooltipSide TooltipSide => _tooltipSide;

    public override float TooltipSidePivot => 1;

    public override float TooltipAdditionalOffset => tooltipAdditionalOffset;

    public Transform IconRoot => iconRoot;

    #endregion

    //
    // ─── DATA ───────────────────────────────────────────────────────────────────────
    //

    #region Data

    public RelicData relicData { get; private set; }

    #endregion

    Transform IDraftableUI.rootTransform => transform;

    Transform IDraftableUI.contentTransform => transform;

    /// <summary>
    /// The index is discarded; the data goes to Set(RelicData), which creates its own RelicState.
    /// </summary>
    void IDataView<CollectableRelicData>.Set(CollectableRelicData data, int index)
    {
        Set(data);
    }

    /// <summary>
    /// Returns the new state so the caller holds the same instance the panel shows, or null after
    /// clearing. relicData is assigned only here, so Set(RelicState) and Clear leave it unchanged.
    /// </summary>
    public RelicState Set(RelicData setRelicData)
    {
        if (setRelicData == null)
        {
            Clear();
            return null;
        }

        relicData = setRelicData;
        var state = new RelicState(setRelicData);
        Set(state);
        return state;
    }

    public override void Set(RelicState setRelicState, int index = 0)
    {
        if (setRelicState == null)
        {
            return;
        }

        base.Set(setRelicState, index);

        gameObject.SetActive(true);

        titleLabel.OrNull()?.SetTextSafe(srcRelicState.GetName());
        // The description is resolved with the relic manager when statusEffectManager is set,
        // otherwise with null.
        descriptionLabel.OrNull()?.SetTextSafe(srcRelicState.GetDescription(statusEffectManager?.GetRelicManager()));

        if (icon)
        {
            icon.gameObject.SetActive(true);
            if (useSmallIcon)
            {
                icon.sprite = srcRelicState.GetIconSmall();
            }
            else
            {
                icon.sprite = srcRelicState.GetIcon();
            }
        }
        
        if (iconRoot)
        {
            iconRoot.gameObject.SetActive(true);
        }
        
        // The type label root is hidden on every Set, whatever relic is shown.
        typeLabelRoot.OrNull()?.SetActive(false);
    }

    protected override void SetupTooltips()
    {
        base.SetupTooltips();

        // Runs after base.SetupTooltips and rebuilds the description from the current relic state
        // with the relic manager.
        if (GetRelicState() != null)
        {
            descriptionLabel.OrNull()?.SetTextSafe(
                GetRelicState().GetDescription(statusEffectManager?.GetRelicManager()));
        }
    }

    public override void Clear()
    {
        base.Clear();
        gameObject.SetActive(false);
        titleLabel.OrNull()?.SetTextSafe(string.Empty);
        descriptionLabel.OrNull()?.SetTextSafe(string.Empty);
    }

    public void SetRevealed(bool revealed)
    {
        // Unrevealed, the icon stays visible but tinted with iconDisabledColor, while title,
        // description and type label are switched off.
        icon.color = revealed ? Color.white : iconDisabledColor;
        titleLabel.OrNull()?.gameObject.SetActive(revealed);
        descriptionLabel.OrNull()?.gameObject.SetActive(revealed);
        typeLabel.OrNull()?.gameObject.SetActive(revealed);
    }

    public Tween AnimateReveal()
    {
        const float defaultRevealTime = 0.2f;
        // Falls back to 0.2 seconds when AllGameManagers.Instance is null; otherwise uses the
        // draft flip time from the balance data.
        var timeToClosed = AllGameManagers.Instance == null
                ? defaultRevealTime
                : AllGameManagers.Instance.GetAllGameData().GetBalanceData().GetAnimationTimingData().draftNonCardTimeToFlip;

        var sequence = DOTween.Sequence();
        // Squeezes X to 0.1, reveals at that midpoint, then scales back to 1; with the 0.2 default
        // the whole flip takes 0.4 seconds.
        sequence.Append(transform.DOScale(new Vector3(0.1f, 1f, 1f), timeToClosed).SetEase(Ease.InQuad));
        sequence.AppendCallback(() => { SetRevealed(true); });
        sequence.Append(transform.DOScale(1f, timeToClosed).SetEase(Ease.OutQuad));
        return sequence;
    }

    /// <summary>
    /// The UI stacking can mess with when the text is shown during animations, so log warnings were firing.
    /// This is a workaround for that. Needs to be called afterwards.
    /// </summary>
    public void ForceCurvedTextRedraw()
    {
        if (titleLabel != null && titleLabel.gameObject.activeSelf)
        {
            // Toggling enabled off and on makes the text component rebuild its display; inactive
            // labels are skipped.
            titleLabel.enabled = false;
            titleLabel.enabled = true;
        }
    }

    public void EnableInteractivity(bool interactive)
    {
        (SelectableUI as Selectable).interactable = interactive;
        // When turned off, tooltips stop being offered and ClearTooltipsSignal is dispatched as
        // well.
        TooltipsEnabled = interactive;

        if (!interactive)
        {
            ClearTooltipsSignal.Dispatch();
        }
    }

    public void SetTooltipSide(TooltipSide tooltipSide)
    {
        _tooltipSide = tooltipSide;
    }
}
