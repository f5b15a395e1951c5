/*
 * Runtime form of one relic. Setup copies display data from a RelicData asset and builds each
 * effect from a class name, registering balance-editing effects with MutableRules when those rules
 * are given. The gameplay hooks loop over the effect list, pick effects by interface, and gate
 * them on AreConditionsTrue and sometimes on preview mode or placement phase. The localization
 * interface sends text lookups to the CardState text-replacement helpers. Trait, trigger,
 * room-modifier and upgrade queries return empty values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using LansaLix;
using LansaLix.Logging;

[Serializable]
public class RelicState : ILocalizationEffectPower, IEffectTextReplacementLookup
{
    /// <summary>
    /// The relic ID is serialized, but the other fields are not. They are filled only by Setup.
    /// </summary>
    [SerializeField]
    [HideInInspector]
    private string relicDataID;
    /// <summary>
    /// This flag is not serialized and changes only through SetAcquireTriggered.
    /// </summary>
    private bool acquireTriggered;
    private string assetName;
    private string nameKey;
    private string descriptionKey;
    private string relicActivatedKey;
    private List<string> relicLoreTooltipKeys;
    private RelicData.RelicLoreTooltipStyle relicLoreTooltipStyle;
    /// <summary>
    /// This list is created once. SetupEffects appends to it without clearing, so running Setup
    /// twice on the same instance leaves each effect in the list twice.
    /// </summary>
    private List<IRelicEffect> effects = new List<IRelicEffect>();
    private Sprite icon;
    private Sprite iconSmall;
    /// <summary>
    /// Copied from the asset's DisallowInDeploymentPhase. OnCharacterAdded and the relic manager
    /// check it against combatManager.IsPlacementPhase.
    /// </summary>
    public bool DisallowedInPlacementPhase { get; private set; }

    public string RelicTypeKey { get; private set; }

    public bool IsHidden { get; private set; }

    /// <summary>
    /// The source asset is kept so that the type-based queries (FromCovenant, FromSin,
    /// IsBossGivenRelic and similar) can test its runtime type.
    /// </summary>
    private RelicData _srcData = null;

    /// <summary>
    /// This constructor leaves every field except the effect list unset until Setup is called.
    /// </summary>
    public RelicState()
    {
    }

    public RelicState(RelicData relicData)
    {
        this.Setup(relicData);
    }

    /// <summary>
    /// Passes null rules, so no balance mutations are registered.
    /// </summary>
    public void Setup(RelicData relicData)
    {
        this.Setup(relicData, null);
    }

    /// <summary>
    /// relicData must be non-null, because its members are read straight away.
    /// </summary>
    public void Setup(RelicData relicData, MutableRules mutableRules = null)
    {
        _srcData = relicData;

        DisallowedInPlacementPhase = relicData.DisallowInDeploymentPhase;
        relicDataID = relicData.GetID();
        assetName = relicData.GetAssetKey();
        nameKey = relicData.GetNameKey();
        descriptionKey = relicData.GetDescriptionKey();
        icon = relicData.GetIcon();
        iconSmall = relicData.GetIconSmall();
        relicActivatedKey = relicData.GetRelicActivatedKey();
        relicLoreTooltipKeys = relicData.GetRelicLoreTooltipKeys();
        relicLoreTooltipStyle = relicData.GetRelicLoreTooltipStyle();
        IsHidden = relicData.IsHidden;

        // Effects are initialized before RelicTypeKey is assigned. An effect that reads
        // RelicTypeKey during Initialize therefore sees the value from before this Setup.
        this.SetupEffects(relicData, mutableRules);
        RelicTypeKey = relicData.RelicTypeKey;
    }

    private void SetupEffects(RelicData relicData, MutableRules mutableRules)
    {
        List<RelicEffectData> datas = relicData.GetEffects();
        foreach (RelicEffectData effectData in datas)
        {
            // Each effect class name must resolve to a type that implements IRelicEffect and has a
            // public parameterless constructor. Activator creates the instance, and the effect
            // then gets this relic and its data through Initialize.
            IRelicEffect relicEffect = Activator.CreateInstance(TypeNameCache.GetType(effectData.GetEffectClassName())) as IRelicEffect;
            relicEffect.Initialize(this, relicData, effectData);

            this.effects.Add(relicEffect);

            // Only effects that implement IBalanceEditingRelicEffect are registered, and only when
            // rules are supplied.
            if (mutableRules != null)
            {
                IBalanceEditingRelicEffect balanceRelicEffect = relicEffect as IBalanceEditingRelicEffect;
                if (balanceRelicEffect != null)
                    mutableRules.AddMutation(balanceRelicEffect);
            }
        }
    }

    public string GetRelicDataID()
    {
        return this.relicDataID;
    }

    public void SetAcquireTriggered(bool triggered)
    {
        this.acquireTriggered = triggered;
    }

    public bool GetAcquireTriggered()
    {
        return this.acquireTriggered;
    }

    public string GetAssetName()
    {
        return this.assetName;
    }

    public string GetName()
    {
        return this.nameKey.Localize(null);
    }

    public string GetDescription(RelicManager relicManager = null, bool includeDynamicInfo = false)
    {
        String returnString = string.Empty;
        // Without a translation the base text stays empty. Each dynamic line is appended after a
        // newline, so a relic with no translation and one extra description returns a string that
        // starts with a newline.
        if (descriptionKey.HasTranslation())
        {
            returnString = this.descriptionKey.Localize(new CardEffectLocalizationContext(this));
        }

        if (includeDynamicInfo)
        {
            foreach (IRelicEffect effect in this.GetEffects())
            {
                if (effect.TryGetAdditionalDescription(out string effectDescription))
                {
                    returnString += Environment.NewLine;
                    returnString += effectDescription;
                }
            }
        }

        return returnString;
    }

    public bool GetContainsMetaCondition()
    {
        bool containsMetaCondition = false;
        foreach (IRelicEffect effect in this.GetEffects())
        {
            // The flags of all effects are OR-ed together. A relic with no effects reports false.
            containsMetaCondition |= effect.ContainsMetaCondition;
        }

        return containsMetaCondition;
    }

    public String GetConditionCountDisplay(CardStatistics cardStatistics)
    {
        StringBuilder builder = new StringBuilder();
        foreach(IRelicEffect effect in this.GetEffects())
        {
            // Each effect appends its own text to the shared builder, in the order of the effect
            // list.
            effect.AppendConditionCountDisplay(builder, cardStatistics);
        }

        return builder.ToString();
    }

    public Sprite GetIcon()
    {
        return this.icon;
    }

    public Sprite GetIconSmall()
    {
        return this.iconSmall;
    }

    public string GetRelicActivatedKey()
    {
        return this.relicActivatedKey;
    }

    /// <summary>
    /// The style is returned through the out parameter together with the key list.
    /// </summary>
    public List<string> GetRelicLoreTooltipKeys(out RelicData.RelicLoreTooltipStyle style)
    {
        style = this.relicLoreTooltipStyle;
        return this.relicLoreTooltipKeys;
    }

    public List<IRelicEffect> GetEffects()
    {
        // Returns the live list itself, so changes made by a caller change this relic's effects.
        return this.effects;
    }

    public RelicData GetSourceRelicData()
    {
        return _srcData;
    }

    /// <summary>
    /// True only when the source asset is a CovenantData or a subtype of it. FromSin tests for
    /// SinsData in the same way.
    /// </summary>
    public bool FromCovenant => _srcData != null && _srcData is CovenantData;
    public bool FromSin => _srcData != null && _srcData is SinsData;

    /// <summary>
    /// Capacity is set to the total effect count as an upper bound. Matches keep their list order,
    /// and the cast goes through object because T is generic.
    /// </summary>
    public List<T> GetEffectsOfType<T>() where T : IRelicEffect
    {
        List<T> ofType = new List<T>(this.effects.Count);
        foreach (IRelicEffect relicEffect in this.effects)
        {
            if (relicEffect is T)
            {
                T item = (T)((object)relicEffect);
                ofType.Add(item);
            }
        }
        return ofType;
    }

    /// <summary>
    /// Stops at the first effect of type T.
    /// </summary>
    public bool HasEffectOfType<T>() where T : IRelicEffect
    {
        bool hasRelicEffect = false;
        foreach (IRelicEffect relicEffect in this.effects)
        {
            if (relicEffect is T)
            {
                hasRelicEffect = true;
                break;
            }
        }
        return hasRelicEffect;
    }

    public IEnumerator OnCharacterAdded(CharacterState characterState, CardState fromCard, ICoreGameManagers coreGameManagers,
        RelicManager relicManager, SaveManager saveManager, CardStatistics cardStatistics, PlayerManager playerManager,
        RoomManager roomManager, CombatManager combatManager, CardManager cardManager)
    {
        // If the relic is disallowed during placement, the whole relic is skipped while combat
        // reports the placement phase. With no combat manager it runs.
        if (combatManager != null && this.DisallowedInPlacementPhase && combatManager.IsPlacementPhase)
        {
            yield break;
        }
        foreach (IRelicEffect relicEffect in this.effects)
        {
            // Each effect is gated by its own conditions. The enumerators are yielded one after
            // another, so the effects run in list order.
            if (relicEffect.AreConditionsTrue(cardStatistics))
            {
                yield return relicEffect.OnCharacterAdded(characterState, fromCard, coreGameManagers);
            }
        }
        yield break;
    }

    public CharacterStatAdjustment GetCharacterStatAdjustmentsForPreview(CharacterData characterData, CardStatistics cardStatistics, Team.Type team,
        RelicManager relicManager)
    {
        // A new accumulator is built on each call. It sums the adjustments of every effect that
        // implements the stat interface and whose conditions hold.
        CharacterStatAdjustment accum = new CharacterStatAdjustment();
        foreach (IRelicEffect relicEffect in this.effects)
        {
            ICharacterStatAdjustmentRelicEffect charstatEffect = relicEffect as ICharacterStatAdjustmentRelicEffect;
            if (charstatEffect != null && relicEffect.AreConditionsTrue(cardStatistics))
            {
                accum.Add(charstatEffect.GetStatAdjustment(characterData, team, relicManager));
            }
        }
        return accum;
    }

    /// <summary>
    /// Unlike the stat version, results are written into the caller's totalAdjustments. This lets
    /// the caller accumulate them across several relics.
    /// </summary>
    public void GetCharacterStatusEffectAdjustmentsForPreview(CharacterData characterData, CardStatistics cardStatistics, Team.Type team, RelicManager relicManager,
        StatusEffectManager statusEffectManager, CharacterStatusEffectAdjustments totalAdjustments)
    {
        foreach (IRelicEffect effect in this.effects)
        {
            ICharacterStatusEffectAdjustmentRelicEffect statusAdjustmentEffect = effect as ICharacterStatusEffectAdjustmentRelicEffect;
            if (statusAdjustmentEffect != null && effect.AreConditionsTrue(cardStatistics))
            {
                statusAdjustmentEffect.GetStatusEffectAdjustments(characterData, team, relicManager, statusEffectManager, totalAdjustments);
            }
        }
    }

    public void OnCharacterStatusEffectApplied(CharacterState characterState, StatusEffectState statusEffectState, ICoreGameManagers coreGameManagers,
        RelicManager relicManager, CardStatistics cardStatistics, SaveManager saveManager, bool spawnEffect)
    {
        foreach (IRelicEffect relicEffect in this.effects)
        {
            if (relicEffect.AreConditionsTrue(cardStatistics))
            {
                // In preview mode, only effects with CanApplyInPreviewMode react. saveManager is
                // read only after an effect's conditions pass.
                if (!saveManager.PreviewMode || relicEffect.CanApplyInPreviewMode)
                {
                    relicEffect.OnCharacterStatusEffectApplied(characterState, statusEffectState, coreGameManagers, relicManager, saveManager, spawnEffect);
                }
            }
        }
    }

    public void ApplyCardStateModifiers(CardState cardState, CardStatistics cardStatistics, RelicManager relicManager, SaveManager saveManager,
        CardManager cardManager)
    {
        foreach (IRelicEffect relicEffect in this.effects)
        {
            ICardModifierRelicEffect cardModifierRelicEffect = relicEffect as ICardModifierRelicEffect;
            // ApplyCardStateModifiers is called only when the effect's conditions hold. The
            // manager is told the relic triggered only when that call returns true.
            if (cardModifierRelicEffect != null && relicEffect.AreConditionsTrue(cardStatistics) && cardModifierRelicEffect.ApplyCardStateModifiers(cardState, relicManager, saveManager, cardManager))
            {
                relicManager.NotifyRelicTriggered(this, relicEffect);
            }
        }
    }

    public void UndoCardStateModifiers(CardState cardState, CardStatistics cardStatistics, RelicManager relicManager, SaveManager saveManager,
        CardManager cardManager)
    {
        foreach (IRelicEffect relicEffect in this.effects)
        {
            // The undo step does not check AreConditionsTrue, so every undoable effect undoes its
            // change whatever the current conditions are.
            ICardModifierUndoableRelicEffect cardModifierRelicEffect = relicEffect as ICardModifierUndoableRelicEffect;
            if (cardModifierRelicEffect != null)
            {
                cardModifierRelicEffect.UndoCardStateModifiers(cardState, relicManager, saveManager, cardManager);
            }
        }
    }

    public void ResetCardStateModifiersTrackingData(CardState cardState)
    {
        foreach (IRelicEffect relicEffect in this.effects)
        {
            ICardModifierUndoableRelicEffect cardModifierRelicEffect = relicEffect as ICardModifierUndoableRelicEffect;
            if (cardModifierRelicEffect != null)
            {
                cardModifierRelicEffect.ResetCardStateModifierTrackingData(cardState);
            }
        }
    }

    public bool IgnoreForNoRelicAchievement()
    {
        // Only CollectableRelicData sources answer this, and any other source gives false. The
        // next two checks follow the same pattern, and IsSoulSaviorScalingRelic does the same for
        // MutatorData.
        if (this._srcData != null && this._srcData is CollectableRelicData)
        {
            CollectableRelicData collectableRelicData = this._srcData as CollectableRelicData;
            return collectableRelicData.IgnoreForNoRelicAchievement();
        }
        return false;
    }

    public bool IsBossGivenRelic()
    {
        if (this._srcData != null && this._srcData is CollectableRelicData)
        {
            CollectableRelicData collectableRelicData = this._srcData as CollectableRelicData;
            return collectableRelicData.IsBossGivenRelic();
        }
        return false;
    }

    public bool IsSoulSaviorScalingRelic()
    {
        if (this._srcData != null && this._srcData is MutatorData)
        {
            MutatorData mutatorData = this._srcData as MutatorData;
            return mutatorData.IsSoulSaviorModeOnly();
        }
        return false;
    }

    public bool ShouldForceUpdateCountLabel()
    {
        if (this._srcData != null && this._srcData is CollectableRelicData)
        {
            CollectableRelicData collectableRelicData = this._srcData as CollectableRelicData;
            return collectableRelicData.ShouldForceUpdateCountLabel();
        }
        return false;
    }


    public string GetDebugName()
    {
        return this.assetName;
    }

    public ICardEffectDataOrState GetEffectDataOrState(int effectIdx)
    {
        // An out-of-range index gives null rather than throwing.
        if (!this.effects.HasIndex(effectIdx))
        {
            return null;
        }
        return this.effects[effectIdx].GetCardEffectDataOrState();
    }

    public bool TryGetEffectTextReplacement(int effectIdx, out IEffectTextReplacement value)
    {
        // This does the same bounds check inline. An effect that does not implement
        // IEffectTextReplacement also gives null and false.
        value = effectIdx >= 0 && effectIdx < this.effects.Count && this.effects[effectIdx] is IEffectTextReplacement textReplacement ? textReplacement : null;
        return value != null;
    }

    /// <summary>
    /// Relics report zero traits. The trait, trigger, character-trigger, room-modifier and upgrade
    /// lookups below all return null, and the cost modifier returns 0.
    /// </summary>
    public int GetNumTraits()
    {
        return 0;
    }

    public ICardTraitDataOrState GetCardTraitDataOrState(int traitIdx)
    {
        return null;
    }

    public ILocalizationEffectPower GetCardTriggerDataOrState(int triggerIdx)
    {
        return null;
    }

    public CharacterTriggerData GetCharacterTriggerData(int triggerIdx)
    {
        return null;
    }

    public TranslationToken ParseLocalizationParameter(string param)
    {
        // Parameters are parsed by the card helper, with this relic passed as the source of effect
        // values.
        return CardState.ParseCardTextReplacementParam(this, param);
    }

    public RoomModifierData GetRoomModifierData(int index)
    {
        return null;
    }

    public string GetLocalizationParameterValue(TranslationToken token, RelicManager relicManager, SaveManager saveManager, CharacterState characterContext, CardState cardContext)
    {
        return CardState.GetCardTextReplacementValue(this, relicManager, saveManager, characterContext, token, cardContext, true);
    }

    public int? GetLocalizationParameterPluralAmount(TranslationToken token, RelicManager relicManager, SaveManager saveManager, CharacterState characterContext, CardState cardContext)
    {
        bool flag;
        // The out flag from the integer lookup is discarded, and only the nullable amount is
        // returned.
        return CardTextReplacements.GetCardTextReplacementIntegerValue(this, relicManager, saveManager, characterContext, token, cardContext, out flag);
    }

    public int GetCardPlayedCostStatModifier()
    {
        return 0;
    }

    public IReadOnlyList<CardUpgradeData> GetUpgradeData()
    {
        return null;
    }

    public override string ToString()
    {
        // The doubled braces are literal braces, so an asset name of Foo gives "Foo {RelicState}".
        return string.Format("{0} {{{1}}}", this.assetName, "RelicState");
    }
}
