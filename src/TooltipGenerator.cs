/*
 * Builds lists of TooltipContent entries for relics, for character previews and for hero
 * covenants, and answers how many stacks of a status covenants add to a character.
 * GetRelicTooltips is the main entry point. It clears the caller's list, then runs a fixed series
 * of private Add methods over the relic's initialized effects. Each of those methods appends
 * entries for one kind of effect. Status, trigger and generated-content entries are built by
 * shared public helpers (AddStatusEffectTooltip, GetCharacterTriggerTooltip and the
 * trigger-definition builders), which the character and covenant paths reuse. No step removes
 * duplicates, so the same status or keyword can appear more than once when several effects name
 * it.
 */
using LansaLix;
using LansaLix.Logging;
using System.Collections.Generic;
using System.Text;

public static class TooltipGenerator
{
    /// <summary>
    /// Bit flags passed to GetRelicTooltips; members can be combined with bitwise OR and are tested
    /// with HasFlag.
    /// </summary>
    [System.Flags]
    public enum OptionalFlags : byte
    {
        None   = 0,
        MainItem = 1,
        Lore = 2,
        ForceLore = 4,
        ShowIcon = 8,
        /// <summary>
        /// Composite value 9 (ShowIcon 8 | MainItem 1), so HasFlag(DynamicInfo) is true only when
        /// both bits are set; for example MainItem | ShowIcon qualifies, but MainItem alone does
        /// not.
        /// </summary>
        DynamicInfo = ShowIcon | 1,
    }

    /// <summary>
    /// Literal written into the size tag of a trigger's extra tooltip text where a percentage would
    /// normally go; see GetTriggerDefinitionTooltipContent.
    /// </summary>
    private const string ADDITIONAL_TEXT_SIZE_MARKER = "ADDITIONAL_TEXT_SIZE";

    /// <summary>
    /// Fills the caller-owned list in a fixed order: the optional main entry, then each effect
    /// category in the order called below, then optional lore. The order of these calls is the
    /// order in which entries reach the list. The default flags value is Lore, and the only lore
    /// check below is for ForceLore.
    /// </summary>
    public static void GetRelicTooltips(List<TooltipContent> tooltips, RelicState relicState, StatusEffectManager statusEffectManager, RelicManager relicManager = null, OptionalFlags flags = OptionalFlags.Lore, SaveManager saveManager = null)
    {
        // Clearing first means a null relic or manager leaves an empty list rather than stale
        // entries from an earlier call.
        tooltips.Clear();

        if (relicState == null || statusEffectManager == null)
        {
            return;
        }

        // The relic's own title entry is added only on request. It goes first because the category
        // methods below only append after it.
        if (flags.HasFlag(OptionalFlags.MainItem))
        {
            // The description's dynamic-info argument is true only when both the MainItem and
            // ShowIcon bits are set, because DynamicInfo is their combination.
            TooltipContent mainContent = new TooltipContent(relicState.GetName(), relicState.GetDescription(null, flags.HasFlag(OptionalFlags.DynamicInfo)), TooltipDesigner.TooltipDesignType.RelicTitle);
            // The small icon is attached to the content area only when ShowIcon is set; otherwise
            // the main entry has no icon.
            if (flags.HasFlag(OptionalFlags.ShowIcon))
            {
                mainContent.icon = relicState.GetIconSmall();
                mainContent.iconPosition = TooltipUI.IconPosition.Content;
            }
            tooltips.Add(mainContent);
        }

        AddCardEffectTooltips(tooltips, relicState);
        AddStatusEffectTooltips(tooltips, relicState, statusEffectManager, relicManager);
        AddTriggerTooltips(tooltips, relicState, statusEffectManager);
        AddModifyExhaustTooltips(tooltips, relicState, statusEffectManager);
        AddUpgradeTooltips(tooltips, relicState, statusEffectManager, relicManager);
        AddCardModifierTooltips(tooltips, relicState);
        AddGeneratedRelicTooltips(tooltips, relicState, saveManager);
        AddGeneratedCardTooltips(tooltips, relicState, saveManager);
        // FromSin is passed as the isEnemy argument, so generated characters from such relics are
        // described as enemies.
        AddGeneratedCharacterTooltips(tooltips, relicState, saveManager, relicState.FromSin);
        AddGeneratedTrainRoomAttachmentCardUpgradeDataTooltips(tooltips, relicState, statusEffectManager, relicManager);
        AddAdditionalTooltips(tooltips, relicState, statusEffectManager, relicManager, saveManager);

        // Lore entries come last and only with ForceLore; the plain Lore bit is not tested here.
        if (flags.HasFlag(OptionalFlags.ForceLore))
        {
            AddRelicLoreTooltips(tooltips, relicState, statusEffectManager);
        }
    }

