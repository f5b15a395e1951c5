/*
 * Keeps a card's upgrade in step with the moon phase: it applies the upgrade while the phase for
 * the card's room matches the configured phase, and removes it when the phase stops matching. The
 * draw and player-resource hooks ask ShouldManageUpgrade, which compares the phase result with the
 * upgradeActive flag and picks a trigger. ManageUpgradeOnCard or ManageUpgradeOnCharacter then
 * acts on a spell card or a monster's character. Discard and trait reset take the upgrade off
 * directly. Every add, check and remove uses one lazily built CardUpgradeState, so the instance
 * applied is the one later looked for and removed. The display members read upgradeActive and the
 * parameters to choose highlight, text and tooltips.
 */
using LansaLix.Logging;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using LansaLix;
 
public sealed class CardTraitAddCardUpgradeOnMoonPhase : CardTraitState, IMoonPhaseCardTrait
{
    /// <summary>
    /// True only when the Highlight Card parameter is set and the moon upgrade is currently
    /// applied, so the card is highlighted only while it is in phase.
    /// </summary>
    public bool ShouldHighlightCard() 
    {
        return GetParamBool() && upgradeActive;
    }

    public override PropDescriptions CreateEditorInspectorDescriptions() 
    {
        // Maps each parameter field to its inspector label. ParamInt is described as a MoonPhase
        // and ParamInt2 as a MoonPhaseModifierMode, which ShouldManageUpgrade casts the stored
        // ints back to.
        PropDescriptions result = new() 
        { 
            {CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt), new PropDescription("Active Moon Phases", "Phases when upgrade is applied.\n\nUpgrade will be automatically removed (including any upgrade Traits) when Out-of-Phase.", typeof(PlayerManager.MoonPhase))},
            {CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt2), new PropDescription("Moon Phase Modifier Mode", "How Moon Phase Modifiers for rooms impact when upgrade is applied.\n\nAdditive - Global Phase and Modifiers are valid.\nExclusive - Modifiers override Global Phase\nIgnore - Modifiers always ignored", typeof(PlayerManager.MoonPhaseModifierMode))},
            {CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamCardUpgradeData), new PropDescription("Upgrade to Apply", "Automatically removed (including any upgrade Traits) when Out-of-Phase")},
            {CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamBool), new PropDescription("Highlight Card", "")},
            {CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamDescription), new PropDescription("Description", "")},
        };

        // The stat value data entries are appended after the trait's own fields.
        return result.Add(CreateStatValueDataInspectorDescriptions());
    }

    public override bool DisplayAsStateModifier
    {
        get { return true; }
    }

    /// <summary>
    /// Removes the cached upgrade from a spell card and clears the flag. For other card types only
    /// the flag is cleared, so the next evaluation treats the upgrade as absent.
    /// </summary>
    public override void OnTraitStateReset()
    {
        CardState thisCard = GetCard();
        if (thisCard != null && thisCard.GetCardType() == CardType.Spell)
        {
            thisCard.RemoveUpgrade(upgradeStateToRemove: GetCachedTraitUpgradeState(), modifiers: thisCard.GetCardStateModifiers());
        }
        upgradeActive = false;
    }

    public override void OnCardDrawn(CardState thisCard, ICoreGameManagers coreGameManagers)
    {
        // Spells use the currently selected room for the phase check, and nothing happens unless
        // the phase result disagrees with upgradeActive.
        if (thisCard.GetCardType() == CardType.Spell 
            && ShouldManageUpgrade(coreGameManagers, coreGameManagers.GetRoomManager().GetSelectedRoom(), out UpgradeManagementTrigger trigger))
        {
            ManageUpgradeOnCard(thisCard, coreGameManagers, trigger);
        }
    }

    /// <summary>
    /// A discarded spell always has the upgrade taken off and the flag cleared. It leaves the hand
    /// unupgraded and is evaluated again when next drawn.
    /// </summary>
    public override IEnumerator OnCardDiscarded(CardManager.DiscardCardParams discardCardParams, ICoreGameManagers coreGameManagers)
    {
        if (discardCardParams.discardCard == null)
        {
            yield break;
        }

        if(discardCardParams.discardCard.GetCardType() == CardType.Spell)
        {
            ManageUpgradeOnCard(discardCardParams.discardCard, coreGameManagers, UpgradeManagementTrigger.resetUpgrade);
        }
    }

    public override IEnumerator OnTraitUpdatedForPlayerResource(CardState thisCard, CharacterState thisCharacter, ICoreGameManagers coreGameManagers)
    {
        // Nothing is applied or removed while the save manager is in preview mode.
        if (coreGameManagers.GetSaveManager().PreviewMode)
        {
            yield break;
        }

        switch (thisCard.GetCardType())
        {
            case CardType.Spell:
                {
                    if (ShouldManageUpgrade(coreGameManagers, coreGameManagers.GetRoomManager().GetSelectedRoom(), out UpgradeManagementTrigger trigger))
                    {
                        ManageUpgradeOnCard(thisCard, coreGameManagers, trigger);
                    }
                    break;
                }
            case CardType.Monster:
                {
                    if (thisCharacter != null)
                    {
                        using (GenericPools.GetList(out List<CharacterState> characters))
                        {
                            // Monsters check the room their character is in rather than the
                            // selected room, and dead characters are left alone. The upgrade
                            // coroutine is yielded, so it completes before this hook finishes.
                            if (ShouldManageUpgrade(coreGameManagers, thisCharacter.GetCurrentRoomIndex(), out UpgradeManagementTrigger trigger)
                                && thisCharacter.IsAlive)
                            {
                                yield return ManageUpgradeOnCharacter(thisCharacter, coreGameManagers, trigger);
                            }
                        }
                    }
                    break;
                }
            default:
                {
                    break;
                }
        }

        yield break;
    }

    public override bool HasMultiWordDesc() { return true; }

    /// <summary>
    /// Returns the localized description, styled as upgrade text while the upgrade is applied.
    /// Spawner cards and an empty description give an empty string.
    /// </summary>
    public override string GetCardSupplementalText()
    {
        CardState thisCard = GetCard();
        if (thisCard != null && thisCard.IsSpawnerCard())
        {
            return string.Empty;
        }

        string desc = GetParamDescription();
        if (string.IsNullOrEmpty(desc))
        {
            return string.Empty;
        }

        desc = LocalizationExtensions.Localize(desc, new CardEffectLocalizationContext(this, null, thisCard, null, null));
        if (upgradeActive)
        {
            desc = CardTextHelper.FormatTextAsUpgrade(desc);
        }

        return desc;
    }

    /// <summary>
    /// Only the Full and New phases have a tooltip id, and only when the Highlight Card flag is
    /// set; any other phase returns empty.
    /// </summary>
    public override string GetCardTooltipId()
    {
        if (!GetParamBool())
        {
            return string.Empty;
        }

        int paramInt = GetParamInt();
        if(paramInt == (int)PlayerManager.MoonPhase.Full)
        {
            return "CardTraitMoonlit";
        }
        else if (paramInt == (int)PlayerManager.MoonPhase.New)
        {
            return "CardTraitMoonshade";
        }

        return string.Empty;
    }

    /// <summary>
    /// Same phase choice as the tooltip id, returning the localized tooltip body instead.
    /// </summary>
    public override string GetCardTooltipText()
    {
        if (!GetParamBool())
        {
            return string.Empty;
        }

        int paramInt = GetParamInt();
        if (paramInt == (int)PlayerManager.MoonPhase.Full)
        {
            return LocalizationExtensions.Localize("CardTraitMoonlit_TooltipText");
        }
        else if (paramInt == (int)PlayerManager.MoonPhase.New)
        {
            return LocalizationExtensions.Localize("CardTraitMoonshade_TooltipText");
        }

        return string.Empty;
    }

    /// <summary>
    /// Needs the status effect manager from AllGameManagers for the icon sprite tag; without it, or
    /// without the flag, the title is empty. Full takes the OnMoonLit trigger icon and New takes
    /// the OnMoonShade one.
    /// </summary>
    public override string GetCardTooltipTitle()
    {
        StatusEffectManager statusEffectManager = AllGameManagers.Instance.OrNull()?.GetStatusEffectManager();
        if (statusEffectManager == null) return string.Empty;
        
        if (!GetParamBool()) return string.Empty;

        int paramInt = GetParamInt();
        if (paramInt == (int)PlayerManager.MoonPhase.Full)
        {
            string p3StatusIcon = statusEffectManager.GetTMPSpriteTag(CharacterTriggerData.Trigger.OnMoonLit);
            return TooltipUI.FormatTitleWithIcon(
                LocalizationExtensions.Localize("CardTraitMoonlit_TooltipTitle"),
                p3StatusIcon);
        }
        else if (paramInt == (int)PlayerManager.MoonPhase.New)
        {
            string p3StatusIcon = statusEffectManager.GetTMPSpriteTag(CharacterTriggerData.Trigger.OnMoonShade);
            return TooltipUI.FormatTitleWithIcon(
                LocalizationExtensions.Localize("CardTraitMoonshade_TooltipTitle"),
                p3StatusIcon);
        }
        return string.Empty;
    }

    /// <summary>
    /// Unlike the tooltip members, this ignores the Highlight Card flag and depends on the phase
    /// parameter alone.
    /// </summary>
    public override string GetCharacterDisplayDataIdentifier()
    {
        int paramInt = GetParamInt();
        if (paramInt == (int)PlayerManager.MoonPhase.Full)
        {
            return "CardTraitAddCardUpgradeOnMoonPhase_Moonlit";
        }
        else if (paramInt == (int)PlayerManager.MoonPhase.New)
        {
            return "CardTraitAddCardUpgradeOnMoonPhase_Moonshade";
        }

        return string.Empty;
    }

    public override void CreateAdditionalTooltips(TooltipContainer tooltipContainer)
    {
        if (upgradeActive)
        {
            // Calling these methods will also include tooltips for sub, temp upgrades (unwanted)
            return;
        }

        // While inactive, the tooltips describe the cached upgrade and its traits with no card
        // attached, showing what the phase would add.
        SaveManager saveManager = AllGameManagers.Instance.OrNull()?.GetSaveManager();
        CardUpgradeState traitUpgradeState = GetCachedTraitUpgradeState();

        tooltipContainer.AddTooltipsCardUpgrade(CardState.None, traitUpgradeState, saveManager);
        tooltipContainer.AddTooltipsUpgradedCardTraits(traitUpgradeState);
    }

    /// <summary>
    /// addUpgrade and removeUpgrade come from ShouldManageUpgrade; resetUpgrade is passed only by
    /// the discard hook.
    /// </summary>
    private enum UpgradeManagementTrigger
    {
        addUpgrade,
        removeUpgrade,
        resetUpgrade
    }

    /// <summary>
    /// Built once from the upgrade parameter on first use and reused afterward, so HasUpgrade and
    /// RemoveUpgrade receive the very instance that was applied.
    /// </summary>
    private CardUpgradeState GetCachedTraitUpgradeState()
    {
        if (cachedTraitUpgradeState == null)
        {
            cachedTraitUpgradeState = new CardUpgradeState();
            cachedTraitUpgradeState.Setup(GetCardTraitData().GetCardUpgradeDataParam());
            cachedTraitUpgradeState.SetAvoidClobberingExistingTraits(true);
        }
        return cachedTraitUpgradeState;
    }

    private bool ShouldManageUpgrade(ICoreGameManagers coreGameManagers, int roomIndex, out UpgradeManagementTrigger upgradeTrigger)
    {
        // Mode determines how the traits should behave as modifiers change. We don't want the card changing between adding and removing the upgrade so
        // the mode locks us in to always behaving a certain way.

        int phaseForCard = GetParamInt();
        PlayerManager.MoonPhaseModifierMode modifierMode = (PlayerManager.MoonPhaseModifierMode)GetParamInt2();
        // roomIndex and the mode are forwarded so the player manager can weigh room phase
        // modifiers against the global phase.
        bool matchesPhase = coreGameManagers.GetPlayerManager().CurrentMoonPhaseMatches(phaseForCard, modifierMode, roomIndex, coreGameManagers);
        bool shouldBeApplied = upgradeActive;
        upgradeTrigger = matchesPhase ? UpgradeManagementTrigger.addUpgrade : UpgradeManagementTrigger.removeUpgrade;
        // Example: phase matches and upgradeActive is false gives true with addUpgrade. Phase
        // matches and the flag is already true gives false, so repeated updates in one phase do
        // nothing. The out value is set even when the result is false, so callers act on it only
        // when true.
        return matchesPhase != shouldBeApplied;
    }


    private CardUpgradeState cachedTraitUpgradeState;
    /// <summary>
    /// Shared by every hook and display member; it records whether this trait's upgrade is
    /// currently applied, to either a card or a character.
    /// </summary>
    private bool upgradeActive = false;
    private IEnumerator ManageUpgradeOnCharacter(CharacterState target, ICoreGameManagers coreGameManagers, UpgradeManagementTrigger upgradeTrigger)
    {
        CardManager cardManager = coreGameManagers.GetCardManager();
        CardUpgradeState traitUpgradeState = GetCachedTraitUpgradeState();
        switch (upgradeTrigger)
        {
            case UpgradeManagementTrigger.addUpgrade:
                // The flag is set only after the apply coroutine finishes, and room state
                // modifiers are added along with the upgrade.
                yield return target.ApplyCardUpgrade(traitUpgradeState, fromSpawn: false, upgradeId: traitUpgradeState.GetCardUpgradeDataId(), addRoomStateModifiers: true);
                upgradeActive = true;
                break;
            case UpgradeManagementTrigger.removeUpgrade:
                yield return target.RemoveCardUpgrade(traitUpgradeState, traitUpgradeState.GetCardUpgradeDataId(), removeRoomStateModifiers: true);
                upgradeActive = false;
                break;
            case UpgradeManagementTrigger.resetUpgrade:
                // If resetUpgrade reached here its a bug. Reset should not apply for character.
                yield return target.RemoveCardUpgrade(traitUpgradeState, traitUpgradeState.GetCardUpgradeDataId(), removeRoomStateModifiers: true);
                upgradeActive = false;
                break;
        }
    }

    private void ManageUpgradeOnCard(CardState thisCard, ICoreGameManagers coreGameManagers, UpgradeManagementTrigger upgradeTrigger)
    {
        CardManager cardManager = coreGameManagers.GetCardManager();
        RoomManager roomManager = coreGameManagers.GetRoomManager();
        RelicManager relicManager = coreGameManagers.GetRelicManager();

        CardUpgradeState traitUpgradeState = GetCachedTraitUpgradeState();
        switch (upgradeTrigger)
        {
            case UpgradeManagementTrigger.addUpgrade:
                // Skips applying when the card already carries this upgrade instance, so a
                // repeated add does not stack it; the flag is set either way.
                if (!thisCard.GetCardStateModifiers().HasUpgrade(traitUpgradeState))
                {
                    thisCard.ApplyPermanentUpgrade(traitUpgradeState, coreGameManagers.GetSaveManager());
                }
                upgradeActive = true;
                break;
            case UpgradeManagementTrigger.removeUpgrade:
                thisCard.RemoveUpgrade(traitUpgradeState, thisCard.GetCardStateModifiers());
                upgradeActive = false;
                break;
            case UpgradeManagementTrigger.resetUpgrade:
                thisCard.RemoveUpgrade(traitUpgradeState, thisCard.GetCardStateModifiers());
                upgradeActive = false;
                break;
        }

        // After any trigger, magic power scaling is reapplied to existing upgrades and the card
        // text and hand view are refreshed, so the shown card matches its new state.
        thisCard.ReapplyMagicPowerScalingFromTraitsToAllExistingUpgrades(coreGameManagers);
        thisCard.UpdateCardBodyText();
        cardManager.RefreshCardInHand(thisCard);
    }
}
