/*
 * Holds the serialized configuration of one card trait: a trait state name plus typed parameters
 * that CardTraitState.Setup copies into a live state object. Besides plain getters, it offers Copy
 * and Matches to duplicate and compare configurations. It builds localization keys from a trait
 * type name. It implements ILocalizationEffectPower so card text can resolve replacement tokens
 * against it as a single trait with no effects or triggers. CardTraitData.None is the shared
 * placeholder that CardTraitState holds before Setup.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// stores additional parameters for card behaviors
[Serializable]
public sealed class CardTraitData : ICardTraitDataOrState, ILocalizationEffectPower
{
    /// <summary>
    /// Name of the trait state this data configures. Setup overwrites it, and GetDebugName reports
    /// it.
    /// </summary>
    [SerializeField] public string traitStateName;
    [SerializeField] private CardStatistics.TrackedValueType paramTrackedValue = default;
    [SerializeField] private CardStatistics.CardTypeTarget paramCardType = default;
    [SerializeField] private CardStatistics.EntryDuration paramEntryDuration = default;
    [SerializeField] private string paramStr;

    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string paramDescription;

    [SerializeField] private StatusEffectStackData[] paramStatusEffects;
    /// <summary>
    /// Defaults to Heroes here, while CardTraitState's own field starts at the enum default until
    /// Setup copies this value over.
    /// </summary>
    [SerializeField] private Team.Type paramTeamType = Team.Type.Heroes;
    [SerializeField] private int paramInt = 0;
    /// <summary>
    /// Defaults to 1 here. CardTraitState starts at 0 and takes this value in Setup.
    /// </summary>
    [SerializeField] private float paramFloat = 1;
    [SerializeField] private int paramInt2 = 0;
    [SerializeField] private int paramInt3 = 0;
    /// <summary>
    /// Stored as a string and resolved through SubtypeManager on every GetParamSubtype call.
    /// </summary>
    [SerializeField] private string paramSubtype;
    [SerializeField] private bool paramUseScalingParams = false;
    [SerializeField] private bool paramBool;
    [SerializeField] private bool traitIsRemovable = true;
    [SerializeField] private bool tooltipSuppressed = false;
    [SerializeField] private bool effectTextSuppressed = false;
    [SerializeField] private bool statusEffectTooltipsSuppressed = false;
    [SerializeField] private CardData paramCardData = default;
    [SerializeField] private CardUpgradeData paramCardUpgradeData = default;
    [SerializeField] private bool drawInDeploymentPhase;
    [SerializeField] private StackMode stackMode = StackMode.None;

    /// <summary>
    /// Shared instance used as CardTraitState's initial data. Because it is a single object, a
    /// change made on it through Setup or SetParamInt is seen by every holder.
    /// </summary>
    public static readonly CardTraitData None = new CardTraitData();

    /// <summary>
    /// Builds a new instance by member-wise assignment. The status effect array and the CardData
    /// and CardUpgradeData references are shared with the source, not cloned. Fields not assigned
    /// here keep their declared defaults in the copy.
    /// </summary>
    public CardTraitData Copy()
        => new() {
            traitStateName = traitStateName,
            paramTrackedValue = paramTrackedValue,
            paramCardType = paramCardType,
            paramEntryDuration = paramEntryDuration,
            paramStr = paramStr,
            paramStatusEffects = paramStatusEffects,
            paramTeamType = paramTeamType,
            paramInt = paramInt,
            paramFloat = paramFloat,
            paramSubtype = paramSubtype,
            paramUseScalingParams = paramUseScalingParams,
            paramBool = paramBool,
            traitIsRemovable = traitIsRemovable,
            paramCardData = paramCardData,
            paramCardUpgradeData = paramCardUpgradeData,
            stackMode = stackMode,
            drawInDeploymentPhase = drawInDeploymentPhase
        };

    /// <summary>
    /// Two references to the same object match, and so do two equal configurations. If exactly one
    /// side is null, they do not match. Floats compare exactly. Status effects compare by array
    /// length only, so two one-entry arrays with different status ids still match.
    /// </summary>
    public static bool Matches(CardTraitData a, CardTraitData b)
    {
        if (ReferenceEquals(a, b))
            return true;
        if (a == null || b == null)
            return false;
        return a.traitStateName == b.traitStateName
            && a.paramTrackedValue == b.paramTrackedValue
            && a.paramCardType == b.paramCardType
            && a.paramEntryDuration == b.paramEntryDuration
            && a.paramStr == b.paramStr
            && a.paramTeamType == b.paramTeamType
            && a.paramInt == b.paramInt
            && a.paramFloat == b.paramFloat
            && a.paramSubtype == b.paramSubtype
            && a.paramUseScalingParams == b.paramUseScalingParams
            && a.paramBool == b.paramBool
            && a.traitIsRemovable == b.traitIsRemovable
            && a.paramCardData == b.paramCardData
            && a.paramCardUpgradeData == b.paramCardUpgradeData
            && a.paramStatusEffects.Length == b.paramStatusEffects.Length
            && a.drawInDeploymentPhase == b.drawInDeploymentPhase
            && a.stackMode == b.stackMode;
    }

    public void Setup(string setTraitStateName) => traitStateName = setTraitStateName;
    public string GetTraitStateName() => traitStateName;
    public string GetParamStr() => paramStr;
    public string GetParamDescription() => paramDescription;
    public float GetParamFloat() => paramFloat;
    public int GetParamInt() => paramInt;
    public int GetParamInt2() => paramInt2;
    public int GetParamInt3() => paramInt3;
    public bool GetParamBool() => paramBool;
    /// <summary>
    /// Ignores saveManager and returns the raw paramInt. CardTraitState has an overridable version
    /// of this getter.
    /// </summary>
    public int GetModifiedParamInt(SaveManager saveManager) => paramInt;
    public void SetParamInt(int setParamInt) => paramInt = setParamInt;
    public CardStatistics.TrackedValueType GetParamTrackedValue() => paramTrackedValue;
    public CardStatistics.CardTypeTarget GetParamCardType() => paramCardType;
    public CardStatistics.EntryDuration GetParamEntryDuration() => paramEntryDuration;
    public bool GetUseScalingParams() => paramUseScalingParams;
    public bool GetTraitIsRemovable() => traitIsRemovable;
    public bool GetTooltipSuppressed() => tooltipSuppressed;
    public bool GetEffectTextSuppressed() => effectTextSuppressed;
    public bool GetStatusEffectTooltipsSuppressed() => statusEffectTooltipsSuppressed;
    public CardData GetCardDataParam() => paramCardData;
    public CardUpgradeData GetCardUpgradeDataParam() => paramCardUpgradeData;
    public StatusEffectStackData[] GetParamStatusEffects() => paramStatusEffects;
    /// <summary>
    /// Returns the stack count unchanged; no modification is applied at this level.
    /// </summary>
    public int GetModifiedStatusEffectStacks(StatusEffectStackData statusEffectStackData) => statusEffectStackData.count;
    public Team.Type GetParamTeamType() => paramTeamType;
    /// <summary>
    /// Looks the subtype up by its stored string on each call rather than caching it.
    /// </summary>
    public SubtypeData GetParamSubtype() => SubtypeManager.GetSubtypeData(paramSubtype);
    public bool GetDrawInDeploymentPhase() => drawInDeploymentPhase;

    /// <summary>
    /// Appends _CardText to the trait type name, so "CardTraitEphemeral" gives
    /// "CardTraitEphemeral_CardText". Null or empty input gives an empty string rather than a bare
    /// suffix.
    /// </summary>
    public static string GetTraitCardTextLocalizationKey(string traitStateType)
    {
        if (string.IsNullOrEmpty(traitStateType))
            return string.Empty;

        return traitStateType + "_CardText";
    }

    /// <summary>
    /// Same rule as the card text key but with the _TooltipText suffix, so "CardTraitEphemeral"
    /// gives "CardTraitEphemeral_TooltipText".
    /// </summary>
    public static string GetTraitTooltipTextLocalizationKey(string traitStateType)
    {
        if (string.IsNullOrEmpty(traitStateType))
            return string.Empty;

        return traitStateType + "_TooltipText";
    }

    /// <summary>
    /// Adds the referenced CardData only when one is set. Duplicates are left to the collection's
    /// own Add behavior.
    /// </summary>
    public void CollectReferencedCards(ICollection<CardData> collected)
    {
        if (paramCardData != null)
            collected.Add(paramCardData);
    }

    public StackMode GetStackMode() => stackMode;

    #region ILocalizationEffectPower - Interface
    /// <summary>
    /// Together with the members that follow, presents this data as exactly one trait, itself, with
    /// no effects, triggers or room modifiers.
    /// </summary>
    public string GetDebugName() => traitStateName;
    public ICardEffectDataOrState GetEffectDataOrState(int effectIdx) => null;
    public int GetNumTraits() => 1;
    public ICardTraitDataOrState GetCardTraitDataOrState(int traitIdx) => this;
    public ILocalizationEffectPower GetCardTriggerDataOrState(int triggerIdx) => null;
    public CharacterTriggerData GetCharacterTriggerData(int triggerIdx) => null;

    /// <summary>
    /// Tries the token as a string replacement first. It falls back to an integer replacement read
    /// from this data only when the string parse returns null.
    /// </summary>
    public TranslationToken ParseLocalizationParameter(string param)
    {
        TranslationToken token = CardTextReplacements.ParseCardTextReplacementStringParam(param);
        return token ?? CardTextReplacements.ParseCardTextReplacementIntegerParam(this, param);
    }

    public RoomModifierData GetRoomModifierData(int index) => null;

    public string GetLocalizationParameterValue(
        TranslationToken token,
        RelicManager relicManager,
        SaveManager saveManager,
        CharacterState characterContext,
        CardState cardContext)
    {
        // Resolved by CardState's static helper, with this data as the source of the parameters.
        return CardState.GetCardTextReplacementValue(this, relicManager, saveManager, characterContext, token, cardContext);
    }

    public int? GetLocalizationParameterPluralAmount(
        TranslationToken token,
        RelicManager relicManager,
        SaveManager saveManager,
        CharacterState characterContext,
        CardState cardContext)
    {
        // Only the integer value is used for the plural amount; the out result is discarded.
        return CardTextReplacements.GetCardTextReplacementIntegerValue(this, relicManager, saveManager, characterContext, token, cardContext, out _);
    }

    public int GetCardPlayedCostStatModifier() => 0;

    /// <summary>
    /// Allocates a new list on each call, holding zero entries or the single upgrade parameter when
    /// it is set.
    /// </summary>
    public IReadOnlyList<CardUpgradeData> GetUpgradeData()
    {
        if (paramCardUpgradeData == null)
        {
            return new List<CardUpgradeData>();
        }
        else
        {
            return new List<CardUpgradeData>() { paramCardUpgradeData };
        }
    }

    /// <summary>
    /// Applies modifiers to this data's status effects through GameEffectHelper, passing the
    /// caller's cardContext through.
    /// </summary>
    public StatusEffectStackData[] GetParamStatusEffectStackDataModified(
        RelicManager relicManager,
        CharacterState onCharacter,
        CardState cardContext,
        bool includeAdders = true,
        bool applyDuality = false)
    {
        return GameEffectHelper.GetParamStatusEffectStackDataModified(paramStatusEffects, onCharacter, cardContext, relicManager, includeAdders, applyDuality);
    }

    #endregion

    /// <summary>
    /// Mode carried into CardTraitState by Setup and read back there through GetStackMode.
    /// </summary>
    public enum StackMode
    {
        None,
        ParamInt,
        ParamIntLargest,
        Cumulative
    }
}
