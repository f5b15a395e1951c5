/*
 * Base class for the live state of a card trait. Setup copies the parameters out of a
 * CardTraitData and binds the owning card; subclasses then override the virtual hooks that card,
 * deck, damage, heal, cost and text code call. Hooks have neutral defaults, so a subclass
 * overrides only what it changes: coroutines yield nothing, modifiers return their input unchanged
 * and playability checks allow. It also implements ILocalizationEffectPower so card text can read
 * its parameters, partly by delegating to the stored trait data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public abstract class CardTraitState : ICardTraitDataOrState, IOverridesEditorInspectorDescriptions, ILocalizationEffectPower
{
    /// <summary>
    /// Snapshot of one damage application, passed to OnApplyingDamage, OnDamageWasApplied and
    /// OnApplyingBuffDamageToUnit. As a struct it is passed by value, so a hook's changes to its
    /// fields are not seen by the caller.
    /// </summary>
    public struct ApplyingDamageParameters
    {
        public int damage;
        public int damageBlocked;
        public int titanSkinSoaked;
        public int damagePreventedByLifeLink;
        public Damage.Type damageType;
        public CharacterState targetCharacter;
        public CharacterState attacker;
        public CardState damageSourceCard;

        public override string ToString()
        {
            // Serializes the fields into a JSON string with Unity's JsonUtility.
            return JsonUtility.ToJson(this);
        }
    }

    public struct ApplyingHealParameters
    {
        public int healAmount;
    }

    /// <summary>
    /// Starts as the shared CardTraitData.None, so delegating members such as GetDebugName and
    /// GetCardUpgradeDataParam have an object to call before Setup.
    /// </summary>
    private CardTraitData cardTraitData = CardTraitData.None;
    private string name = string.Empty;
    /// <summary>
    /// Resolved once in Setup from the data's subtype string, whereas CardTraitData looks it up on
    /// every call.
    /// </summary>
    private SubtypeData paramSubtype = SubtypeData.None;
    private StatusEffectStackData[] paramStatusEffects = Array.Empty<StatusEffectStackData>();

    // In the case where traitstate parameters overlap with cardtraitdata parameters.
    // In the case where dynamic tooltips are used.
    private string paramDescription = string.Empty;

    private CardTraitData.StackMode stackMode = CardTraitData.StackMode.None;

    // only used by CardTraitDummy
    private bool isTemporaryReplacement;

    private CardStatistics.TrackedValueType paramTrackedValue = default;
    private CardStatistics.CardTypeTarget paramCardType = default;
    private CardStatistics.EntryDuration paramEntryDuration = default;
    private Team.Type paramTeamType = default;
    private int paramInt = 0;
    private int paramInt2 = 0;
    private int paramInt3 = 0;
    private float paramFloat = 0;
    private bool paramUseScalingParams = false;
    private bool paramBool = false;
    private bool traitIsRemovable = false;
    private bool tooltipSuppressed = false;
    private bool effectTextSuppressed = false;
    private bool statusEffectTooltipsSuppressed = false;
    private CardData paramCardData = default;

    public abstract PropDescriptions CreateEditorInspectorDescriptions();

    /// <summary>
    /// Builds a fresh StatValueData on each read from the current getters and the bound card,
    /// always with forPreviewText set to false.
    /// </summary>
    public CardStatistics.StatValueData StatValueData => new () {
        cardState = GetCard(),
        trackedValue = GetParamTrackedValue(),
        entryDuration = GetParamEntryDuration(),
        cardTypeTarget = GetParamCardType(),
        paramSubtype = GetParamSubtype(),
        paramStatusEffects = GetParamStatusEffects(),
        paramTeamType = GetParamTeamType(),
        paramCardData = paramCardData,
        forPreviewText = false
    };

    private CardState associatedCard = CardState.None;

    // Used by CardTriggerState, leave this as a normal constructor instead of Setup
    protected CardTraitState()
    {
    }

    /// <summary>
    /// Copies the data's parameters into this state's fields and binds the card; the getters return
    /// configured values only after this has run. Scalar parameters are copied, so later changes to
    /// the data's ints or flags are not seen here. The status effect array is held by reference.
    /// </summary>
    public void Setup(
        CardTraitData traitData,
        CardState associatedCard,
        bool isTemporaryReplacement = false
    )
    {
        cardTraitData = traitData;
        // traitData must be non-null, because it is dereferenced at once.
        name = cardTraitData.GetTraitStateName();
        paramStatusEffects = traitData.GetParamStatusEffects();
        paramTeamType = traitData.GetParamTeamType();
        paramFloat = traitData.GetParamFloat();
        paramTrackedValue = traitData.GetParamTrackedValue();
        paramCardType = traitData.GetParamCardType();
        paramEntryDuration = traitData.GetParamEntryDuration();
        paramInt = traitData.GetParamInt();
        paramInt2 = traitData.GetParamInt2();
        paramInt3 = traitData.GetParamInt3();
        paramSubtype = traitData.GetParamSubtype();
        paramUseScalingParams = traitData.GetUseScalingParams();
        paramBool = traitData.GetParamBool();
        traitIsRemovable = traitData.GetTraitIsRemovable();
        tooltipSuppressed = traitData.GetTooltipSuppressed();
        effectTextSuppressed = traitData.GetEffectTextSuppressed();
        statusEffectTooltipsSuppressed = traitData.GetStatusEffectTooltipsSuppressed();
        paramCardData = traitData.GetCardDataParam();
        stackMode = traitData.GetStackMode();
        // May be null when taken from the data; GetParamDescription turns null into an empty
        // string.
        paramDescription = traitData.GetParamDescription();

        this.associatedCard = associatedCard;
        this.isTemporaryReplacement = isTemporaryReplacement;
    }

    public virtual IEnumerator OnTraitAddedToDeck(ICoreGameManagers coreGameManagers)
    {
        yield break;
    }

    // Not triggered on dummy replacement card traits - usually you should leave this behavior separated
    // (unless you have a a good reason to do otherwise)
    public virtual void OnTraitAdded(CardState cardState, ICoreGameManagers coreGameManagers)
    {
    }

    public virtual void OnPreOpeningHand(CardState thisCard, ICoreGameManagers coreGameManagers)
    {
    }

    public virtual void OnPreDrawingHand(CardState thisCard, ICoreGameManagers coreGameManagers)
    {
    }

    public virtual bool DrawOnDeploymentPhase => false;

    public virtual int OnDrawingHand(CardState thisCard, ICoreGameManagers coreGameManagers)
    {
        return 0;
    }

    public virtual void OnCardDrawn(CardState thisCard, ICoreGameManagers coreGameManagers)
    {
    }

    public virtual void OnTraitUpdated(CardState thisCard, ICoreGameManagers coreGameManagers)
    {
    }

    public virtual void OnCharacterKilled(CharacterState killedUnit, SpawnPoint spawnPoint, ICoreGameManagers coreGameManagers)
    {
    }

    public virtual IEnumerator OnTraitUpdatedForPlayerResource(CardState thisCard, CharacterState thisCharacter, ICoreGameManagers coreGameManagers)
    {
        yield break;
    }

    public virtual void UpdateTraitOnDeckChanged(CardState cardState, SaveManager saveManager)
    {
    }

    public virtual IEnumerator OnCardDiscarded(CardManager.DiscardCardParams discardCardParams, ICoreGameManagers coreGameManagers)
    {
        yield break;
    }

    public virtual IEnumerator OnPreCardPlayed(CardState thisCard, int sourceCharacterRoomIndex, ICoreGameManagers coreGameManagers)
    {
        yield break;
    }

    public virtual IEnumerator OnCardPlayed(CardState thisCard, ICoreGameManagers coreGameManagers)
    {
        yield break;
    }

    // Return true to allow upgrade
    public virtual bool OnCardBeingUpgraded(CardState cardState, CardState upgradingCardSource, CardUpgradeState cardUpgradeState, ICoreGameManagers coreGameManagers)
    {
        return true;
    }

    public virtual void OnTraitStateReset()
    {
    }

    public virtual void OnDeckShuffled(CardState thisCard, ICoreGameManagers coreGameManagers)
    {
    }

    public virtual int OnStatusEffectApplied(CharacterState affectedCharacter, CardState thisCard, ICoreGameManagers coreGameManagers, string statusId, int sourceStacks = 0)
    {
        return 0;
    }

    public virtual int OnMoonPhaseAdvanced(CardState thisCard, ICoreGameManagers coreGameManagers)
    {
        return 0;
    }

    public virtual int OnStatusEffectRemoved(CharacterState affectedCharacter, CardState thisCard, ICoreGameManagers coreGameManagers, string statusId, int sourceStacks = 0)
    {
        return 0;
    }

    /// <summary>
    /// Passes the stack count through unchanged by default; overrides can adjust it.
    /// </summary>
    public virtual int GetModifiedStatusEffectStacks(StatusEffectStackData statusEffectStackData)
    {
        return statusEffectStackData.count;
    }

    /// <summary>
    /// Read from the stored trait data on each call rather than copied in Setup, so it follows the
    /// data object.
    /// </summary>
    public CardUpgradeData GetCardUpgradeDataParam() => cardTraitData.GetCardUpgradeDataParam();

    /// <summary>
    /// Returns the heal amount unchanged by default, as does the train heal variant below.
    /// </summary>
    public virtual int OnApplyingHeal(
        CardTraitState.ApplyingHealParameters healParameters,
        ICoreGameManagers coreGameManagers
    )
    {
        return healParameters.healAmount;
    }

    public virtual int OnApplyingTrainHeal(
        CardTraitState.ApplyingHealParameters healParameters,
        ICoreGameManagers coreGameManagers
    )
    {
        return healParameters.healAmount;
    }

    /// <summary>
    /// Returns the incoming damage unchanged by default, so a trait without an override does not
    /// alter damage.
    /// </summary>
    public virtual int OnApplyingDamage(
        CardTraitState.ApplyingDamageParameters damageParams,
        ICoreGameManagers coreGameManagers)
    {
        return damageParams.damage;
    }

    public virtual IEnumerator OnDamageWasApplied(
        CardTraitState.ApplyingDamageParameters damageParams,
        ICoreGameManagers coreGameManagers
    )
    {
        yield break;
    }

    public virtual void OnApplyingCardUpgradeToUnit(
        CardState thisCard,
        CharacterState targetUnit,
        CharacterTriggerState characterTriggerState,
        CardUpgradeState upgradeState,
        ICoreGameManagers coreGameManagers
    )
    {
    }

    public virtual int OnApplyingBuffDamageToUnit(
        CardTraitState.ApplyingDamageParameters damageParams,
        ICoreGameManagers coreGameManagers)
    {
        return damageParams.damage;
    }

    /// <summary>
    /// Leaves the cost as given by default. The hand variant below also receives the card whose
    /// cost is being modified.
    /// </summary>
    public virtual int GetModifiedCost(int cost, CardState thisCard, CardStatistics cardStats, MonsterManager monsterManager)
    {
        return cost;
    }

    public virtual int GetHandModifiedCost(int cost, CardState thisCard, CardState cardStateModified, CardStatistics cardStats, MonsterManager monsterManager)
    {
        return cost;
    }

    /// <summary>
    /// Returns 0 by default, whatever currentAmount is.
    /// </summary>
    public virtual int GetAdditionalGoldAmount(int currentAmount, CardStatistics cardStats)
    {
        return 0;
    }

    // Parameters exposed by trait data, to be read
    public CardTraitData GetCardTraitData() => cardTraitData;
    public string GetTraitStateName() => name;
    public SubtypeData GetParamSubtype() => paramSubtype;
    public StatusEffectStackData[] GetParamStatusEffects() => paramStatusEffects;
    /// <summary>
    /// Turns a null description into an empty string.
    /// </summary>
    public string GetParamDescription() => paramDescription ?? string.Empty;
    public Team.Type GetParamTeamType() => paramTeamType;
    public float GetParamFloat() => paramFloat;
    public bool GetParamBool() => paramBool;
    public int GetParamInt() => paramInt;
    /// <summary>
    /// Changes only this state's copy; the CardTraitData it came from keeps its value.
    /// </summary>
    public void SetParamInt(int setParamInt) => paramInt = setParamInt;
    /// <summary>
    /// Virtual, unlike the other parameter getters, so a subclass can derive the value from save
    /// data. The default ignores saveManager.
    /// </summary>
    public virtual int GetModifiedParamInt(SaveManager saveManager) => paramInt;
    public int GetParamInt2() => paramInt2;
    public int GetParamInt3() => paramInt3;
    public CardStatistics.TrackedValueType GetParamTrackedValue() => paramTrackedValue;
    public CardStatistics.CardTypeTarget GetParamCardType() => paramCardType;
    public CardStatistics.EntryDuration GetParamEntryDuration() => paramEntryDuration;
    public bool GetUseScalingParams() => paramUseScalingParams;
    public bool GetTraitIsRemovable() => traitIsRemovable;
    public bool GetTooltipSuppressed() => tooltipSuppressed;
    public bool GetEffectTextSuppressed() => effectTextSuppressed;
    public bool GetStatusEffectTooltipsSuppressed() => statusEffectTooltipsSuppressed;
    public CardData GetParamCardData() => paramCardData;
    public CardTraitData.StackMode GetStackMode() => stackMode;

    /// <summary>
    /// Returns CardState.None until Setup binds a card.
    /// </summary>
    public CardState GetCard() => associatedCard;

    // Custom wrappers for ICardTraitDataOrState
    public bool IsTemporaryReplacement() => isTemporaryReplacement;

    public virtual bool IgnoreDraw() => false;
    /// <summary>
    /// By default this check and GetIsPlayableFromPlay both allow play and set the out value to
    /// SelectionError.None.
    /// </summary>
    public virtual bool GetIsPlayableFromHand(CardManager cardManager, RoomManager roomManager, int sourceCharacterRoomIndex, out CommonSelectionBehavior.SelectionError selectionError)
    {
        selectionError = CommonSelectionBehavior.SelectionError.None;
        return true;
    }

    public virtual bool GetIsPlayableFromPlay(CardManager cardManager, RoomManager roomManager, int sourceCharacterRoomIndex, out CommonSelectionBehavior.SelectionError selectionError)
    {
        selectionError = CommonSelectionBehavior.SelectionError.None;
        return true;
    }

    /// <summary>
    /// Neutral defaults: the multiplier is 1 and the additive below is 0.
    /// </summary>
    public virtual int GetMagicPowerMultiplier() => 1;

    public virtual int GetMagicPowerAdditive(CardManager cardManager) => 0;

    public virtual bool GetIsDiscardable() => true;

    public virtual bool GetIsCopyable() => true;

    public virtual bool ShouldSuppressCameraShake() => false;

    // Used by trait UI
    public virtual bool HasMultiWordDesc() => false;

    public virtual string GetCardText() => string.Empty;

    public virtual string GetCardSupplementalText() => string.Empty;

    /// <summary>
    /// Falls back to the card text, so a subclass that overrides only GetCardText gets the same
    /// title.
    /// </summary>
    public virtual string GetCardTooltipTitle() => GetCardText();

    public virtual string GetCardTooltipText() => string.Empty;

    /// <summary>
    /// Defaults to the runtime type name; for example, CardTraitEphemeral gives
    /// "CardTraitEphemeral", which is also what that class returns explicitly.
    /// </summary>
    public virtual string GetCardTooltipId() => this.GetType().Name;

    public virtual string GetCharacterDisplayDataIdentifier() => string.Empty;

    public virtual void CreateAdditionalTooltips(TooltipContainer tooltipContainer) { }

    public virtual void CreateAdditionalTooltips(List<TooltipContent> tooltips) { }
    public virtual string GetCurrentEffectText(CardStatistics cardStatistics, SaveManager saveManager, RelicManager relicManager) => string.Empty;
    public virtual bool DisplayAsStateModifier => false;
    public enum UnitUpgradeScalingRestriction
    {
        None,
        ApplyScalingOnSpawnOnly,
    }

    /// <summary>
    /// Wraps the translation in bold tags, so a translation X becomes "&lt;b&gt;X&lt;/b&gt;". A
    /// missing, empty or whitespace-only translation gives an empty string rather than the raw key.
    /// </summary>
    protected string LocalizeTraitKey(string key)
    {
        if (LocalizationExtensions.HasTranslation(key))
        {
            var value = LocalizationExtensions.Localize(key);
            if (!string.IsNullOrWhiteSpace(value))
                return $"<b>{value}</b>";
        }

        return string.Empty;
    }

    /// <summary>
    /// Maps the field names of the stat-tracking parameters to inspector labels, for subclasses to
    /// return from CreateEditorInspectorDescriptions.
    /// </summary>
    protected PropDescriptions CreateStatValueDataInspectorDescriptions()
    {
        return new PropDescriptions
        {
            [CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamTrackedValue)] = new("Tracked Value"),
            [CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamEntryDuration)] = new("Entry Duration"),
            [CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamCardType)] = new("Card Type"),
            [CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamSubtype)] = new("Subtype"),
            [CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamStatusEffects)] = new("Status Effects"),
            [CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamTeamType)] = new("Team")
        };
    }

    #region ILocalizationEffectPower - Interface
    /// <summary>
    /// Uses the stored data's trait state name, which before Setup is that of CardTraitData.None.
    /// </summary>
    public string GetDebugName() => cardTraitData.GetDebugName();
    /// <summary>
    /// CardTraitData returns null for every index, so this does too.
    /// </summary>
    public ICardEffectDataOrState GetEffectDataOrState(int effectIdx) => cardTraitData.GetEffectDataOrState(effectIdx);
    public int GetNumTraits() => 1;
    public ICardTraitDataOrState GetCardTraitDataOrState(int traitIdx) => this;
    public ILocalizationEffectPower GetCardTriggerDataOrState(int triggerIdx) => null;
    public CharacterTriggerData GetCharacterTriggerData(int triggerIdx) => null;

    /// <summary>
    /// Tries a string replacement first, then an integer replacement read from this state's
    /// parameters.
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
        return CardState.GetCardTextReplacementValue(this, relicManager, saveManager, characterContext, token, cardContext);
    }

    public int? GetLocalizationParameterPluralAmount(
        TranslationToken token,
        RelicManager relicManager,
        SaveManager saveManager,
        CharacterState characterContext,
        CardState cardContext)
    {
        return CardTextReplacements.GetCardTextReplacementIntegerValue(this, relicManager, saveManager, characterContext, token, cardContext, out _);
    }

    public int GetCardPlayedCostStatModifier() => 0;

    /// <summary>
    /// Builds a new list from the data's upgrade parameter on each call, holding zero entries or
    /// that one entry.
    /// </summary>
    public IReadOnlyList<CardUpgradeData> GetUpgradeData()
    {
        if (cardTraitData.GetCardUpgradeDataParam() == null)
        {
            return new List<CardUpgradeData>();
        }
        else
        {
            return new List<CardUpgradeData>() { cardTraitData.GetCardUpgradeDataParam() };
        }
    }

    /// <summary>
    /// Passes the bound card to GameEffectHelper instead of the cardContext argument, and uses the
    /// status effects copied in Setup.
    /// </summary>
    public StatusEffectStackData[] GetParamStatusEffectStackDataModified(
        RelicManager relicManager,
        CharacterState onCharacter,
        CardState cardContext,
        bool includeAdders = true,
        bool applyDuality = false)
    {
        return GameEffectHelper.GetParamStatusEffectStackDataModified(paramStatusEffects, onCharacter, associatedCard, relicManager, includeAdders, applyDuality);
    }

    /// <summary>
    /// Compares statusId against the status ids in the parameters with ordinal string equality. A
    /// null or empty statusId, or an empty array, gives false.
    /// </summary>
    public bool GetParamStatusEffectContains(string statusId)
    {
        if (!statusId.IsNullOrEmpty())
        {
            StatusEffectStackData[] paramStatusEffects = GetParamStatusEffects();
            if (paramStatusEffects.Length > 0)
            {
                for (int i = 0; i < paramStatusEffects.Length; i++)
                {
                    if (statusId == paramStatusEffects[i].statusId)
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }
    #endregion
}
