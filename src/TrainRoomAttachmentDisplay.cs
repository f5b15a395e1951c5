/*
 * Shows one train-room attachment slot: its icon, a tooltip list built from the attachment's
 * upgrades, an ability cooldown indicator, and an animated preview of an incoming icon. Set stores
 * the attachment state, swaps the icon and rebuilds the tooltips. RefreshDisplay reads that stored
 * state to drive the child UnitAbilityUI. SetPreview overlays a second icon and plays a DOTween
 * sequence that either slides it across the current icon or grows it in place. While the preview
 * icon is active, RefreshDisplay does nothing, so SetPreview(null) must run before cooldown
 * updates show again.
 */
using System.Collections.Generic;
using DG.Tweening;
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

public class TrainRoomAttachmentDisplay : MonoBehaviour {

    [SerializeField]
    [AssertNotNull]
    private Image                  icon;

    [SerializeField]
    [AssertNotNull]
    private Image                  previewIcon;

    [SerializeField]
    [AssertNotNull]
    private TooltipProviderComponent tooltipProvider;

    /// <summary>
    /// World point that the preview icon slides toward, or appears at, in DoPreviewSequence.
    /// </summary>
    [SerializeField]
    [AssertNotNull]
    private Transform              iconTargetPoint;

    [SerializeField]
    [AssertNotNull]
    private Selectable             selectable;
 
    /// <summary>
    /// Seconds for the slide-and-cross-fade used when a main icon is already shown.
    /// </summary>
    [SerializeField]
    private float previewAnimationDurationLong = 1.0f;

    /// <summary>
    /// Seconds for the grow-and-fade-in used when no main icon is set yet.
    /// </summary>
    [SerializeField]
    private float previewAnimationDurationShort = 0.3f;

    public Selectable Selectable => selectable;

    public UnitAbilityUI AbilityUi => abilityUi;

    /// <summary>
    /// Kept so a running preview is not restarted and can be killed when the preview is cleared.
    /// </summary>
    private Sequence previewSequence;
    private bool     iconIsSet = false;

    /// <summary>
    /// Also true while only a preview sprite is assigned, so an empty slot counts as filled during
    /// a preview.
    /// </summary>
    public bool HasIconSet => iconIsSet || previewIcon.sprite != null;

    private TrainRoomAttachmentState attachmentState;
    private UnitAbilityUI abilityUi;

    public bool HasRoomAbility => attachmentState != null && attachmentState.HasRoomAbility;

    public TrainRoomAttachmentState GetAttachmentState()
    {
        return attachmentState;
    }

    public void Start() {
        // Includes inactive children; stays null until Start runs, which RefreshDisplay checks
        // for.
        abilityUi = GetComponentInChildren<UnitAbilityUI>(true);
    }

    /// <summary>
    /// A null state hides the icon and returns early; otherwise tooltips are cleared and rebuilt,
    /// so repeated calls do not stack them.
    /// </summary>
    public void Set(TrainRoomAttachmentState attachmentState, SaveManager saveManager) {
        this.attachmentState = attachmentState;

        if (attachmentState == null) {
            icon.gameObject.SetActive(false);
            iconIsSet = false;
            return;
        }

        iconIsSet = true;
        icon.gameObject.SetActive(true);
        tooltipProvider.ClearTooltips();
        
        // When the attachment has a card, its title and body text replace every non-ability
        // upgrade's own title and description below.
        string roomAbilityTitle = string.Empty;
        string roomAbilityDescription = string.Empty;
        if (attachmentState.CardState != null) {
            roomAbilityTitle = attachmentState.CardState.GetTitle();
            attachmentState.CardState.GenerateCardBodyText(out roomAbilityDescription);
        }

        // The pooled list gathers the upgrade data for the internal-upgrade tooltips and is
        // returned to the pool when the using block ends.
        using (GenericPools.GetList(out List<CardUpgradeData> cardUpgradeDatas)) {
            foreach ((CardUpgradeState upgradeState, CardUpgradeData upgradeData) in attachmentState.UpgradeStates) {
                var roomAbilityUpgrade = upgradeData.GetRoomAbilityUpgrade();
                // Upgrades granting a room ability get an ability-style tooltip built from a
                // cached card state; all others get a title tooltip.
                if (roomAbilityUpgrade != null) {
                    CardState cardState = UnitOrRoomAbilityCardStateCache.Instance.Get(roomAbilityUpgrade, saveManager.RelicManager, saveManager);
                    string     title    = TooltipUI.FormatTitleWithIcon(roomAbilityUpgrade.GetNameKey().Localize(), StatusEffectManager.Instance.GetTMPSpriteTag("unit_ability"));
                    string     body     = TooltipUI.AppendUnitAbilityDescToStatusEffectBody(string.Empty, cardState, null, null);
                    tooltipProvider.AddTooltip(new TooltipContent(title, body, TooltipDesigner.TooltipDesignType.Ability), false);
                } else {
                    string               title        = string.IsNullOrEmpty(roomAbilityTitle) ? upgradeData.GetUpgradeTitleKey().Localize() : roomAbilityTitle;
                    CardEffectLocalizationContext localizationContext = new CardEffectLocalizationContext(upgradeData);
                    string               description = string.IsNullOrEmpty(roomAbilityDescription) ? upgradeData.GetUpgradeDescriptionKey().Localize(localizationContext) : roomAbilityDescription;
                    description = CardTextHelper.ScrubUpgradeHighlights(description);
                    TooltipContent       tooltip = new TooltipContent(title, description, TooltipDesigner.TooltipDesignType.Title);
                    tooltipProvider.AddTooltip(tooltip, false);
                }

                // When several upgrades carry icons, the last one in UpgradeStates sets the
                // displayed sprite.
                if (upgradeData.GetUpgradeIcon() != null) {
                    icon.sprite = upgradeState.GetUpgradeIcon();
                }
                cardUpgradeDatas.Add(upgradeData);
            }

            // Tooltips are added in this order: one per upgrade, then the visible additional
            // entries, then the internal-upgrade tooltips.
            if (attachmentState.AdditionalTooltipDatas != null) {
                foreach (AdditionalTooltipData tooltipData in attachmentState.AdditionalTooltipDatas) {
                    if (tooltipData.hideInTrainRoomUI) continue;
                    tooltipProvider.AddTooltip(new TooltipContent(tooltipData.titleKey.Localize(), tooltipData.descriptionKey.Localize(), TooltipDesigner.TooltipDesignType.Default), false);
                }
            }

            foreach ( TooltipContent t in CardTooltipHelper.GenerateTooltipContentForInternalUpgrades(cardUpgradeDatas)) {
                tooltipProvider.AddTooltip(t, false);
            }
        }
    }

