/*
 * Displays one soul as a tooltip-providing info panel: name, description, icon and, when enabled,
 * its type label and icon. A soul arrives either as SoulData, which is kept and wrapped in a new
 * SoulState, or directly as a relic state. Both paths feed the relic overload of Set, which
 * refreshes the status effect manager, rebuilds the tooltips and fills the texts. During a draft
 * the details can be hidden with SetRevealed(false) and then uncovered by AnimateReveal, which
 * flips the panel and reveals it at the halfway point.
 */
using DG.Tweening;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SoulInfoUI : RelicTooltipProvider, IDataView<SoulData>, IDraftableUI
{
    [SerializeField, AssertNotNull] TextMeshProUGUI soulNameText;
    [SerializeField, AssertNotNull] TextMeshProUGUI soulDescriptionText;
    [SerializeField, AssertNotNull] Image soulIcon;
    [SerializeField, AssertNotNull] Transform iconRoot;

    [SerializeField] GameObject soulTypeNameRoot;
    [SerializeField] GameObject soulTypeIconRoot;
    [SerializeField] TextMeshProUGUI soulTypeText;
    [SerializeField] Image soulTypeIcon;
    [SerializeField] bool showType = false;
    [SerializeField] bool useSmallIcon = false;
    [SerializeField] Color iconDisabledColor = Color.black;

    [Space]
    [SerializeField, LocalizedTextKey(false, true)] string unitTypeKey = string.Empty;
    [SerializeField, LocalizedTextKey(false, true)] string spellTypeKey = string.Empty;
    [SerializeField, LocalizedTextKey(false, true)] string globalTypeKey = string.Empty;

    TooltipSide _tooltipSide = TooltipSide.Right;
    /// <summary>
    /// Set only by the SoulData overload of Set; the type label and icon read it, because the relic
    /// state passed down carries no soul type.
    /// </summary>
    SoulData srcSoulData;

    public Selectable Selectable => SelectableUI as Selectable;
    public Transform IconRoot => iconRoot ?? transform;

    // --- SoulInfoUI

    public SoulData GetSoulData()
    {
        return srcSoulData;
    }

    // --- RelicInfoUI

    public override TooltipSide TooltipSide => _tooltipSide;
    public override float TooltipSidePivot => 1f;
    Transform IDraftableUI.rootTransform => transform;
    Transform IDraftableUI.contentTransform => transform;

    public override void Clear()
    {
        base.Clear();

        // Clear state.
        srcRelicData = null;

        // Clear name and description.
        soulNameText.SetTextSafe(string.Empty);
        soulDescriptionText.SetTextSafe(string.Empty);
        soulIcon.sprite = null;

        // Clear soul type stuff.
        if (showType && soulTypeNameRoot && soulTypeIconRoot && soulTypeText && soulTypeIcon)
        {
            soulTypeText.SetTextSafe(string.Empty);
            soulTypeIcon.sprite = null;
            soulTypeNameRoot.SetActive(false);
            soulTypeIconRoot.SetActive(false);
        }

        // Hide tooltip ui for opacity controller.
        gameObject.SetActive(false);
    }

    public void Set(SoulData soulData, int index)
    {
        // A null soul only hides the panel; the previous state and texts stay in place.
        if (soulData == null)
        {
            gameObject.SetActive(false);
            return;
        }

        srcSoulData = soulData;
        // Wrapping the data in a SoulState lets the relic overload below do all of the display
        // work.
        SoulState soulState = new SoulState(soulData);
        Set(soulState);
    }

    public override void Set(RelicState setRelicState, int index = 0)
    {
        if (setRelicState == null)
        {
            return;
        }

        // Make sure status effect manager is up-to-date.
        StatusEffectManager statusEffectManager = GameObjectUtil.OrNull(AllGameManagers.Instance)?.GetStatusEffectManager();
        SetStatusEffectManager(statusEffectManager);

        // Update state.
        if (setRelicState != null)
        {
            srcRelicState = setRelicState;

            // Create tooltips.
            SetupTooltips();
        }

        // Show tooltip ui for opacity controller.
        gameObject.SetActive(true);

        // Update name and description.
        if (soulNameText)
        {
            soulNameText.SetTextSafe(srcRelicState.GetName());
        }

        if (soulDescriptionText)
        {
            soulDescriptionText.SetTextSafe(srcRelicState.GetDescription(null));
        }

        if (soulIcon)
        {
            // iconRoot is shown along with the icon, and useSmallIcon picks between the small and
            // full sprite.
            iconRoot.gameObject.SetActive(true);
            soulIcon.sprite = useSmallIcon ? srcRelicState.GetIconSmall() : srcRelicState.GetIcon();
        }

        if (showType && soulTypeNameRoot && soulTypeIconRoot && soulTypeText && soulTypeIcon)
        {
            // The type section needs the SoulData kept by the other Set overload; a panel set from
            // a relic state alone hides it.
            if (srcSoulData != null)
            {
                soulTypeNameRoot.SetActive(true);
                soulTypeIconRoot.SetActive(true);

                // Artifact souls use the global type key; any other type, such as None, leaves the
                // label text as it was.
                switch (srcSoulData.GetSoulType())
                {
                    case SoulData.SoulType.Unit: soulTypeText.SetTextSafe(unitTypeKey.Localize()); break;
                    case SoulData.SoulType.Spell: soulTypeText.SetTextSafe(spellTypeKey.Localize()); break;
                    case SoulData.SoulType.Artifact: soulTypeText.SetTextSafe(globalTypeKey.Localize()); break;
                }

                soulTypeIcon.sprite = srcSoulData.GetSoulTypeIcon();
            }
            else
            {
                soulTypeNameRoot.SetActive(false);
                soulTypeIconRoot.SetActive(false);
            }
        }
    }
    /// <summary>
    /// Unrevealed means the soul icon and, if present, the type icon are tinted with
    /// iconDisabledColor (black by default) and the name, description and type texts are hidden.
    /// Revealed restores white and shows them.
    /// </summary>
    public void SetRevealed(bool revealed)
    {
        if (soulTypeIcon)
        {
            soulTypeIcon.color = revealed ? Color.white : iconDisabledColor;
        }
        soulIcon.color = revealed ? Color.white : iconDisabledColor;

        GameObjectUtil.OrNull<TextMeshProUGUI>(soulNameText)?.gameObject.SetActive(revealed);
        GameObjectUtil.OrNull<TextMeshProUGUI>(soulDescriptionText)?.gameObject.SetActive(revealed);
        GameObjectUtil.OrNull<TextMeshProUGUI>(soulTypeText)?.gameObject.SetActive(revealed);
    }

    public Tween AnimateReveal()
    {
        // Each half of the flip lasts draftNonCardTimeToFlip, or 0.2 s without game managers, so
        // the whole animation takes twice that, 0.4 s in the fallback case.
        float halfFlipTime = AllGameManagers.Instance == null ? 0.2f : AllGameManagers.Instance.GetAllGameData().GetBalanceData().GetAnimationTimingData().draftNonCardTimeToFlip;

        Sequence sequence = DOTween.Sequence();
        // Squeezes the width to 10% so the panel looks edge-on, swaps in the revealed content at
        // that moment, then expands back to full scale. The caller receives the sequence to play
        // or chain.
        sequence.Append(transform.DOScale(new Vector3(0.1f, 1, 1), halfFlipTime).SetEase(Ease.InQuad));
        sequence.AppendCallback(() => SetRevealed(true));
        sequence.Append(transform.DOScale(1, halfFlipTime).SetEase(Ease.OutQuad));

        return sequence;
    }

    public void EnableInteractivity(bool interactive)
    {
        // Nothing changes when there is no Selectable. Turning interactivity off also disables
        // tooltips and dispatches the clear signal so any open tooltip closes.
        if (Selectable != null)
        {
            Selectable.interactable = interactive;

            TooltipsEnabled = interactive;
            if (!interactive)
            {
                ClearTooltipsSignal.Dispatch();
            }
        }
    }

    public void SetTooltipSide(TooltipSide tooltipSide)
    {
        _tooltipSide = tooltipSide;
    }

    /// <summary>
    /// Rebuilds the list from scratch on each call, leaving it empty when there is no relic state
    /// or status effect manager; the generated entries are flagged as the main item.
    /// </summary>
    protected override void SetupTooltips()
    {
        Tooltips.Clear();

        if (srcRelicState == null || statusEffectManager == null)
        {
            return;
        }

        RelicManager relicManager = statusEffectManager.GetRelicManager();
        TooltipGenerator.GetRelicTooltips(Tooltips, srcRelicState, statusEffectManager, relicManager, TooltipGenerator.OptionalFlags.MainItem, null);
    }
}
