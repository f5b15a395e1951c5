/*
 * Builds tooltip text for a character: a title and body for the main tooltip, plus lazily yielded
 * lists of extra tooltips. The extra tooltips come from equipment, healer and pyre effects, status
 * effects, the unit ability, triggers, room modifiers, spawner-card triggers and traits, and
 * applied upgrades. Each public entry point wraps a private iterator that yields every candidate
 * with an unstackable flag, then drops stackable repeats by tooltip id. A static StringBuilder and
 * a static HashSet are shared across calls, so one public enumeration should finish before another
 * starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

public static class CharacterTooltipHelper
{
    /// <summary>
    /// Scratch buffer shared by GetMainTooltipContent and by the spawner-trigger step of
    /// GetTooltipContentsImpl. Its contents must be read with ToString before the next Clear.
    /// </summary>
    private static readonly StringBuilder stringBuilder = new StringBuilder(30);
    /// <summary>
    /// Tooltip ids already yielded by the current public enumeration. GetAdditionalTooltipContents
    /// and GetAbilityTooltips both clear it, so interleaving their enumerations would reset each
    /// other's duplicate tracking.
    /// </summary>
    private static readonly HashSet<string> seenTooltipIds = new HashSet<string>();

    /// <summary>
    /// Used both as the localization key for the pyre explainer body and as its tooltip id, so
    /// repeated pyre explainers collapse to one entry.
    /// </summary>
    private const string PyreExplainerKey = "Character_Pyre_Tooltip";

    /// <summary>
    /// The title is the name, a separator, and one capacity sprite per size point for monster units
    /// that are not the pyre heart. For example, a size-2 monster gets name + separator + two
    /// sprites. The body holds localized subtypes for monsters and is empty for other teams.
    /// </summary>
    public static TooltipContent GetMainTooltipContent(CharacterState characterState)
    {
        stringBuilder.Clear();
        stringBuilder.Append(characterState.GetName());
        stringBuilder.Append("TextFormat_SpaceBetweenItems".Localize());

        if (characterState.GetTeamType() == Team.Type.Monsters && !characterState.IsPyreHeart())
        {
            AppendCapacityPips(stringBuilder, characterState.GetSize());
        }

        string title = stringBuilder.ToString();

        // The title has already been captured, so the same buffer can be emptied and reused for
        // the body.
        stringBuilder.Clear();

        if (characterState.GetTeamType() == Team.Type.Monsters)
        {
            CharacterData.GetLocalizedSubtypes(characterState.GetSubtypes(), stringBuilder, true);
        }

        string body = stringBuilder.ToString();
        return new TooltipContent(title, body, TooltipDesigner.TooltipDesignType.Title);
    }

    /// <summary>
    /// Appends one sprite tag per point of capacity. A capacity of zero or below appends nothing
    /// because the loop never runs.
    /// </summary>
    public static void AppendCapacityPips(StringBuilder stringBuilder, int capacity)
    {
        for (var i = 0; i < capacity; i++)
        {
            stringBuilder.Append("<sprite name=\"Capacity\">");
        }
    }

    /// <summary>
    /// Returns all additional tooltips for a character with no duplicates and an indication if it's unstackable.
    /// </summary>
    public static IEnumerable<(TooltipContent, bool isUnstackable)> GetAdditionalTooltipContents(CharacterState characterState, bool isFromCompendium, StatusEffectManager statusEffectManager, SaveManager saveManager, CovenantData covenantData = null)
    {
        // Because this is an iterator, the reset happens on the first MoveNext, not when the
        // method is called.
        seenTooltipIds.Clear();
        foreach (var (content, isUnstackable) in GetTooltipContentsImpl(characterState, isFromCompendium, statusEffectManager, saveManager, covenantData))
        {
            // Unstackable entries always pass. A stackable entry is dropped when any earlier
            // entry, stackable or not, had the same id. For example, two stacks of one status
            // effect give the same id, so only the first is shown, while two identical equipment
            // cards both appear.
            if (!isUnstackable && seenTooltipIds.Contains(content.tooltipId))
            {
                // skip issues with same effects applied more than once
                continue;
            }

            yield return new ValueTuple<TooltipContent, bool>(content, isUnstackable);
            // Unstackable repeats are recorded too; HashSet.Add on an existing id changes nothing.
            seenTooltipIds.Add(content.tooltipId);
        }
    }

    /// <summary>
    /// Gets all additional tooltips for a character, including ones that are duplicates or unstackable.
    /// </summary>
    private static IEnumerable<(TooltipContent, bool)> GetTooltipContentsImpl(CharacterState characterState, bool isFromCompendium, StatusEffectManager statusEffectManager, SaveManager saveManager, CovenantData covenantData = null)
    {
        // Needed only by the trigger tooltips further down.
        var relicManager = saveManager.RelicManager;

        var equipment = characterState.GetEquipment();
        for (var i = 0; i < equipment.Count; i++)
        {
            var equipmentCardState = equipment[i];
            
            // Each equipment card is keyed by its own id and flagged unstackable, so every
            // equipped card is listed even when duplicates exist.
            TooltipContent tooltipContent = TooltipUI.GetEquipmentContent(equipmentCardState, fullDescription: true);
            tooltipContent.tooltipId = equipmentCardState.GetID();
            yield return new ValueTuple<TooltipContent, bool>(tooltipContent, true);
        }

        foreach (var content in GetHealerAndPyreTooltips(characterState, statusEffectManager, saveManager))
        {
            yield return new ValueTuple<TooltipContent, bool>(content, false);
        }

        // The pooled list stays rented for the rest of the iteration and is returned when the
        // enumerator finishes or is disposed.
        using var usingStatusStackList = LansaLix.GenericPools.GetList(out List<CharacterState.StatusEffectStack> statusEffectStacks);
        characterState.GetStatusEffects(ref statusEffectStacks);
        // In the compendium view, the only status tooltip kept is armor.
        bool hideBonusTooltips = isFromCompendium;

        foreach (var statusEffectStack in statusEffectStacks)
        {
            // Because && binds tighter than ||, an effect is skipped if the manager hides it on
            // this character, or if the view is the compendium and the effect is not armor.
            if (!StatusEffectManager.ShouldShowTooltipOnCharacter(statusEffectStack.State.GetStatusId(),
                    characterState, statusEffectStack.State.IsHidden())
                || hideBonusTooltips && statusEffectStack.State.GetStatusId() != "armor")
            {
                continue;
            }

            // The base lookup supplies the design and id. The title and body are then replaced
            // with character-specific text that takes the stack count and covenant into account.
            if (CardTooltipHelper.TryGetStatusEffectTooltipContent(statusEffectStack.State.GetStatusId(), statusEffectManager, out var tooltipContent))
            {
                TooltipContent content = TooltipUI.GetStatusEffectCharacterContent(statusEffectStack.State, statusEffectStack.Count, statusEffectManager, characterState, covenantData);
                // placeholder replacement again
                tooltipContent.title = content.title;
                tooltipContent.body = content.body;
                yield return new ValueTuple<TooltipContent, bool>(tooltipContent, false);
            }
        }
        
        // Passing false leaves out the unit_ability description and adds only the ability card's
        // effect and trait tooltips.
        foreach (var content in GetAbilityTooltipsImpl(characterState, false, statusEffectManager, saveManager))
        {
            yield return content;
        }

        // Controls the title layout of the card-effect tooltips listed under each trigger.
        TooltipUI.TitleStyle titleStyle = isFromCompendium ? TooltipUI.TitleStyle.Inline : TooltipUI.TitleStyle.Normal;

        // Highest tooltipPriority comes first. OrderByDescending is stable, so triggers with equal
        // priority keep the order GetTriggers returned.
        var orderedTriggers = characterState.GetTriggers().OrderByDescending(t => t.tooltipPriority);
        foreach (var trigger in orderedTriggers)
        {
            if (!trigger.ShouldDisplayOnCharacterTooltips()) continue;

            var triggerData = trigger.GetTriggerData();
            var triggerType = triggerData.GetTrigger();
            TooltipContent content = TooltipUI.GetTriggerOnCharacterContent(characterState, trigger, statusEffectManager, relicManager, saveManager);
            // AfterSpawnEnchant takes its design from the display category of its trigger data.
            // Every other trigger type maps through the trigger type itself.
            TooltipDesigner.TooltipDesignType designType = triggerType == CharacterTriggerData.Trigger.AfterSpawnEnchant
                ? TooltipDesigner.GetTooltipDesignType(statusEffectManager.GetDisplayCategory(triggerData))
                : statusEffectManager.GetTooltipDesignType(triggerType);
            // The trigger type name is the id, and the entry is unstackable, so two triggers of
            // the same type both show. Their effect tooltips are stackable and are deduplicated.
            TooltipContent triggerContent = new TooltipContent(content.title, content.body, designType, triggerType.ToString());
            yield return new ValueTuple<TooltipContent, bool>(triggerContent, true);

            foreach (var cardEffect in trigger.GetEffects(true))
            {
                foreach (var tooltipContent in CardTooltipHelper.GetCardEffectTooltipContents(cardEffect, titleStyle, saveManager))
                {
                    yield return new ValueTuple<TooltipContent, bool>(tooltipContent, false);
                }
            }
        }

        // Each visible room modifier can add up to four entries: its own tooltip, an extra
        // keyword, its additional tooltips, and a linked status effect.
        foreach (var roomStatusTooltip in characterState.GetRoomStateModifiers())
        {
            if (!roomStatusTooltip.GetShowTooltip()) continue;

            TooltipContent content = TooltipUI.GetRoomModifierOnCharacterContent(roomStatusTooltip, characterState, statusEffectManager);
            
            TooltipDesigner.TooltipDesignType designType = statusEffectManager.GetTooltipDesignType(roomStatusTooltip.GetRoomModifierData());
            // Keyed by the modifier's runtime class name, so two modifiers of the same class
            // reduce to one entry.
            TooltipContent newContent = new TooltipContent(content.title, content.body, designType, roomStatusTooltip.GetType().Name);
            yield return new ValueTuple<TooltipContent, bool>(newContent, false);

            // Only the title key is checked; the body key is localized whenever a title key is
            // present.
            if (!string.IsNullOrEmpty(roomStatusTooltip.GetExtraTooltipTitleKey()))
            {
                TooltipContent tooltipContent = new TooltipContent(roomStatusTooltip.GetExtraTooltipTitleKey().Localize(), roomStatusTooltip.GetExtraTooltipBodyKey().Localize(), TooltipDesigner.TooltipDesignType.Keyword, roomStatusTooltip.GetExtraTooltipTitleKey());
                yield return new ValueTuple<TooltipContent, bool>(tooltipContent, false);
            }

            foreach (var additionalTooltip in roomStatusTooltip.GetAdditionalTooltips())
            {
                if (!CardTooltipHelper.TryGetAdditionalTooltipContent(additionalTooltip, out TooltipContent tooltipContent))
                {
                    continue;
                }

                yield return new ValueTuple<TooltipContent, bool>(tooltipContent, false);
            }

            // The modifier's class name is looked up in a map to find an effect id. Both that
            // lookup and the base content lookup must succeed, and then the title and body are
            // replaced with the status effect's text.
            if (CardTooltipContainer.RoomModsWithStatusEffectTooltip.TryGetValue(roomStatusTooltip.GetType().Name, out string effectId) && CardTooltipHelper.TryGetStatusEffectTooltipContent(effectId, statusEffectManager, out var extraContent))
            {
                TooltipUI.GetStatusEffectTooltipContents(effectId, statusEffectManager, out string title, out string body);
                extraContent.title = title;
                extraContent.body = body;
                yield return new ValueTuple<TooltipContent, bool>(extraContent, false);
            }
        }

        // explicitly added at spawn
        var spawnerCard = characterState.GetSpawnerCard();
        // Trigger keywords from the spawner card come first, skipping suppressed ones and keyed by
        // trigger name. The card's traits follow.
        if (spawnerCard != null)
        {
            var originalCardTriggerEffectStates = spawnerCard.GetTriggers();
            foreach (var originalCardTriggerEffectState in originalCardTriggerEffectStates)
            {
                if (originalCardTriggerEffectState.GetTriggerKeywordTooltipSuppressed())
                {
                    continue;
                }
                TooltipContent cardTriggerContent = TooltipUI.GetCardTriggerTooltipContent(originalCardTriggerEffectState, true, stringBuilder);
                var tooltipContent = new TooltipContent(cardTriggerContent.title, cardTriggerContent.body, TooltipDesigner.TooltipDesignType.Keyword, originalCardTriggerEffectState.GetTrigger().ToString());
                yield return new ValueTuple<TooltipContent, bool>(tooltipContent, false);
            }
            
            var originalCardTraitStates = spawnerCard.GetTraitStates();
            foreach (var cardTraitState in originalCardTraitStates)
            {
                // A trait is shown only when it has a character display identifier and its icon
                // data has a sprite.
                if (string.IsNullOrEmpty(cardTraitState.GetCharacterDisplayDataIdentifier())) continue;
                
                StatusEffectsDisplayData.IconDisplayData iconDataTrait = statusEffectManager.GetIconDisplayData(cardTraitState);
                iconDataTrait.cannotBeSilenced = true;
                if (iconDataTrait.iconSprite == null) continue;
               
                foreach (var characterTooltip in GetCharacterTraitTooltips(characterState, cardTraitState, statusEffectManager))
                {
                    yield return characterTooltip;
                }
            }
        }

        //Only add upgrade keywords.
        var upgradeStates = characterState.GetAppliedCardUpgrades();
        // Trait upgrades applied to the character are turned into temporary trait states so their
        // keyword tooltips can be built.
        foreach (var upgradeState in upgradeStates)
        {
            foreach (var traitDataUpgrade in upgradeState.GetTraitDataUpgrades())
            {
                // Resolves the trait state name to a type. Traits the spawner card already has are
                // skipped because the loop above already covered them.
                var type = LansaLix.TypeNameCache.GetType(traitDataUpgrade.GetTraitStateName());
                if (spawnerCard != null && spawnerCard.HasTrait(type))
                {
                    continue;
                }
        
                // Built with the parameterless constructor and set up with CardState.None. The
                // instance is used only to read display data and tooltip text.
                var cardTraitState = (CardTraitState)Activator.CreateInstance(type);            
                cardTraitState.Setup(traitDataUpgrade, CardState.None);                
                if (string.IsNullOrEmpty(cardTraitState.GetCharacterDisplayDataIdentifier())) continue;
            
                StatusEffectsDisplayData.IconDisplayData iconDataTrait = statusEffectManager.GetIconDisplayData(cardTraitState);
                iconDataTrait.cannotBeSilenced = true;
                if (iconDataTrait.iconSprite == null) continue;
           
                foreach (var characterTooltip in GetCharacterTraitTooltips(characterState, cardTraitState, statusEffectManager))
                {
                    yield return characterTooltip;
                }
            } 
        }
    }

    /// <summary>
    /// Builds the body from the card tooltip text. If a parameter description exists and is not the
    /// null key, a newline and its localized text are added. Otherwise, when the tooltip text is
    /// also empty, the trait's default localized text is used. Highlight styles are then turned
    /// into bold, and internal-upgrade tooltips follow the main entry.
    /// </summary>
    private static IEnumerable<(TooltipContent, bool)> GetCharacterTraitTooltips(CharacterState characterState, CardTraitState cardTraitState, StatusEffectManager statusEffectManager)
    {
        // This pooled local hides the static field, so trait text never touches the shared buffer.
        using var usingStringBuilder = LansaLix.GenericPools.GetStringBuilder(out StringBuilder stringBuilder);
        stringBuilder.Append(cardTraitState.GetCardTooltipText());

        if (!string.IsNullOrEmpty(cardTraitState.GetParamDescription()) && !LocalizationUtil.NullKey.Equals(cardTraitState.GetParamDescription()))
        {
            stringBuilder.AppendLine();
            stringBuilder.Append(cardTraitState.GetParamDescription().Localize(new CardEffectLocalizationContext(cardTraitState, characterState)));
        }
        else if (string.IsNullOrEmpty(cardTraitState.GetCardTooltipText()))
        {
            stringBuilder.Append(CardTraitData.GetTraitTooltipTextLocalizationKey(cardTraitState.GetType().Name).Localize(new CardEffectLocalizationContext(cardTraitState.GetCardTraitData(), null, null)));
        }

        // StringBuilder.Replace is ordinal and case-sensitive. Because of that, "upgradeHighlight"
        // does not match inside "tempUpgradeHighlight" (capital U), and the two replacements work
        // independently in either order.
        stringBuilder = stringBuilder.Replace(nameof(TooltipStringStyle.upgradeHighlight), nameof(TooltipStringStyle.b));
        stringBuilder = stringBuilder.Replace(nameof(TooltipStringStyle.tempUpgradeHighlight), nameof(TooltipStringStyle.b));

        // Falls back to the Keyword design when the manager has no specific design for this trait.
        TooltipDesigner.TooltipDesignType designType = statusEffectManager.GetTooltipDesignType(cardTraitState, TooltipDesigner.TooltipDesignType.Keyword);
        TooltipContent content = new TooltipContent(cardTraitState.GetCardTooltipTitle(), stringBuilder.ToString(), designType, cardTraitState.GetCardTooltipId());
        yield return new ValueTuple<TooltipContent, bool>(content, false);

        // Adds tooltips for any card upgrade carried as a parameter of the trait data.
        var cardTraitUpgradeData = cardTraitState.GetCardTraitData().GetCardUpgradeDataParam();
        foreach (var tooltipContent in CardTooltipHelper.GenerateTooltipContentForInternalUpgrade(cardTraitUpgradeData))
        {
            yield return new ValueTuple<TooltipContent, bool>(tooltipContent, false);
        }
    }

    /// <summary>
    /// Yields the healer tooltip first, then, for the pyre heart only, the explainer followed by
    /// its artifact tooltips. All of these are stackable in the caller.
    /// </summary>
    private static IEnumerable<TooltipContent> GetHealerAndPyreTooltips(CharacterState characterState, StatusEffectManager statusEffectManager, SaveManager saveManager)
    {
        var healerEffectState = characterState.GetHealerEffect();

        if (healerEffectState != null && TooltipUI.TryGetCharacterHealerContent(healerEffectState, statusEffectManager, out var healerTooltipContent))
        {
            // Keyed by the healer effect's class name and forced to the default design.
            healerTooltipContent.tooltipId = healerEffectState.GetCardEffect().GetType().Name;
            healerTooltipContent.designType = TooltipDesigner.TooltipDesignType.Default;
            yield return healerTooltipContent;
        }

        if (characterState.IsPyreHeart())
        {
            yield return new TooltipContent(null, PyreExplainerKey.Localize(), TooltipDesigner.TooltipDesignType.Default, PyreExplainerKey);
            // Display the currently active artifacts, but don't include Flux
            var tooltips = new List<TooltipContent>();
            // The main item gives the artifact's name and description.
            TooltipGenerator.GetRelicTooltips(tooltips, saveManager.GetActiveSavePyreArtifactState(), statusEffectManager, saveManager.RelicManager, TooltipGenerator.OptionalFlags.MainItem, saveManager);
            // The list is filled eagerly before the first artifact tooltip is yielded.
            foreach (var tooltip in tooltips)
            {
                yield return tooltip;
            }
        }
    }

    /// <summary>
    /// Returns all additional tooltips for a character ability with an indication if it's unstackable.
    /// </summary>
    public static IEnumerable<(TooltipContent, bool isUnstackable)> GetAbilityTooltips(CharacterState characterState, StatusEffectManager statusEffectManager, SaveManager saveManager) {
        // Clears the same set GetAdditionalTooltipContents uses, so this enumeration starts with
        // no seen ids.
        seenTooltipIds.Clear();
        foreach (var (content, isUnstackable) in GetAbilityTooltipsImpl(characterState, true, statusEffectManager, saveManager))
        {
            if (!isUnstackable && seenTooltipIds.Contains(content.tooltipId))
            {
                // skip issues with same effects applied more than once
                continue;
            }

            yield return new ValueTuple<TooltipContent, bool>(content, isUnstackable);
            seenTooltipIds.Add(content.tooltipId);
        }
    }

    /// <summary>
    /// Yields nothing when the character has no unit ability. When includeAbilityDesc is true, the
    /// unit_ability description comes first, then the ability card's effects with inline titles,
    /// then its supported, non-suppressed traits.
    /// </summary>
    private static IEnumerable<(TooltipContent, bool)> GetAbilityTooltipsImpl(CharacterState characterState, bool includeAbilityDesc, StatusEffectManager statusEffectManager, SaveManager saveManager)
    {
        if (!characterState.HasUnitAbility())
        {
            yield break;
        }

        if (includeAbilityDesc)
        {
            var statusEffectState = characterState.GetStatusEffect("unit_ability");
            // Without the unit_ability status, this returns before the effect and trait tooltips
            // as well.
            if (statusEffectState == null) yield break;
            if (CardTooltipHelper.TryGetStatusEffectTooltipContent(statusEffectState.GetStatusId(), statusEffectManager, out var unitAbilityTooltip))
            {
                // The stack count is fixed at 1 for the ability description.
                TooltipContent content = TooltipUI.GetStatusEffectCharacterContent(statusEffectState, 1, statusEffectManager, characterState);
                // placeholder replacement again
                unitAbilityTooltip.title = content.title;
                unitAbilityTooltip.body = content.body;
                yield return new ValueTuple<TooltipContent, bool>(unitAbilityTooltip, false);
            }
        }

        var cardState = characterState.GetUnitAbilityCardState();
        foreach (var cardEffect in cardState.GetEffectStates())
        {
            foreach (var tooltipContent in CardTooltipHelper.GetCardEffectTooltipContents(cardEffect, TooltipUI.TitleStyle.Inline, saveManager))
            {
                yield return new ValueTuple<TooltipContent, bool>(tooltipContent, false);
            }
        }

        // Traits
        foreach (var cardTraitState in cardState.GetTraitStates())
        {
            // Skips traits that tooltips do not support, and traits whose data suppresses the
            // tooltip.
            if (!TooltipContainer.TraitSupportedInTooltips(cardTraitState.GetTraitStateName()) || cardTraitState.GetCardTraitData().GetTooltipSuppressed()) continue;
            foreach (var characterTooltip in GetCharacterTraitTooltips(characterState, cardTraitState, statusEffectManager))
            {
                yield return characterTooltip;
            }
        }
    }
}
