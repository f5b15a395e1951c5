/*
 * Builds tooltip content for card effects, card triggers, generated cards and characters, and card
 * upgrades, and picks the tooltip side layout from the screen aspect ratio. The two
 * GetCardEffectTooltipContents overloads are lazy iterators that yield entries in a fixed order:
 * the statusless keyword, spawned characters, added cards, status effects, the trigger, upgrade
 * statuses and then additional tooltips. The TryGet helpers each fill one TooltipContent and
 * report whether it applies. For status tooltips, TryGetStatusEffectTooltipContent supplies the
 * design type and id, and TooltipUI then fills in the title and body. The text builders and the
 * trigger tooltip call share one static StringBuilder, which each text builder clears before it
 * writes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

public static class CardTooltipHelper
{
    /// <summary>
    /// Aspect ratios are stored as width divided by height, times 1000 and rounded. For example,
    /// 1920x1080 gives 1778, which falls inside the normal 1700 to 1800 band.
    /// </summary>
    private const int NORMAL_LAYOUT_ASPECT_RATIO_MIN = 1700;

    private const int NORMAL_LAYOUT_ASPECT_RATIO_MAX = 1800;

    /// <summary>
    /// A 4:3 screen such as 1024x768 gives 1333, which is at or below this limit and so uses the
    /// smallest layout.
    /// </summary>
    private const int SMALLEST_SUPPORTED_LAYOUT_ASPECT_RATIO = 1350;
    
    /// <summary>
    /// Both ends are inclusive, so 1700 and 1800 each count as normal.
    /// </summary>
    private static bool IsWithinNormalAspectRatio(int aspectRatioInt)
    {
        return aspectRatioInt <= NORMAL_LAYOUT_ASPECT_RATIO_MAX && aspectRatioInt >= NORMAL_LAYOUT_ASPECT_RATIO_MIN;
    }
    
    /// <summary>
    /// Returns false when either manager is null. Otherwise it returns true only for ratios of 1350
    /// or less, so 1024x768 (1333) is true and 1280x1024 (1250) is true as well.
    /// </summary>
    public static bool UseSmallestScreenTooltipSides(GraphicsSettingsManager graphicsSettingsManager, PreferencesManager preferencesManager)
    {
        if (graphicsSettingsManager == null || preferencesManager == null)
        {
            return false;
        }
        
        GraphicsSettingsManager.ResolutionSetting resolution = graphicsSettingsManager.CurrentScreenSettings.resolution;
        // Casting the height to float keeps the division from truncating. The result is then
        // scaled by 1000 and rounded to match the integer constants, for example 1680/1050 = 1.6,
        // which becomes 1600.
        int aspectRatioInt = Mathf.RoundToInt(resolution.width / (float)resolution.height * 1000f);
        return aspectRatioInt <= SMALLEST_SUPPORTED_LAYOUT_ASPECT_RATIO;
    }

    /// <summary>
    /// Narrow screens always qualify, for example 1680x1050 gives 1600, which is below 1700. A
    /// normal-band screen qualifies only with large UI scale. Wider screens such as 2560x1080
    /// (2370) never qualify.
    /// </summary>
    public static bool UseSmallScreenTooltipSides(GraphicsSettingsManager graphicsSettingsManager, PreferencesManager preferencesManager)
    {
        if (graphicsSettingsManager == null || preferencesManager == null)
        {
            return false;
        }
        
        GraphicsSettingsManager.ResolutionSetting resolution = graphicsSettingsManager.CurrentScreenSettings.resolution;
        int aspectRatioInt = Mathf.RoundToInt(resolution.width / (float)resolution.height * 1000f);
        return aspectRatioInt < NORMAL_LAYOUT_ASPECT_RATIO_MIN || (preferencesManager.UseLargeUIScale() && IsWithinNormalAspectRatio(aspectRatioInt));
    }
    
    /// <summary>
    /// Runtime overload working from a live effect state. Because this is an iterator, none of the
    /// body runs until a caller enumerates it. The pooled list declared partway through is disposed
    /// when enumeration finishes or the enumerator is disposed. The title style applies only to the
    /// status-effect entries.
    /// </summary>
    public static IEnumerable<TooltipContent> GetCardEffectTooltipContents(CardEffectState cardEffectState, TooltipUI.TitleStyle statusEffectTooltipStyle = TooltipUI.TitleStyle.Normal, SaveManager saveManager = null)
    {
        TooltipContent value;
        if (TryGetStatuslessCardEffectsTooltipContent(cardEffectState, out value))
        {
            yield return value;
        }
        // The hide flag gates only the spawned-character, added-card and craft-spike entries.
        // Status, trigger, upgrade and additional tooltips below are still produced.
        if (!cardEffectState.GetHideTooltip())
        {
            // Both the primary and the additional character parameter can add an entry, so one
            // effect can yield two character tooltips.
            if (TryGetCharacterDataTooltipContent(cardEffectState.GetParamCharacterData(), saveManager, out value))
            {
                yield return value;
            }
            if (TryGetCharacterDataTooltipContent(cardEffectState.GetParamAdditionalCharacterData(), saveManager, out value))
            {
                yield return value;
            }
            if (TryGetAddedCardTooltipContent(cardEffectState.GetGeneratedCardDataForTooltip(), out value, cardEffectState.GetGeneratedCardStateForTooltip(), saveManager))
            {
                yield return value;
            }
            if (TryGetCardEffectCraftSpikeTooltipContent(cardEffectState.GetCardEffect(), saveManager, out value))
            {
                yield return value;
            }
        }
        using LansaLix.UsingGenericPoolObject<List<string>> usingGenericPoolObject = LansaLix.GenericPools.GetList<string>(out var result);
        // When status tooltips are suppressed, nothing is added to the pooled list here.
        if (!cardEffectState.GetStatusEffectTooltipsSuppressed())
        {
            // The state writes its status ids into the list by ref, and the target-mode filter ids
            // are appended after them. No de-duplication happens here, so an id present in both
            // lists yields two entries.
            cardEffectState.GetTooltipsStatusList(ref result);
            result.AddRange(cardEffectState.GetTargetModeStatusEffectsFilter());
        }
        foreach (string statusEffectId in result)
        {
            // The lookup rejects hidden statuses and sets the design type and id, leaving the
            // title and body null. The following call fills those two fields in place on value.
            if (TryGetStatusEffectTooltipContent(statusEffectId, StatusEffectManager.Instance, out value))
            {
                TooltipUI.GetStatusEffectTooltipContents(statusEffectId, StatusEffectManager.Instance, out value.title, out value.body, statusEffectTooltipStyle);
                yield return value;
            }
        }
        // A null type is logged but does not stop enumeration. List.Contains(null) finds nothing
        // in the trigger-type list, so no trigger tooltip follows.
        Type effectStateType = cardEffectState.GetSourceCardEffectData().GetEffectStateType();
        if (effectStateType == null)
        {
            LansaLix.Logging.Log.Error(LogGroups.Engine, "Cannot get CardEffectState with name: '" + cardEffectState.GetSourceCardEffectData().GetEffectStateName() + "' - the CardEffectState class may have been deleted or renamed");
        }
        // Only the replay-trigger and play-unit-trigger effect types get this entry. This overload
        // uses the Trigger design type, while the data-based overload and
        // GetCardTriggerTooltipContents use Default.
        if (_effectsWithTriggerTooltips.Contains(effectStateType))
        {
            CharacterTriggerData.Trigger paramTrigger = cardEffectState.GetParamTrigger();
            // The localization keys are built from the trigger enum's name, and that name also
            // serves as the tooltip id.
            value = new TooltipContent(string.Format("Trigger_{0}_CardText", paramTrigger).Localize(), string.Format("Trigger_{0}_TooltipText", paramTrigger).Localize(), TooltipDesigner.TooltipDesignType.Trigger, paramTrigger.ToString());
            yield return value;
        }
        // Statuses granted by an attached upgrade are listed with the same title style as the
        // effect's own statuses.
        CardUpgradeData paramCardUpgradeData = cardEffectState.GetParamCardUpgradeData();
        if (paramCardUpgradeData != null)
        {
            foreach (StatusEffectStackData item in paramCardUpgradeData.GetStatusEffectUpgrades())
            {
                if (TryGetStatusEffectTooltipContent(item.statusId, StatusEffectManager.Instance, out value))
                {
                    TooltipUI.GetStatusEffectTooltipContents(item.statusId, StatusEffectManager.Instance, out value.title, out value.body, statusEffectTooltipStyle);
                    yield return value;
                }
            }
        }
        foreach (AdditionalTooltipData additionalTooltip in cardEffectState.GetAdditionalTooltips())
        {
            if (TryGetAdditionalTooltipContent(additionalTooltip, out value))
            {
                yield return value;
            }
        }
    }
    
    /// <summary>
    /// Data-only overload, used when no live state exists, for example for the effects of upgrade
    /// triggers. It follows the same order as the state overload, with these differences: there is
    /// no craft-spike entry, status ids come from the effect's parameter status stacks, and status
    /// titles use TooltipUI's default style.
    /// </summary>
    public static IEnumerable<TooltipContent> GetCardEffectTooltipContents(CardEffectData cardEffectData, SaveManager saveManager)
    {
        TooltipContent value;
        if (TryGetStatuslessCardEffectsTooltipContent(cardEffectData, out value))
        {
            yield return value;
        }
        if (!cardEffectData.GetHideTooltip())
        {
            if (TryGetCharacterDataTooltipContent(cardEffectData.GetParamCharacterData(), saveManager, out value))
            {
                yield return value;
            }
            if (TryGetCharacterDataTooltipContent(cardEffectData.GetParamAdditionalCharacterData(), saveManager, out value))
            {
                yield return value;
            }
            // No card state is passed, so GetTooltipContentForGeneratedCard builds a throwaway
            // state to render the card text.
            if (TryGetAddedCardTooltipContent(cardEffectData.GetGeneratedCardDataForTooltip(), out value, null, saveManager))
            {
                yield return value;
            }
        }
        // The type is resolved from the stored name. Unlike the state overload, a null result is
        // not logged, and it simply fails the trigger check below.
        Type effectStateType = LansaLix.TypeNameCache.GetType(cardEffectData.GetEffectStateName());
        using LansaLix.UsingGenericPoolObject<List<string>> usingGenericPoolObject = LansaLix.GenericPools.GetList<string>(out var result);
        if (!cardEffectData.GetStatusEffectTooltipsSuppressed())
        {
            foreach (StatusEffectStackData paramStatusEffect in cardEffectData.GetParamStatusEffects())
            {
                result.Add(paramStatusEffect.statusId);
            }
            result.AddRange(cardEffectData.GetTargetModeStatusEffectsFilter());
        }
        foreach (string statusEffectId in result)
        {
            if (TryGetStatusEffectTooltipContent(statusEffectId, StatusEffectManager.Instance, out value))
            {
                TooltipUI.GetStatusEffectTooltipContents(statusEffectId, StatusEffectManager.Instance, out value.title, out value.body);
                yield return value;
            }
        }
        if (_effectsWithTriggerTooltips.Contains(effectStateType))
        {
            CharacterTriggerData.Trigger paramTrigger = cardEffectData.GetParamTrigger();
            value = new TooltipContent(string.Format("Trigger_{0}_CardText", paramTrigger).Localize(), string.Format("Trigger_{0}_TooltipText", paramTrigger).Localize(), TooltipDesigner.TooltipDesignType.Default, paramTrigger.ToString());
            yield return value;
        }
        CardUpgradeData paramCardUpgradeData = cardEffectData.GetParamCardUpgradeData();
        if (paramCardUpgradeData != null)
        {
            foreach (StatusEffectStackData item in paramCardUpgradeData.GetStatusEffectUpgrades())
            {
                if (TryGetStatusEffectTooltipContent(item.statusId, StatusEffectManager.Instance, out value))
                {
                    TooltipUI.GetStatusEffectTooltipContents(item.statusId, StatusEffectManager.Instance, out value.title, out value.body);
                    yield return value;
                }
            }
        }
        // The array is walked by index. Each entry always produces a value, because
        // TryGetAdditionalTooltipContent returns true in every case.
        AdditionalTooltipData[] additionalTooltips = cardEffectData.GetAdditionalTooltips();
        for (int i = 0; i < additionalTooltips.Length; i++)
        {
            AdditionalTooltipData addlTooltipData = additionalTooltips[i];
            if (TryGetAdditionalTooltipContent(addlTooltipData, out value))
            {
                yield return value;
            }
        }
    }
    
    /// <summary>
    /// The trigger's own tooltip comes first and is rendered with the shared builder. After it
    /// comes a trigger-definition entry for each parameter effect whose type is in the
    /// trigger-tooltip list.
    /// </summary>
    public static IEnumerable<TooltipContent> GetCardTriggerTooltipContents(CardTriggerEffectState trigger)
    {
        yield return TooltipUI.GetCardTriggerTooltipContent(trigger, false, _stringBuilder);
        foreach (CardEffectState item in trigger.GetCardEffectParams())
        {
            Type effectStateType = LansaLix.TypeNameCache.GetType(item.GetSourceCardEffectData().GetEffectStateName());
            if (_effectsWithTriggerTooltips.Contains(effectStateType))
            {
                CharacterTriggerData.Trigger paramTrigger = item.GetParamTrigger();
                yield return new TooltipContent(string.Format("Trigger_{0}_CardText", paramTrigger).Localize(), string.Format("Trigger_{0}_TooltipText", paramTrigger).Localize(), TooltipDesigner.TooltipDesignType.Default, paramTrigger.ToString());
            }
        }
    }

    /// <summary>
    /// Returns rich text for a card created by another effect. Spawner cards are delegated to the
    /// character builder, with the card cost shown. Other cards get a bold name, an italic line
    /// with cost and card type, and then the card text, except for blights that are not in the
    /// full-description pool.
    /// </summary>
    public static string GetTooltipContentForGeneratedCard(CardData cardData, CardState cardState = null, SaveManager saveManager = null, bool allowFullBlightDescription = true, CharacterStatusEffectAdjustments statusAdjustments = null)
    {
        if (cardData.IsSpawnerCard())
        {
            return GetTooltipContentForGeneratedCharacter(cardData.GetSpawnCharacterData(), saveManager, cardData.GetCost(), true, false, null, statusAdjustments);
        }
        string spaceBetweenItems = "TextFormat_SpaceBetweenItems".Localize();
        // The builder is shared, so it must be cleared before each use. The returned string is
        // taken with ToString before any later call reuses it.
        _stringBuilder.Clear();
        _stringBuilder.AppendFormat("<b>{0}</b>", cardData.GetName());
        _stringBuilder.AppendLine();
        _stringBuilder.Append("<i>");
        // EmberFormat is a localized format string that receives the cost as its single argument.
        _stringBuilder.AppendFormat("EmberFormat".Localize(), cardData.GetCost());
        _stringBuilder.Append(spaceBetweenItems);
        _stringBuilder.Append(CardTypeMethods.GetCardText(cardData.GetCardType()));
        _stringBuilder.Append("</i>");
        bool flag = false;
        // A blight shows its text only when the save manager, its balance data and the blight pool
        // are all present and the pool contains this card's ID. Any missing link leaves the flag
        // false, so only the header lines are shown.
        if (cardData.GetCardType() == CardType.Blight && allowFullBlightDescription)
        {
            BalanceData balanceData = saveManager != null ? saveManager.GetBalanceData() : null;
            CardPool cardPool = balanceData != null ? balanceData.GetBlightsWithFullTooltipDescriptionPool() : null;
            flag = cardPool != null && cardPool.Contains(cardData.GetID());
        }
        if (cardData.GetCardType() != CardType.Blight || flag)
        {
            _stringBuilder.AppendLine();
            if (cardState == null)
            {
                // A throwaway card state is built only to render the text. Callers that pass a
                // state get its current text instead.
                cardState = new CardState(cardData, null, setupStartingUpgrades: true);
            }
            // Card text is rendered without statistics. Each paragraph break "<br><br>" is
            // replaced by the localized item separator so that the text stays compact in the
            // tooltip.
            _stringBuilder.Append(cardState.GetCardText((CardStatistics)null).Replace("<br><br>", spaceBetweenItems));
        }
        return _stringBuilder.ToString();
    }

    /// <summary>
    /// Builds the character body in this order: an optional bold name with capacity pips for
    /// non-enemies, an italic cost/subtype line, starting status text, card text, and finally
    /// attack and health. A cardCost of -1 means no cost is shown.
    /// </summary>
    public static string GetTooltipContentForGeneratedCharacter(CharacterData characterData, SaveManager saveManager = null, int cardCost = -1, bool includeName = true, bool isEnemy = false, CharacterStatAdjustment statAdjustment = null, CharacterStatusEffectAdjustments statusEffectAdjustments = null)
    {
        string spaceBetweenItems = "TextFormat_SpaceBetweenItems".Localize();
        _stringBuilder.Clear();
        if (includeName)
        {
            _stringBuilder.AppendFormat("<b>{0}</b>", characterData.GetName());
            if (!isEnemy)
            {
                _stringBuilder.Append(spaceBetweenItems);
                CharacterTooltipHelper.AppendCapacityPips(_stringBuilder, characterData.GetSize());
            }
            _stringBuilder.AppendLine();
        }
        // With a cost, the line shows the ember cost and the subtype format, and it is written
        // even if the subtype is null. Without a cost, only a non-enemy with a subtype gets a
        // line. An enemy with no cost gets no italic line at all.
        if (cardCost > -1 || (!isEnemy && characterData.GetLocalizedSubtype() != null))
        {
            _stringBuilder.Append("<i>");
            if (cardCost > -1)
            {
                _stringBuilder.AppendFormat("EmberFormat".Localize(), cardCost);
                _stringBuilder.Append(spaceBetweenItems);
                _stringBuilder.AppendFormat("UnitSubtypeFormat".Localize(), characterData.GetLocalizedSubtype());
            }
            else if (!isEnemy && characterData.GetLocalizedSubtype() != null)
            {
                _stringBuilder.Append(characterData.GetLocalizedSubtype());
            }
            _stringBuilder.Append("</i>");
            _stringBuilder.AppendLine();
        }
        // Status-effect adjustments are passed into both the starting status text and the card
        // text, so both reflect the same modified values.
        string startingStatusEffectText = characterData.GetStartingStatusEffectText(statusEffectAdjustments);
        if (!string.IsNullOrEmpty(startingStatusEffectText))
        {
            _stringBuilder.AppendLine(startingStatusEffectText);
        }
        characterData.GetCharacterCardText(out var cardText, null, null, saveManager, true, statusEffectAdjustments);
        if (!string.IsNullOrEmpty(cardText))
        {
            _stringBuilder.AppendLine(cardText);
        }
        int attack = characterData.GetAttackDamage();
        int health = characterData.GetHealth();
        // Adjustments are added to the base stats. For example, 10 attack with an adjustment of +5
        // is shown as 15, and a negative adjustment lowers the value.
        if (statAdjustment != null)
        {
            attack += statAdjustment.attackAdjustment;
            health += statAdjustment.healthAdjustment;
        }
        _stringBuilder.AppendFormat("AttackFormat".Localize(), attack);
        _stringBuilder.Append(spaceBetweenItems);
        _stringBuilder.AppendFormat("HealthFormat".Localize(), health);
        return _stringBuilder.ToString();
    }

    /// <summary>
    /// The early hide check skips building a temporary state. For visible effects, the data is
    /// wrapped in a fresh state set up with null extra arguments, and the state overload does the
    /// rest of the work.
    /// </summary>
    public static bool TryGetStatuslessCardEffectsTooltipContent(CardEffectData cardEffectData, out TooltipContent value)
    {
        value = default(TooltipContent);
        if (cardEffectData.GetHideTooltip())
        {
            return false;
        }
        CardEffectState cardEffectState = new CardEffectState();
        cardEffectState.Setup(cardEffectData, null, null);
        return TryGetStatuslessCardEffectsTooltipContent(cardEffectState, out value);
    }

    /// <summary>
    /// Produces a keyword-style tooltip for effects whose explanation is not tied to a status. The
    /// effect is checked for two interfaces in order. The statusless interface takes priority and
    /// supplies a dynamic strength that can depend on relics. Otherwise, the keyword-int interface
    /// supplies the effect's integer parameter.
    /// </summary>
    public static bool TryGetStatuslessCardEffectsTooltipContent(CardEffectState cardEffectState, out TooltipContent value)
    {
        bool result = false;
        value = default(TooltipContent);
        // With no game managers, for example outside a running game, no keyword tooltip is
        // produced and the result is false.
        if (AllGameManagers.Instance == null)
        {
            return false;
        }
        RelicManager relicManager = AllGameManagers.Instance.GetRelicManager();
        if (!cardEffectState.GetHideTooltip())
        {
            ICardEffect cardEffect = cardEffectState.GetCardEffect();
            ICardEffectStatuslessTooltip cardEffectStatuslessTooltip = cardEffect as ICardEffectStatuslessTooltip;
            if (cardEffectStatuslessTooltip != null)
            {
                string tooltipBaseKey = cardEffectStatuslessTooltip.GetTooltipBaseKey(cardEffectState);
                // An empty base key means the effect has nothing to show in this case. The result
                // stays false and value stays default.
                if (!string.IsNullOrEmpty(tooltipBaseKey))
                {
                    // The title and text keys are the base key plus fixed suffixes. The single
                    // integer is passed to the text localization as its first value, and the base
                    // key doubles as the tooltip id.
                    value = new TooltipContent(
                        (tooltipBaseKey + "_TooltipTitle").Localize(),
                        (tooltipBaseKey + "_TooltipText").Localize(new LocalizedIntegers(new int[] { cardEffectStatuslessTooltip.GetDynamicStrength(cardEffectState, relicManager) })),
                        TooltipDesigner.TooltipDesignType.Keyword,
                        tooltipBaseKey);
                    result = true;
                }
            }
            else
            {
                ICardEffectKeywordParamIntFormatTooltip cardEffectKeywordParamIntFormatTooltip = cardEffect as ICardEffectKeywordParamIntFormatTooltip;
                if (cardEffectKeywordParamIntFormatTooltip != null)
                {
                    string tooltipBaseKey = cardEffectKeywordParamIntFormatTooltip.GetTooltipBaseKey(cardEffectState);
                    if (!string.IsNullOrEmpty(tooltipBaseKey))
                    {
                        value = new TooltipContent(
                            (tooltipBaseKey + "_TooltipTitle").Localize(),
                            (tooltipBaseKey + "_TooltipText").Localize(new LocalizedIntegers(new int[] { cardEffectState.GetParamInt() })),
                            TooltipDesigner.TooltipDesignType.Keyword,
                            tooltipBaseKey);
                        result = true;
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Unknown ids still return true, after logging a warning, with the Default design and no
    /// secondary placement. Only known hidden statuses return false. The title and body are left
    /// null for callers to fill in.
    /// </summary>
    public static bool TryGetStatusEffectTooltipContent(string statusId, StatusEffectManager statusEffectManager, out TooltipContent value)
    {
        bool result = false;
        value = default(TooltipContent);
        TooltipDesigner.TooltipDesignType designType = TooltipDesigner.TooltipDesignType.Default;
        StatusEffectData statusEffectDataById = statusEffectManager.GetStatusEffectDataById(statusId, true);
        if (statusEffectDataById == null)
        {
            LansaLix.Logging.Log.Warning(LogGroups.Gameplay, "Failed to find data for status with ID '" + statusId + "', using default tooltip design type");
        }
        else
        {
            designType = TooltipDesigner.GetTooltipDesignType(statusEffectDataById.GetDisplayCategory());
        }
        if (statusEffectDataById == null || !statusEffectDataById.IsHidden())
        {
            // Secondary placement is allowed only when the data exists and enables it.
            bool allowSecondaryPlacement = statusEffectDataById != null && statusEffectDataById.GetAllowSecondaryTooltipPlacement();
            value = new TooltipContent(null, null, designType, statusId, allowSecondaryPlacement);
            result = true;
        }
        return result;
    }

    /// <summary>
    /// Null character data yields false. Otherwise, every on-spawn substitution relic is applied in
    /// turn, and each later relic is tried against the already-substituted character. The tooltip
    /// body describes the final character, and its asset key becomes the tooltip id.
    /// </summary>
    private static bool TryGetCharacterDataTooltipContent(CharacterData characterData, SaveManager saveManager, out TooltipContent value)
    {
        bool result = false;
        value = default(TooltipContent);
        if (characterData != null)
        {
            RelicManager relicManager = saveManager?.RelicManager;
            if (relicManager != null)
            {
                // The pooled list receives the relic manager's substitution effects, and it is
                // returned to the pool when the using block ends.
                using (LansaLix.GenericPools.GetList(out List<RelicEffectOnSpawnHeroSubstitution> list))
                {
                    foreach (RelicEffectOnSpawnHeroSubstitution item in relicManager.GetRelicEffects(list))
                    {
                        if (item.TryGetSubstitution(characterData, out var substitutedCharacterData))
                        {
                            characterData = substitutedCharacterData;
                        }
                    }
                }
            }
            string title = "CardEffectSpawnMonster_TooltipTitle".Localize();
            string body = GetTooltipContentForGeneratedCharacter(characterData, saveManager);
            value = new TooltipContent(title, body, TooltipDesigner.TooltipDesignType.Default, characterData.GetAssetKey());
            result = true;
        }
        return result;
    }

    /// <summary>
    /// Only craft-spike effects qualify. Their elixir card, looked up through the save manager, is
    /// shown as an added card without a card state or save manager.
    /// </summary>
    private static bool TryGetCardEffectCraftSpikeTooltipContent(ICardEffect cardEffect, SaveManager saveManager, out TooltipContent value)
    {
        bool result = false;
        value = default(TooltipContent);
        if (cardEffect != null)
        {
            if ((cardEffect as CardEffectCraftSpike) is CardEffectCraftSpike cardEffectCraftSpike && TryGetAddedCardTooltipContent(cardEffectCraftSpike.GetElixirCardData(saveManager), out var elixirCardTooltip))
            {
                value = elixirCardTooltip;
                result = true;
            }
        }
        return result;
    }

    /// <summary>
    /// Uses the "add card" title and the card ID as the tooltip id. This method is identical to
    /// TryGetConvertedCardTooltipContent except for the title key.
    /// </summary>
    public static bool TryGetAddedCardTooltipContent(CardData cardData, out TooltipContent value, CardState cardState = null, SaveManager saveManager = null)
    {
        bool result = false;
        value = default(TooltipContent);
        if (cardData != null)
        {
            string title = "CardEffectAddBattleCard_TooltipTitle".Localize();
            string body = GetTooltipContentForGeneratedCard(cardData, cardState, saveManager);
            value = new TooltipContent(title, body, TooltipDesigner.TooltipDesignType.Default, cardData.GetID());
            result = true;
        }
        return result;
    }

    /// <summary>
    /// Converted-card variant. Only the title key differs from TryGetAddedCardTooltipContent.
    /// </summary>
    public static bool TryGetConvertedCardTooltipContent(CardData cardData, out TooltipContent value, CardState cardState = null, SaveManager saveManager = null)
    {
        bool result = false;
        value = default(TooltipContent);
        if (cardData != null)
        {
            string title = "CardEffectConvertBattleCard_TooltipTitle".Localize();
            string body = GetTooltipContentForGeneratedCard(cardData, cardState, saveManager);
            value = new TooltipContent(title, body, TooltipDesigner.TooltipDesignType.Default, cardData.GetID());
            result = true;
        }
        return result;
    }

    /// <summary>
    /// Always returns true. In the status branch, if the status lookup fails because the status is
    /// hidden, value stays default. An entry flagged as a status but with an empty id falls through
    /// to the trigger check and then to the plain key branch.
    /// </summary>
    public static bool TryGetAdditionalTooltipContent(AdditionalTooltipData addlTooltipData, out TooltipContent value, CardEffectLocalizationContext context = null)
    {
        value = default(TooltipContent);
        if (addlTooltipData.isStatusTooltip && !string.IsNullOrEmpty(addlTooltipData.statusId))
        {
            if (TryGetStatusEffectTooltipContent(addlTooltipData.statusId, StatusEffectManager.Instance, out var statusTooltip))
            {
                TooltipUI.GetStatusEffectTooltipContents(addlTooltipData.statusId, StatusEffectManager.Instance, out statusTooltip.title, out statusTooltip.body);
                value = statusTooltip;
            }
        }
        else if (addlTooltipData.isTriggerTooltip)
        {
            value = TooltipGenerator.GetTriggerDefinitionTooltip(addlTooltipData.trigger, StatusEffectManager.Instance, addlTooltipData.allowSecondaryPlacement);
        }
        else
        {
            // The localization context, when given, affects only the description. The title is
            // always localized without it, and the title key is reused as the tooltip id.
            string body = ((context != null) ? addlTooltipData.descriptionKey.Localize(context) : addlTooltipData.descriptionKey.Localize());
            value = new TooltipContent(addlTooltipData.titleKey.Localize(), body, addlTooltipData.style, addlTooltipData.titleKey, addlTooltipData.allowSecondaryPlacement);
        }
        return true;
    }

    /// <summary>
    /// Yields nothing when the game managers or the upgrade are missing. Otherwise it yields status
    /// upgrades first and then trigger upgrades. A hidden trigger contributes only its effects'
    /// additional tooltips, and only when it allows them. A visible trigger yields its own entry
    /// followed by the full tooltips of each effect.
    /// </summary>
    public static IEnumerable<TooltipContent> GenerateTooltipContentForInternalUpgrade(CardUpgradeData cardUpgradeData)
    {
        if (AllGameManagers.Instance == null)
        {
            yield break;
        }
        if (cardUpgradeData == null)
        {
            yield break;
        }
        StatusEffectManager statusEffectManager = AllGameManagers.Instance.GetStatusEffectManager();
        SaveManager saveManager = AllGameManagers.Instance.GetSaveManager();
        foreach (StatusEffectStackData statusEffectUpgrade in cardUpgradeData.GetStatusEffectUpgrades())
        {
            if (TryGetStatusEffectTooltipContent(statusEffectUpgrade.statusId, statusEffectManager, out var value))
            {
                TooltipUI.GetStatusEffectTooltipContents(statusEffectUpgrade.statusId, statusEffectManager, out value.title, out value.body);
                yield return value;
            }
        }
        foreach (CharacterTriggerData characterTriggerUpgrade in cardUpgradeData.GetCharacterTriggerUpgrades())
        {
            if (characterTriggerUpgrade.GetHideVisualAndIgnoreSilence())
            {
                if (!characterTriggerUpgrade.AllowAdditionalTooltipsWhenVisualIsHidden)
                {
                    continue;
                }
                foreach (CardEffectData effect in characterTriggerUpgrade.GetEffects())
                {
                    AdditionalTooltipData[] additionalTooltips = effect.GetAdditionalTooltips();
                    for (int i = 0; i < additionalTooltips.Length; i++)
                    {
                        AdditionalTooltipData addlTooltipData = additionalTooltips[i];
                        if (TryGetAdditionalTooltipContent(addlTooltipData, out var additionalTooltip))
                        {
                            yield return additionalTooltip;
                        }
                    }
                }
            }
            else
            {
                // The keyword title is prefixed with the trigger's sprite tag icon. The design
                // type is looked up per trigger from the status effect manager.
                string tooltipTitle = TooltipUI.FormatTitleWithIcon(characterTriggerUpgrade.GetKeywordText(), statusEffectManager.GetTMPSpriteTag(characterTriggerUpgrade));
                CharacterTriggerData.Trigger trigger = characterTriggerUpgrade.GetTrigger();
                TooltipDesigner.TooltipDesignType tooltipDesignType = statusEffectManager.GetTooltipDesignType(characterTriggerUpgrade.GetTrigger());
                yield return new TooltipContent(tooltipTitle, string.Format("Trigger_{0}_TooltipText", trigger).Localize(), tooltipDesignType, trigger.ToString());
                foreach (CardEffectData effect in characterTriggerUpgrade.GetEffects())
                {
                    // Each effect goes through the data-based overload, so spawned characters,
                    // added cards and nested statuses under the trigger are also listed.
                    foreach (TooltipContent cardEffectTooltipContent in GetCardEffectTooltipContents(effect, saveManager))
                    {
                        yield return cardEffectTooltipContent;
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Merges the tooltips of several upgrades, skipping any whose tooltipId has already been
    /// yielded. Entries with a null or empty id are never filtered out, so repeats of those all
    /// appear.
    /// </summary>
    public static IEnumerable<TooltipContent> GenerateTooltipContentForInternalUpgrades(IEnumerable<CardUpgradeData> cardUpgradeDatas)
    {
        using LansaLix.UsingGenericPoolObject<HashSet<string>> usingGenericPoolObject = LansaLix.GenericPools.GetHashSet(out HashSet<string> result);
        foreach (CardUpgradeData cardUpgradeData in cardUpgradeDatas)
        {
            foreach (TooltipContent item in GenerateTooltipContentForInternalUpgrade(cardUpgradeData))
            {
                if (!string.IsNullOrEmpty(item.tooltipId) && result.Contains(item.tooltipId))
                {
                    continue;
                }
                // The id is recorded in the pooled set, which persists for the whole enumeration
                // and is disposed only when it finishes.
                result.Add(item.tooltipId);
                yield return item;
            }
        }
    }

    /// <summary>
    /// Maps each listed effect type to the static method that supplies its tooltip status ids.
    /// Several types share a getter, for example the three add-status variants, and both
    /// unit-upgrade types use CardEffectAddCardUpgradeToUnits.
    /// </summary>
    public static readonly Dictionary<Type, TooltipsGetter> EffectsSupportedInTooltips = new Dictionary<Type, TooltipsGetter>
    {
        {
            typeof(CardEffectAddStatusEffect),
            CardEffectAddStatusEffect.GetTooltipsStatusList
        },
        {
            typeof(CardEffectAddStatusEffectPerOtherEffect),
            CardEffectAddStatusEffect.GetTooltipsStatusList
        },
        {
            typeof(CardEffectAddStatusEffectNextMonster),
            CardEffectAddStatusEffect.GetTooltipsStatusList
        },
        {
            typeof(CardEffectRemoveStatusEffect),
            CardEffectRemoveStatusEffect.GetTooltipsStatusList
        },
        {
            typeof(CardEffectRemoveStatusEffectOnStatusThreshold),
            CardEffectRemoveStatusEffectOnStatusThreshold.GetTooltipsStatusList
        },
        {
            typeof(CardEffectEnchant),
            CardEffectEnchant.GetTooltipsStatusList
        },
        {
            typeof(CardEffectAddTempCardUpgradeToNextDrawnCard),
            CardEffectAddTempCardUpgradeToNextDrawnCard.GetTooltipsStatusList
        },
        {
            typeof(CardEffectAddTempCardUpgradeToUnits),
            CardEffectAddCardUpgradeToUnits.GetTooltipsStatusList
        },
        {
            typeof(CardEffectAddCardUpgradeToUnits),
            CardEffectAddCardUpgradeToUnits.GetTooltipsStatusList
        },
        {
            typeof(CardEffectAddTempCardUpgradeToDeckScreenChosenCard),
            CardEffectAddTempCardUpgradeToDeckScreenChosenCard.GetTooltipsStatusList
        },
        {
            typeof(CardEffectAddTempCardUpgradeToCardsInHand),
            CardEffectAddTempCardUpgradeToCardsInHand.GetTooltipsStatusList
        },
        {
            typeof(CardEffectAddStatusEffectBasedOnHealth),
            CardEffectAddStatusEffectBasedOnHealth.GetTooltipsStatusList
        }
    };

    /// <summary>
    /// Shared by the card and character text builders and passed to TooltipUI for trigger text.
    /// Each builder clears it first, and its capacity grows beyond 30 as needed.
    /// </summary>
    private static StringBuilder _stringBuilder = new StringBuilder(30);

    /// <summary>
    /// Effect types whose trigger parameter earns a trigger-definition tooltip, checked by Contains
    /// in both effect overloads and in GetCardTriggerTooltipContents.
    /// </summary>
    private static readonly List<Type> _effectsWithTriggerTooltips = new List<Type>
    {
        typeof(CardEffectReplayTrigger),
        typeof(CardEffectPlayUnitTrigger)
    };
}