    public void RefreshDisplay() {
        // Skipped during a preview so the cooldown indicator stays hidden under the animating
        // icon.
        if (previewIcon.gameObject.activeSelf) return;
        if (abilityUi != null) {
            if (attachmentState != null) {
                if (HasRoomAbility) {
                    // A cooldown of 0 means ready; for example, a cooldown of 2 shows the Cooldown
                    // state with the count 2.
                    CharacterState.UnitAbilityAvailability availability = attachmentState.CurrentAbilityCooldown == 0 ? CharacterState.UnitAbilityAvailability.CanActivate : CharacterState.UnitAbilityAvailability.Cooldown;
                    abilityUi.Set(UnitAbilityUIState.Create(availability, true, attachmentState.CurrentAbilityCooldown, false));
                } else {
                    abilityUi.Hide();
                }
            } else {
                abilityUi.Hide();
            }
        }
    }

    /// <summary>
    /// Persistent duration keeps the tooltip through pointer movement; the manager clears other
    /// tooltips unless one was already forced this frame.
    /// </summary>
    public void ShowTooltip() {
        // Forced
        UIElementTooltipManager.ForceTooltipSignal.Dispatch(tooltipProvider, UIElementTooltipManager.ForcedDuration.Persistent);
    }

    public void SetPreview(TrainRoomAttachmentState attachmentState) {
   
        GameObjectUtil.OrNull(abilityUi)?.Hide();
        // Clearing the preview removes the sprite, stops the animation and snaps the main icon
        // back to full opacity, undoing the fade.
        if (attachmentState == null) {
            previewIcon.sprite = null;
            previewIcon.gameObject.SetActive(false);
            previewSequence?.Kill();
            icon.DOFade(1.0f, 0.0f);
            return;
        }

        bool hasNewIconToUse = false;
        // Only icons that differ from the current preview sprite count as new, so repeating the
        // same preview does not replay the animation.
        foreach ((CardUpgradeState upgradeState, CardUpgradeData upgradeData) in attachmentState.UpgradeStates) {
            if (upgradeData.GetUpgradeIcon() != null) {
                Sprite upgradeStateIcon = upgradeState.GetUpgradeIcon();
                if (upgradeStateIcon != previewIcon.sprite) {
                    previewIcon.sprite = upgradeStateIcon;
                    hasNewIconToUse    = true;
                }
            }
        }

        if (hasNewIconToUse) {
            // A sequence that is still running is left alone and just shows the new sprite; a
            // finished or killed one is replaced.
            if (previewSequence == null) {
                DoPreviewSequence();
            } else if (!previewSequence.IsActive()) {
                previewSequence.Kill();
                DoPreviewSequence();
            }

            previewIcon.gameObject.SetActive(true);
        }
    }

    private void DoPreviewSequence() {
        // With a main icon present, the preview starts at its local origin and slides to the
        // target x while the main icon fades out over the long duration.
        if (iconIsSet) {
            previewSequence = DOTween.Sequence();
            Transform previewTransform = previewIcon.transform;
            previewTransform.localScale    = Vector3.one;
            previewTransform.localPosition = Vector3.zero;
            icon.DOFade(1.0f, 0.0f);
            previewSequence.Insert(0.0f, previewIcon.transform.DOMoveX(iconTargetPoint.position.x, previewAnimationDurationLong).SetEase(Ease.InOutQuad));
            previewSequence.Insert(0.0f, icon.DOFade(0, previewAnimationDurationLong));
        } else {
            // With no main icon, the preview starts invisible at zero scale on the target point,
            // then fades in and grows to full size over the short duration.
            previewSequence = DOTween.Sequence();
            previewIcon.DOFade(0.0f, 0.0f);
            Transform previewTransform = previewIcon.transform;
            previewTransform.localScale = Vector3.zero;
            previewTransform.position   = iconTargetPoint.position;
            previewSequence.Insert(0.0f, previewIcon.DOFade(1, previewAnimationDurationShort));
            previewSequence.Insert(0.0f, previewIcon.transform.DOScale(1.0f,previewAnimationDurationShort ).SetEase(Ease.InOutQuad));
        }
    }
}