    /// <summary>
    /// Builds a fresh list for a character preview. The order is: name and description title,
    /// healer ability, starting statuses, triggers, then the content of each room modifier.
    /// Triggers are keyed with the "charpreview" context and their position in GetTriggers.
    /// </summary>
    public static List<TooltipContent> GetCharacterPreviewTooltips(CharacterData characterData, StatusEffectManager statusEffectManager, CharacterStatAdjustment statAdjustment, CharacterStatusEffectAdjustments statusAdjustments)
    {
        List<TooltipContent> tooltips = new List<TooltipContent>();

        // The stat and status adjustments are passed through so the generated description reflects
        // the adjusted values; the same status adjustments also reach each trigger's localization
        // further down.
        string characterDescription = CardTooltipHelper.GetTooltipContentForGeneratedCharacter(characterData, null, -1, false, true, statAdjustment, statusAdjustments);
        tooltips.Add(new TooltipContent(characterData.GetName(), characterDescription, TooltipDesigner.TooltipDesignType.Title));

        AddSpecialAbilityTooltips(tooltips, characterData, statusEffectManager);

        foreach (StatusEffectStackData startingStatusData in characterData.GetStartingStatusEffects())
        {
            // The relic manager comes from the status effect manager, so relic-based magnitude
            // changes show up in the preview text.
            AddStatusEffectTooltip(tooltips, startingStatusData.statusId, statusEffectManager, statusEffectManager.GetRelicManager());
        }

        // The index counts every trigger, including special-ability ones that
        // GetCharacterTriggerTooltip skips, so each trigger's key index matches its position in
        // the list.
        int triggerIndex = 0;
        foreach (CharacterTriggerData trigger in characterData.GetTriggers())
        {
            GetCharacterTriggerTooltip(statusEffectManager, trigger, triggerIndex, "charpreview", tooltips, statusAdjustments);
            triggerIndex++;
        }

        foreach (RoomModifierData roomModData in characterData.GetRoomModifiersData())
        {
            foreach (StatusEffectStackData startingStatusData in roomModData.GetParamStatusEffects())
            {
                AddStatusEffectTooltip(tooltips, startingStatusData.statusId, statusEffectManager, statusEffectManager.GetRelicManager());
            }

            string titleLocKey = roomModData.GetExtraTooltipTitleKey();
            // An empty title key means the room modifier has no extra keyword tooltip; the body
            // key is localized only when a title exists.
            if (titleLocKey != string.Empty)
            {
                tooltips.Add(new TooltipContent(titleLocKey.Localize(), roomModData.GetExtraTooltipBodyKey().Localize(), TooltipDesigner.TooltipDesignType.Keyword, titleLocKey));
            }

            // Some room modifier classes are mapped, by class name, to a status whose tooltip
            // should accompany them; unmapped classes add nothing here.
            if (CardTooltipContainer.RoomModsWithStatusEffectTooltip.ContainsKey(roomModData.GetRoomStateModifierClassName()))
            {
                string statusID = CardTooltipContainer.RoomModsWithStatusEffectTooltip[roomModData.GetRoomStateModifierClassName()];
                AddStatusEffectTooltip(tooltips, statusID, statusEffectManager, statusEffectManager.GetRelicManager());
            }

            foreach (var content in roomModData.GetAdditionalTooltips())
            {
                // Additional tooltip entries that the helper cannot resolve are skipped silently.
                if (CardTooltipHelper.TryGetAdditionalTooltipContent(content, out TooltipContent tooltipContent))
                {
                    tooltips.Add(tooltipContent);
                }
            }
        }

        return tooltips;
    }

    /// <summary>
    /// Appends to the caller's list, without clearing it, the tooltips for every covenant effect
    /// that applies to this hero. Spawn status effects add status tooltips, and trigger effects
    /// valid for the hero team add trigger tooltips keyed with the "covenant" context.
    /// </summary>
    public static void GetAdditionalCovenantTooltipsForHeroes(CharacterData characterData, SaveManager saveManager, StatusEffectManager statusEffectManager, List<TooltipContent> tooltips)
    {
        foreach (CovenantState item in saveManager.GetCovenants())
        {
            foreach (IRelicEffect effect in item.GetEffects())
            {
                if (effect is RelicEffectAddStatusEffectOnSpawn spawnEffect && spawnEffect.CharacterIsValid(characterData))
                {
                    foreach (StatusEffectStackData statusToAdd in spawnEffect.GetStatusEffects())
                    {
                        AddStatusEffectTooltip(tooltips, statusToAdd.statusId, statusEffectManager, statusEffectManager.GetRelicManager());
                    }
                }
                else if (effect is RelicEffectAddTrigger triggerEffect && triggerEffect.CharacterIsValid(characterData, Team.Type.Heroes))
                {
                    List<CharacterTriggerData> triggerData = triggerEffect.GetTriggerData();
                    if (triggerData != null)
                    {
                        int triggerIndex = 0;
                        foreach (CharacterTriggerData data in triggerData)
                        {
                            // Hidden triggers are skipped entirely here, even their inner status
                            // tooltips. GetCharacterTriggerTooltip, by contrast, would still add
                            // those for a hidden trigger.
                            if (!data.GetHideVisualAndIgnoreSilence())
                            {
                                GetCharacterTriggerTooltip(statusEffectManager, data, triggerIndex, "covenant", tooltips);
                            }
                            // The index advances for hidden triggers too, so keys stay tied to
                            // list position; for example the third trigger gets index 2 even if
                            // the first was hidden.
                            triggerIndex++;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the count of the first matching status found, searching saved covenants and their
    /// effects in order; later matches are not added. Returns 0 when either argument is null or
    /// nothing matches.
    /// </summary>
    public static int GetStatusEffectStacksAddedByCovenants(string queryStatusId, CharacterData characterData, SaveManager saveManager)
    {
        if (characterData == null || saveManager == null)
        {
            return 0;
        }

        foreach (var savedCovenant in saveManager.GetCovenants())
        {
            foreach (IRelicEffect item in savedCovenant.GetEffects())
            {
                if (item is RelicEffectAddStatusEffectOnSpawn spawnEffect && spawnEffect.CharacterIsValid(characterData))
                {
                    foreach (StatusEffectStackData statusToAdd in spawnEffect.GetStatusEffects())
                    {
                        if (statusToAdd.statusId == queryStatusId)
                        {
                            return statusToAdd.count;
                        }
                    }
                }
            }
        }

        return 0;
    }

    /// <summary>
    /// Same search as the saved-covenant version but over a single CovenantData. Effects are
    /// matched by their class-or-state name string, and characters by ID, not by CharacterIsValid.
    /// </summary>
    public static int GetStatusEffectStacksAddedByCovenant(string queryStatusId, CovenantData covenantData, CharacterData characterData)
    {
        if (covenantData == null || characterData == null)
        {
            return 0;
        }

        foreach (var effect in covenantData.GetEffects())
        {
            // Compared as a string because CovenantData holds effect data rather than instantiated
            // IRelicEffect objects.
            if (effect.GetEffectClassOrStateName() == "RelicEffectAddStatusEffectOnSpawn")
            {
                foreach (var character in effect.GetParamCharacters())
                {
                    // Character identity is decided by ID equality; with no listed character
                    // matching, the effect is ignored.
                    if (characterData.GetID() == character.GetID())
                    {
                        foreach (var statusToAdd in effect.GetParamStatusEffects())
                        {
                            if (statusToAdd.statusId == queryStatusId)
                            {
                                return statusToAdd.count;
                            }
                        }
                    }
                }
            }
        }

        return 0;
    }

    /// <summary>
    /// Adds one trigger's definition tooltip plus tooltips derived from its card effects.
    /// Special-ability triggers add nothing at all. Hidden triggers skip only the definition entry
    /// and still contribute inner status and generated-card entries.
    /// </summary>
    public static void GetCharacterTriggerTooltip(StatusEffectManager statusEffectManager, CharacterTriggerData trigger, int triggerIndex, string triggerContext, List<TooltipContent> tooltips, CharacterStatusEffectAdjustments statusAdjustments = null)
    {
        if (CharacterTriggerData.IsSpecialAbilityTrigger(trigger.GetTrigger()))
        {
            return;
        }

        if (!trigger.GetHideVisualAndIgnoreSilence())
        {
            AddTriggerDefinitionTooltip(tooltips, trigger, triggerIndex, triggerContext, statusEffectManager, statusAdjustments);
        }

        // Each effect gets its own fresh list of inner status IDs, so statuses from one effect do
        // not carry into the next.
        foreach (CardEffectData effectData in trigger.GetEffects())
        {
            List<string> innerStatuses = new List<string>();
            System.Type effectStateType = effectData.GetEffectStateType();
            // A state type that cannot be resolved is logged and that effect is skipped; the
            // remaining effects are still processed.
            if (effectStateType == null)
            {
                Log.Error(LogGroups.Engine, "Cannot get CardEffectState with name: '" + effectData.GetEffectStateName() + "' - the CardEffectState class may have been deleted or renamed");
                continue;
            }
            // Only effect types registered in EffectsSupportedInTooltips report inner statuses.
            // For other types the method stays null and innerStatuses stays empty.
            CardTooltipHelper.EffectsSupportedInTooltips.TryGetValue(effectStateType, out var getStatusesInTooltipMethod);
            if (getStatusesInTooltipMethod != null)
            {
                getStatusesInTooltipMethod.Invoke(effectData, ref innerStatuses);
            }
            foreach (var innerStatus in innerStatuses)
            {
                AddStatusEffectTooltip(tooltips, innerStatus, statusEffectManager, statusEffectManager.GetRelicManager());
            }

            // The hide-tooltip flag suppresses only the generated-card entry, not the status
            // entries added above.
            if (!effectData.GetHideTooltip())
            {
                CardData cardDataForTooltip = effectData.GetGeneratedCardDataForTooltip();
                if (cardDataForTooltip != null)
                {
                    // The card ID is used as the tooltip's key, so two effects generating the same
                    // card produce entries with the same key.
                    tooltips.Add(new TooltipContent("CardEffectAddBattleCard_TooltipTitle".Localize(), CardTooltipHelper.GetTooltipContentForGeneratedCard(cardDataForTooltip), TooltipDesigner.TooltipDesignType.Default, cardDataForTooltip.GetID()));
                }
            }
        }
    }

    /// <summary>
    /// For relic effects that carry card effect data, adds the statusless card-effect tooltip where
    /// one exists, then any additional tooltips each card effect declares.
    /// </summary>
    private static void AddCardEffectTooltips(List<TooltipContent> tooltips, RelicState relicState)
    {
        foreach (IRelicEffect effect in relicState.GetEffects())
        {
            // Effects that are not initialized are skipped here and in every other per-effect
            // method below, so their data is never read.
            if (!effect.IsInitialized()) continue;

            if (effect is ICardEffectRelicEffect cardEffectRelicEffect)
            {
                IReadOnlyList<CardEffectData> cardEffects = cardEffectRelicEffect.GetParamCardEffectData();
                if (cardEffects != null)
                {
                    foreach (CardEffectData cardEffect in cardEffects)
                    {
                        if (CardTooltipHelper.TryGetStatuslessCardEffectsTooltipContent(cardEffect, out TooltipContent statuslessTooltips))
                        {
                            tooltips.Add(statuslessTooltips);
                        }

                        foreach (var content in cardEffect.GetAdditionalTooltips())
                        {
                            if (CardTooltipHelper.TryGetAdditionalTooltipContent(content, out TooltipContent tooltipContent))
                            {
                                tooltips.Add(tooltipContent);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Adds one title/description entry for each train room attachment upgrade a relic effect would
    /// generate. The keys are localized with a context built from that upgrade, so its values fill
    /// the text.
    /// </summary>
    private static void AddGeneratedTrainRoomAttachmentCardUpgradeDataTooltips(List<TooltipContent> tooltips, RelicState relicState, StatusEffectManager statusEffectManager, RelicManager relicManager)
    {
        foreach (IRelicEffect effect in relicState.GetEffects())
        {
            if (!effect.IsInitialized()) continue;

            if( effect is ITrainRoomAttachmentGeneratingRelicEffect trainRoomAttachmentGeneratorRelicEffect)
            {
                CardUpgradeData upgradeData = trainRoomAttachmentGeneratorRelicEffect.GetGeneratedTrainRoomAttachmentCardUpgradeDataForTooltip();
                if(upgradeData != null)
                {
                    var localizationContext = new CardEffectLocalizationContext(upgradeData);

                    // This constructor call passes no design type, unlike the other entries built
                    // in this class.
                    tooltips.Add(new TooltipContent(upgradeData.GetUpgradeTitleKey().Localize(localizationContext),
                                                    upgradeData.GetUpgradeDescriptionKey().Localize(localizationContext)));
                }
            }
        }
    }

    /// <summary>
    /// Adds a generic definition entry for each trigger-based relic effect. It is built from the
    /// trigger type alone, so it carries no character-specific description.
    /// </summary>
    private static void AddTriggerTooltips(List<TooltipContent> tooltips, RelicState relicState, StatusEffectManager statusEffectManager)
    {
        foreach (IRelicEffect effect in relicState.GetEffects())
        {
            if (!effect.IsInitialized()) continue;

            // The suppression check is on the base effect and runs before the interface test, so
            // it can silence any effect, not only trigger effects.
            if (effect.GetTriggerTooltipsSuppressed())
            {
                continue;
            }

            if (effect is ITriggerRelicEffect triggerRelicEffect)
            {
                CharacterTriggerData.Trigger trigger = triggerRelicEffect.GetTrigger();
                if (!(triggerRelicEffect.HideTriggerTooltip()))
                {
                    tooltips.Add(GetTriggerDefinitionTooltip(trigger, statusEffectManager));
                }
            }
        }
    }

    /// <summary>
    /// Adds a status tooltip for each status stack listed by status-granting relic effects. Effects
    /// returning a null array add nothing.
    /// </summary>
    private static void AddStatusEffectTooltips(List<TooltipContent> tooltips, RelicState relicState, StatusEffectManager statusEffectManager, RelicManager relicManager)
    {
        foreach (IRelicEffect effect in relicState.GetEffects())
        {
            if (!effect.IsInitialized()) continue;

            if (effect is IStatusEffectRelicEffect statusEffect)
            {
                StatusEffectStackData[] effectStacks = statusEffect.GetStatusEffects();
                if (effectStacks != null)
                {
                    foreach (var stack in effectStacks)
                    {
                        AddStatusEffectTooltip(tooltips, stack.statusId, statusEffectManager, relicManager);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Each exhaust-modifying effect adds the same Exhaust keyword entry, so two such effects
    /// produce two identical entries.
    /// </summary>
    private static void AddModifyExhaustTooltips(List<TooltipContent> tooltips, RelicState relicState, StatusEffectManager statusEffectManager)
    {
        foreach (IRelicEffect effect in relicState.GetEffects())
        {
            if (!effect.IsInitialized()) continue;

            if (effect is IExhaustRelicEffect exhaustRelicEffect)
            {
                string title = "CardTraitExhaustState_CardText".Localize();
                string body = "CardTraitExhaustState_TooltipText".Localize();
                tooltips.Add(new TooltipContent(title, body, TooltipDesigner.TooltipDesignType.Keyword));
            }
        }
    }

    /// <summary>
    /// Finds the card upgrade behind each effect and expands it into tooltips. These cover an
    /// optional title/description, applied statuses, traits supported in tooltips, trigger keywords
    /// and, when a save manager exists, a unit ability with its effect and trigger tooltips.
    /// </summary>
    private static void AddUpgradeTooltips(List<TooltipContent> tooltips, RelicState relicState, StatusEffectManager statusEffectManager, RelicManager relicManager)
    {
        foreach (var effect in relicState.GetEffects())
        {
            if (!effect.IsInitialized()) continue;

            CardUpgradeData cardUpgradeData = null;
            // Card upgrade and duplicator effects read the upgrade from their source effect data;
            // every other effect asks its card effect data or state, which may return null.
            if (effect is RelicEffectCardUpgrade cardUpgradeEffect)
            {
                cardUpgradeData = cardUpgradeEffect.SourceRelicEffectData.GetParamCardUpgradeData();
            }
            else if (effect is RelicEffectCardDuplicator cardDuplicatorEffect)
            {
                cardUpgradeData = cardDuplicatorEffect.SourceRelicEffectData.GetParamCardUpgradeData();
            }
            else
            {
                cardUpgradeData = effect.GetCardEffectDataOrState().GetParamCardUpgradeData();
            }

            if (cardUpgradeData != null)
            {
                // The upgrade's own title and description are shown only for start-of-run card
                // additions that opt in; other effects show only the parts broken out below.
                if (effect is RelicEffectAddCardsStartOfRun addCardEffect && addCardEffect.IncludeCardUpgradeTitleAndDescriptionInTooltip)
                {
                    var localizationContext = new CardEffectLocalizationContext(cardUpgradeData);
                    tooltips.Add(new TooltipContent(cardUpgradeData.GetUpgradeTitleKey().Localize(localizationContext),
                                                    cardUpgradeData.GetUpgradeDescriptionKey().Localize(localizationContext),
                                                    TooltipDesigner.TooltipDesignType.Default));
                }

                foreach (StatusEffectStackData upgradeStatus in cardUpgradeData.GetStatusEffectUpgrades())
                {
                    // A count of 0 or more counts as applied, so only negative counts are left
                    // out; for example a count of -1 adds no tooltip.
                    bool isApplied = upgradeStatus.count >= 0;
                    // there are some special status effect resets that remove 0 magnitude things. don't display them
                    if (isApplied)
                    {
                        AddStatusEffectTooltip(tooltips, upgradeStatus.statusId, statusEffectManager, relicManager);
                    }
                }

                foreach (CardTraitData upgradeTrait in cardUpgradeData.GetTraitDataUpgrades())
                {
                    var traitStateName = upgradeTrait.GetTraitStateName();
                    // Only trait states registered as supported are instantiated; any others
                    // produce no entry.
                    if (TooltipContainer.TraitSupportedInTooltips(traitStateName))
                    {
                        // The trait state is created by reflection from its type name and set up
                        // with the trait data, so its own getters supply the title and text.
                        var traitState = (CardTraitState)System.Activator.CreateInstance(LansaLix.TypeNameCache.GetType(traitStateName));
                        traitState.Setup(upgradeTrait, null);
                        
                        string traitTitle = traitState.GetCardTooltipTitle();
                        string traitDescription = traitState.GetCardTooltipText();
                        TooltipDesigner.TooltipDesignType traitDesignType = statusEffectManager.GetTooltipDesignType(traitState, TooltipDesigner.TooltipDesignType.Keyword);
                        // When the trait gives no tooltip text, the text is looked up from a key
                        // built from the trait state's class name.
                        if (string.IsNullOrEmpty(traitDescription))
                        {
                            traitDescription = CardTraitData.GetTraitTooltipTextLocalizationKey(traitState.GetType().Name).Localize();
                        }

                        tooltips.Add(new TooltipContent(traitTitle, traitDescription, traitDesignType));
                        // The trait may append extra entries directly after its own keyword entry.
                        traitState.CreateAdditionalTooltips(tooltips);
                    }
                }

                foreach (CharacterTriggerData trigger in cardUpgradeData.GetCharacterTriggerUpgrades())
                {
                    var triggerType = trigger.GetTrigger();
                    string triggerTitle = CharacterTriggerData.GetKeywordText(triggerType);
                    string triggerBody = CharacterTriggerData.GetTooltipText(triggerType);
                    tooltips.Add(new TooltipContent(triggerTitle, triggerBody, TooltipDesigner.TooltipDesignType.Trigger));
                }

                // Without a game-manager instance the save manager is null, and the unit ability
                // section is skipped entirely.
                var saveManager = AllGameManagers.Instance != null ? AllGameManagers.Instance.GetSaveManager() : null;
                var unitAbilityUpgrade = cardUpgradeData.GetUnitAbilityUpgrade();
                if (unitAbilityUpgrade != null && saveManager != null)
                {
                    // A temporary CardState is set up from the ability card so that its effect
                    // states and triggers can be listed.
                    CardState cardState = new CardState();
                    cardState.Setup(unitAbilityUpgrade, saveManager);
                    string abilityTitle = TooltipUI.FormatTitleWithIcon(unitAbilityUpgrade.GetNameKey().Localize(),
                                                                        statusEffectManager.GetTMPSpriteTag("unit_ability"));
                    string abilityDescription = TooltipUI.AppendUnitAbilityDescToStatusEffectBody(string.Empty, cardState);
                    tooltips.Add(new TooltipContent(abilityTitle, abilityDescription, TooltipDesigner.TooltipDesignType.Ability));
                    foreach (CardEffectState effectState in cardState.GetEffectStates())
                    {
                        ICardEffect cardEffect = effectState.GetCardEffect();
                        // Spawn-monster effects skip the standard effect tooltips but still go
                        // through the additional-tooltip step below.
                        if (cardEffect is not CardEffectSpawnMonster)
                        {
                            foreach (var cardEffectTooltip in CardTooltipHelper.GetCardEffectTooltipContents(effectState, TooltipUI.TitleStyle.Normal, saveManager))
                            {
                                tooltips.Add(cardEffectTooltip);
                            }
                        }

                        // The extra list only lives for this using block, so its entries are
                        // copied into the result before the block ends.
                        using (LansaLix.GenericPools.GetList(out List<TooltipContent> extraTooltips))
                        {
                            if (cardEffect.CreateAdditionalTooltips(effectState.GetSourceCardEffectData(), extraTooltips, saveManager, cardState))
                            {
                                foreach (var cardEffectTooltip in extraTooltips)
                                {
                                    tooltips.Add(cardEffectTooltip);
                                }
                            }
                        }
                    }

                    // Card effects nested inside the ability card's triggers get the same tooltip
                    // treatment as its direct effects.
                    foreach (CardTriggerEffectState cardTriggerEffectState in cardState.GetTriggers())
                    {
                        foreach (CardEffectState triggerParam in cardTriggerEffectState.GetCardEffectParams())
                        {
                            foreach (var cardEffectTooltip in CardTooltipHelper.GetCardEffectTooltipContents(triggerParam, TooltipUI.TitleStyle.Normal, saveManager))
                            {
                                tooltips.Add(cardEffectTooltip);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Adds a keyword entry for each card-modifier relic effect whose GetTooltip reports that it
    /// has one.
    /// </summary>
    private static void AddCardModifierTooltips(List<TooltipContent> tooltips, RelicState relicState)
    {
        foreach (IRelicEffect effect in relicState.GetEffects())
        {
            if (!effect.IsInitialized()) continue;

            if (effect is ICardModifierRelicEffect cardModifierRelicEffect)
            {
                if (cardModifierRelicEffect.GetTooltip(out string title, out string body))
                {
                    tooltips.Add(new TooltipContent(title, body, TooltipDesigner.TooltipDesignType.Keyword));
                }
            }
        }
    }

    /// <summary>
    /// Adds an entry for each generated card and then for each converted card. Generated entries
    /// are titled as battle cards only when the effect reports isBattleCard; otherwise the title is
    /// empty. Converted entries always use the convert title.
    /// </summary>
    private static void AddGeneratedCardTooltips(List<TooltipContent> tooltips, RelicState relicState, SaveManager saveManager)
    {
        foreach (IRelicEffect effect in relicState.GetEffects())
        {
            if (!effect.IsInitialized()) continue;

            if (effect is ICardGeneratingRelicEffect generatingEffect)
            {
                List<CardData> generatedCardData = generatingEffect.GetGeneratedCardDataForTooltip();
                List<CardState> generatedCardState = generatingEffect.GetGeneratedCardStateForTooltip(out bool isBattleCard);
                // A length mismatch is only logged. If there are more states than data, the extra
                // states are ignored. If there are fewer, the missing states are passed as null.
                if (generatedCardData.Count != generatedCardState.Count)
                {
                    Log.Error(LogGroups.UI, $"Card data and card state lengths do not match for tooltips: {generatedCardData.Count} vs {generatedCardState.Count}");
                }

                for (int i = 0; i < generatedCardData.Count; i++)
                {
                    string title = isBattleCard ? "CardEffectAddBattleCard_TooltipTitle".Localize() : string.Empty;
                    // The index check passes null as the state when there are fewer states than
                    // data entries.
                    string content = CardTooltipHelper.GetTooltipContentForGeneratedCard(generatedCardData[i], i < generatedCardState.Count ? generatedCardState[i] : null, saveManager);
                    tooltips.Add(new TooltipContent(title, content, TooltipDesigner.TooltipDesignType.Default, generatedCardData[i].GetID()));
                }
            }
            if (effect is ICardConvertingRelicEffect convertingEffect)
            {
                // Both lists exist only within the using block and are filled by the effect
                // through ref, so all reads happen inside it.
                using (GenericPools.GetList(out List<CardData> generatedCardData))
                using (GenericPools.GetList(out List<CardState> generatedCardState))
                {
                    convertingEffect.GetConvertedCardDataForTooltip(ref generatedCardData);
                    convertingEffect.GetConvertedCardStateForTooltip(ref generatedCardState);
                    if (generatedCardData.Count != generatedCardState.Count)
                    {
                        Log.Error(LogGroups.UI, $"Card data and card state lengths do not match for tooltips: {generatedCardData.Count} vs {generatedCardState.Count}");
                    }

                    for (int i = 0; i < generatedCardData.Count; i++)
                    {
                        string title = "CardEffectConvertBattleCard_TooltipTitle".Localize();
                        string content = CardTooltipHelper.GetTooltipContentForGeneratedCard(generatedCardData[i], generatedCardState[i], saveManager);
                        tooltips.Add(new TooltipContent(title, content, TooltipDesigner.TooltipDesignType.Default, generatedCardData[i].GetID()));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Adds an entry for each relic generated by a relic effect. It has a null title, and its
    /// description starts with the bold relic name and a line break followed by the localized
    /// description.
    /// </summary>
    private static void AddGeneratedRelicTooltips(List<TooltipContent> tooltips, RelicState relicState, SaveManager saveManager)
    {
        foreach (IRelicEffect effect in relicState.GetEffects())
        {
            if (!effect.IsInitialized()) continue;

            if (effect is IRelicGeneratingRelicEffect generatingEffect)
            {
                RelicData generatedRelic = generatingEffect.GetGeneratedRelicDataForTooltip();
                if (generatedRelic != null)
                {
                    string title = null; 
                    // Localizing with a context built from the generated relic lets its own values
                    // fill the description text.
                    string description = "<b>" + generatedRelic.GetName() + "</b><br>" + generatedRelic.GetDescriptionKey().Localize(new CardEffectLocalizationContext(generatedRelic));
                    tooltips.Add(new TooltipContent(title, description, TooltipDesigner.TooltipDesignType.Default));
                }
            }
        }
    }

    /// <summary>
    /// Adds a spawn-titled entry for each character a relic effect generates, keyed by character
    /// ID. isEnemy changes how the helper describes the character.
    /// </summary>
    private static void AddGeneratedCharacterTooltips(List<TooltipContent> tooltips, RelicState relicState, SaveManager saveManager, bool isEnemy)
    {
        foreach (IRelicEffect effect in relicState.GetEffects())
        {
            if (!effect.IsInitialized()) continue;

            if (effect is ICharacterGeneratingRelicEffect generatingEffect)
            {
                CharacterData generatedCharacter = generatingEffect.GetGeneratedCharacterDataForTooltip();
                if (generatedCharacter != null)
                {
                    string title = "CardEffectSpawnMonster_TooltipTitle".Localize();
                    string content = CardTooltipHelper.GetTooltipContentForGeneratedCharacter(generatedCharacter,saveManager, -1, true, isEnemy);
                    tooltips.Add(new TooltipContent(title, content, TooltipDesigner.TooltipDesignType.Default, generatedCharacter.GetID()));
                }
            }
        }
    }

    /// <summary>
    /// Adds, for each effect, its declared additional tooltips and then any dynamic tooltips it
    /// builds. The dynamic ones are copied out only when CreateAdditionalDynamicTooltips returns
    /// true.
    /// </summary>
    private static void AddAdditionalTooltips(List<TooltipContent> tooltips, RelicState relicState, StatusEffectManager statusEffectManager, RelicManager relicManager, SaveManager saveManager)
    {
        foreach (IRelicEffect effect in relicState.GetEffects())
        {
            if (!effect.IsInitialized()) continue;

            foreach (var content in effect.GetAdditionalTooltips())
            {
                // The context is built from the relic state, so values in the additional tooltip
                // text come from this relic.
                var localizationContext = new CardEffectLocalizationContext(relicState);
                if (CardTooltipHelper.TryGetAdditionalTooltipContent(content, out TooltipContent tooltipContent, localizationContext))
                {
                    tooltips.Add(tooltipContent);
                }
            }

            // The extra list is scoped to this using block, so its entries are copied into the
            // result before the block ends.
            using (LansaLix.GenericPools.GetList(out List<TooltipContent> extraTooltips))
            {
                if (effect.CreateAdditionalDynamicTooltips(extraTooltips, statusEffectManager, saveManager))
                {
                    foreach (var cardEffectTooltip in extraTooltips)
                    {
                        tooltips.Add(cardEffectTooltip);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Adds lore lines as untitled entries, keyed by their localization key. Keys without a
    /// translation are dropped, and a null key list adds nothing.
    /// </summary>
    private static void AddRelicLoreTooltips(List<TooltipContent> tooltips, RelicState relicState, StatusEffectManager statusEffectManager)
    {
        List<string> loreKeys = relicState.GetRelicLoreTooltipKeys(out RelicData.RelicLoreTooltipStyle tooltipStyle);
        if (loreKeys != null)
        {
            foreach (string loreTooltipKey in loreKeys)
            {
                if (loreTooltipKey.HasTranslation())
                {
                    // Every lore line of a relic shares one style, which the relic state reports
                    // through its out parameter.
                    TooltipDesigner.TooltipDesignType designType = GetTooltipDesignType(tooltipStyle);
                    tooltips.Add(new TooltipContent(null, loreTooltipKey.Localize(), designType, loreTooltipKey));
                }
            }
        }
    }

    /// <summary>
    /// Maps a lore style to its design type; Herzal and any unlisted style both map to LoreHerzal.
    /// </summary>
    static TooltipDesigner.TooltipDesignType GetTooltipDesignType(RelicData.RelicLoreTooltipStyle tooltipStyle)
    {
        switch (tooltipStyle)
        {
            case RelicData.RelicLoreTooltipStyle.Heph:
                return TooltipDesigner.TooltipDesignType.LoreHeph;
            case RelicData.RelicLoreTooltipStyle.Malicka:
                return TooltipDesigner.TooltipDesignType.LoreMalicka;
            case RelicData.RelicLoreTooltipStyle.Herzal:
            default:
                return TooltipDesigner.TooltipDesignType.LoreHerzal;
        }
    }

    /// <summary>
    /// Appends one status entry: an icon title, a design type from the status's display category,
    /// and a body with its magnitude. The magnitude is the status data's integer parameter plus the
    /// relic manager's per-stack modifier; for example a parameter of 3 with a modifier of 2 gives
    /// 5. Missing data gives base 0 and the Default design type.
    /// </summary>
    public static void AddStatusEffectTooltip(List<TooltipContent> tooltips, string statusId, StatusEffectManager statusEffectManager, RelicManager relicManager)
    {
        if (statusEffectManager.IsStatusEffectHidden(statusId))
        {
            return;
        }

        string statusTitle;
        if (statusEffectManager != null)
        {
            // The name is localized for a count of 1, and the sprite tag adds the status icon to
            // the title.
            statusTitle = TooltipUI.FormatTitleWithIcon(StatusEffectManager.GetLocalizedName(statusId, 1), statusEffectManager.GetTMPSpriteTag(statusId));
        }
        else
        {
            statusTitle = StatusEffectManager.GetLocalizedName(statusId, 1);
            Log.Warning(LogGroups.Gameplay, "RelicIconUI: Failed at status icon retreival, status effect manager required.");
        }

        var tooltipDesignType = TooltipDesigner.TooltipDesignType.Default;
        var statusEffectData = statusEffectManager.GetStatusEffectDataById(statusId);
        if (statusEffectData == null)
        {
            Log.Warning(LogGroups.Gameplay, "Failed to find data for status with ID '" + statusId + "', using default tooltip design type");
        }
        else
        {
            tooltipDesignType = TooltipDesigner.GetTooltipDesignType(statusEffectData.GetDisplayCategory());
        }

        int statusEffectMagnitude = statusEffectData != null ? statusEffectData.GetParamInt() : 0;
        if (relicManager != null)
        {
            // Team.Type.None is passed, so the modifier is the one reported without a team.
            statusEffectMagnitude += relicManager.GetModifiedStatusMagnitudePerStack(statusId, Team.Type.None);
        }

        string tooltipContentKey = StatusEffectManager.GetLocalizedCardTooltipTextKey(statusId);
        // The card tooltip text key is preferred; the character tooltip key is used only when the
        // card key has no translation.
        if (!tooltipContentKey.HasTranslation())
        {
            tooltipContentKey = StatusEffectManager.GetLocalizedCharacterTooltipTextKey(statusId);
        }

        string localizedStatusEffect = tooltipContentKey.Localize(new LocalizedInteger(statusEffectMagnitude));

        tooltips.Add(new TooltipContent(statusTitle, localizedStatusEffect, tooltipDesignType));
    }

    /// <summary>
    /// The only special ability handled here is the healer effect; a character without one gets no
    /// entry.
    /// </summary>
    private static void AddSpecialAbilityTooltips(List<TooltipContent> tooltips, CharacterData characterData, StatusEffectManager statusEffectManager)
    {
        var healerEffect = characterData.GetHealerEffect();
        if (healerEffect != null)
        {
            tooltips.Add(GetHealerEffectTooltipContent(healerEffect, statusEffectManager));
        }
    }

    /// <summary>
    /// Builds the heal ability entry, with the effect's integer parameter as the healed amount in
    /// the body. The effect state name is the keyword.
    /// </summary>
    private static TooltipContent GetHealerEffectTooltipContent(CardEffectData healerEffect, StatusEffectManager statusEffectManager)
    {
        string tooltipTitle = TooltipUI.FormatTitleWithIcon("CharacterAbility_CardEffectHeal_CardText".Localize(), statusEffectManager.GetTMPSpriteTag(healerEffect));
        string tooltipBody = "CharacterAbility_CardEffectHeal_TooltipText".Localize(new LocalizedIntegers(new int[] { healerEffect.GetParamInt() }));
        string keyword = healerEffect.GetEffectStateName();
        return new TooltipContent(tooltipTitle, tooltipBody, TooltipDesigner.TooltipDesignType.Default, keyword);
    }

    /// <summary>
    /// Wraps GetTriggerDefinitionTooltipContent and appends its result to the list.
    /// </summary>
    public static void AddTriggerDefinitionTooltip(List<TooltipContent> tooltips, CharacterTriggerData characterTriggerData, int triggerIndex, string triggerContext, StatusEffectManager statusEffectManager, CharacterStatusEffectAdjustments statusAdjustments = null)
    {
        tooltips.Add(GetTriggerDefinitionTooltipContent(characterTriggerData, triggerIndex, triggerContext, statusEffectManager, statusAdjustments));
    }

    /// <summary>
    /// Builds a trigger entry with an icon title when the trigger displays on characters. The body
    /// is optional small italic extra text followed by the localized description, and the key has
    /// the form "trigger-index-context"; for example index 2 in "covenant" gives
    /// "&lt;trigger&gt;-2-covenant".
    /// </summary>
    public static TooltipContent GetTriggerDefinitionTooltipContent(CharacterTriggerData characterTriggerData, int triggerIndex, string triggerContext, StatusEffectManager statusEffectManager, CharacterStatusEffectAdjustments statusAdjustments = null)
    {
        var tooltip = statusEffectManager.GetTooltipDesignType(characterTriggerData.GetTrigger());
        var trigger = characterTriggerData.GetTrigger();

        // AfterSpawnEnchant takes its design type from the display category of this trigger data
        // instead of from the trigger type alone.
        if (trigger == CharacterTriggerData.Trigger.AfterSpawnEnchant)
        {
            tooltip = TooltipDesigner.GetTooltipDesignType(statusEffectManager.GetDisplayCategory(characterTriggerData));
        }

        string title = characterTriggerData.GetKeywordText();
        if (CharacterTriggerData.ShouldDisplayOnCharacter(characterTriggerData.GetTrigger()))
        {
            title = TooltipUI.FormatTitleWithIcon(characterTriggerData.GetKeywordText(), statusEffectManager.GetTMPSpriteTag(characterTriggerData));
        }

        StringBuilder bodyBuilder = new StringBuilder();
        string extraTooltipText = characterTriggerData.GetTooltipText();
        // Status adjustments reach the localization context, so previewed values reflect them.
        string body = characterTriggerData.GetDescriptionKey().Localize(new CardEffectLocalizationContext(characterTriggerData, null, null, null, statusAdjustments));
        if (extraTooltipText != null && !string.IsNullOrEmpty(extraTooltipText))
        {
            // The extra text is italic inside a size tag whose value is the marker string. It ends
            // with a newline and resets the size to 100%, so the description that follows is full
            // size.
            bodyBuilder.AppendFormat("<size={0}%><i>{1}</i>{2}<size=100%>", ADDITIONAL_TEXT_SIZE_MARKER, extraTooltipText, System.Environment.NewLine);
        }
        if (body != null && !string.IsNullOrEmpty(body))
        {
            bodyBuilder.Append(body);
        }
        // The key combines the trigger type, index and context, so the same trigger can appear
        // under different contexts without sharing a key.
        return new TooltipContent(title, bodyBuilder.ToString(), tooltip, string.Format("{0}-{1}-{2}", trigger, triggerIndex, triggerContext));
    }

    /// <summary>
    /// Builds a generic trigger definition from the trigger type alone, using its keyword and
    /// tooltip text, with the trigger name as the key. allowSecondaryPlacement is passed through to
    /// TooltipContent along with a fixed false argument.
    /// </summary>
    public static TooltipContent GetTriggerDefinitionTooltip(CharacterTriggerData.Trigger trigger, StatusEffectManager statusEffectManager, bool allowSecondaryPlacement = false)
    {
        var tooltip = statusEffectManager.GetTooltipDesignType(trigger);
        string title = CharacterTriggerData.GetKeywordText(trigger);
        if (CharacterTriggerData.ShouldDisplayOnCharacter(trigger))
        {
            title = TooltipUI.FormatTitleWithIcon(title, statusEffectManager?.GetTMPSpriteTag(trigger));
        }
        return new TooltipContent(title, CharacterTriggerData.GetTooltipText(trigger), tooltip, trigger.ToString(), allowSecondaryPlacement, false);
    }
}
