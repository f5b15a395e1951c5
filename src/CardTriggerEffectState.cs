/*
 * Runtime counterpart of CardTriggerEffectData, built for each card instance by Setup. Setup
 * copies the trigger type, description key and display flags from the data. It then turns each
 * CardTriggerData into a CardTriggerState and each CardEffectData into a CardEffectState, in list
 * order, so indices line up with the source lists. Localization calls go through the same
 * CardState and CardTextReplacements helpers as the data class, but they pass this state. The
 * class also carries a trigger id and an upgrade-highlight flag, which only their setters change.
 */
using System.Collections.Generic;

public sealed class CardTriggerEffectState : ILocalizationEffectPower {
    private CardTriggerType trigger;

    private string descriptionKey;

    private List<CardTriggerState> cardTriggerEffects = new();

    private List<CardEffectState> cardEffectStates = new();

    private bool triggerKeywordTooltipSuppressed;

    private bool triggerKeywordCardTextSuppressed;

    /// <summary>
    /// Starts as an empty string, not null, until SetTriggerId is called.
    /// </summary>
    private string triggerId = string.Empty;

    /// <summary>
    /// Gives callers the authoring data this state was built from; Setup is the only place it is
    /// assigned.
    /// </summary>
    private CardTriggerEffectData sourceTriggerData;

    private bool forceUpgradeHighlightOnCardText;

    /// <summary>
    /// Must run before any getter reads the lists. The lists are only appended to, so a second call
    /// adds a second set of entries after the first.
    /// </summary>
    public void Setup(CardTriggerEffectData triggerEffectData, CardState sourceCardState, SaveManager saveManager) {
        trigger = triggerEffectData.GetTrigger();
        descriptionKey = triggerEffectData.GetDescriptionKey();
        sourceTriggerData = triggerEffectData;
        triggerKeywordTooltipSuppressed = triggerEffectData.GetTriggerKeywordTooltipSuppressed();
        triggerKeywordCardTextSuppressed = triggerEffectData.GetTriggerKeywordCardTextSuppressed();
        SetupTriggerStates(triggerEffectData.GetTriggerEffects());
        SetupEffectStates(triggerEffectData.GetCardEffects(), sourceCardState, saveManager);
    }

    private void SetupTriggerStates(List<CardTriggerData> triggerEffectsData) {
        foreach ( CardTriggerData triggerEffectData in triggerEffectsData ) {
            var cardTriggerState = new CardTriggerState();
            cardTriggerState.Setup(triggerEffectData);
            cardTriggerEffects.Add(cardTriggerState);
        }
    }

    private void SetupEffectStates(List<CardEffectData> cardEffectData, CardState sourceCardState, SaveManager saveManager) {
        foreach ( CardEffectData effectData in cardEffectData ) {
            var cardEffectState = new CardEffectState();
            // Each effect state receives the owning card and the save manager that were passed to
            // Setup.
            cardEffectState.Setup(effectData, sourceCardState, saveManager);
            cardEffectStates.Add(cardEffectState);
        }
    }

    /// <summary>
    /// Matches on trigger type and the raw description key without localizing it, unlike
    /// CardTriggerEffectData.Matches, which compares rendered English text.
    /// </summary>
    public bool IsTriggerData(CardTriggerEffectData triggerData) {
        return triggerData.GetTrigger() == trigger && triggerData.GetDescriptionKey() == descriptionKey;
    }

    public CardTriggerType GetTrigger() {
        return trigger;
    }

    public string GetDescriptionKey() {
        return descriptionKey;
    }

    public bool GetTriggerKeywordTooltipSuppressed() {
        return triggerKeywordTooltipSuppressed;
    }

    public bool GetTriggerKeywordCardTextSuppressed() {
        return triggerKeywordCardTextSuppressed;
    }

    public CardTriggerEffectData GetCardTriggerEffectData() {
        return sourceTriggerData;
    }

    public List<CardTriggerState> GetTriggerEffectParams() {
        return cardTriggerEffects;
    }

    /// <summary>
    /// Returns null once index reaches Count; only the upper bound is checked here.
    /// </summary>
    public CardTriggerState GetTriggerEffectParams(int index) {
        if ( index < cardTriggerEffects.Count ) {
            return cardTriggerEffects[index];
        }
        return null;
    }

    public List<CardEffectState> GetCardEffectParams() {
        return cardEffectStates;
    }

    /// <summary>
    /// These three methods delegate to list extension methods on the effect states, keyed on the
    /// effect type T.
    /// </summary>
    public bool HasCardEffect<T>() where T : ICardEffect {
        return cardEffectStates.HasCardEffect<T>();
    }

    public bool TryGetCardEffect<T>(out T cardEffectOut) where T : ICardEffect {
        return cardEffectStates.TryGetCardEffect(out cardEffectOut);
    }

    public bool TryGetCardEffectState<T>(out T cardEffectOut, out CardEffectState cardEffectStateOut) where T : ICardEffect {
        return cardEffectStates.TryGetCardEffectState(out cardEffectOut, out cardEffectStateOut);
    }

    // ILocalizationEffectPower
    public string GetDebugName() {
        return $"CardTriggerEffectState-{trigger}";
    }

    /// <summary>
    /// Indexes directly, so an out-of-range effectIdx throws.
    /// </summary>
    public ICardEffectDataOrState GetEffectDataOrState(int effectIdx) {
        return cardEffectStates[effectIdx];
    }

    public int GetNumTraits() {
        return 0; // Not Used by Cards
    }

    public ICardTraitDataOrState GetCardTraitDataOrState(int traitIdx) {
        return null; // Not Used by Cards
    }

    public ILocalizationEffectPower GetCardTriggerDataOrState(int triggerIdx) {
        return null; // Not Used by Cards
    }

    public CharacterTriggerData GetCharacterTriggerData(int triggerIdx) {
        return null; // Not Used by Cards
    }

    public TranslationToken ParseLocalizationParameter(string param) {
        return CardState.ParseCardTextReplacementParam(this, param);
    }

    public RoomModifierData GetRoomModifierData(int index) {
        return null; // Not Used by Cards
    }

    public string GetLocalizationParameterValue(TranslationToken token, RelicManager relicManager, SaveManager saveManager, CharacterState characterContext, CardState cardContext) {
        return CardState.GetCardTextReplacementValue(this, relicManager, saveManager, characterContext, token, cardContext);
    }

    public int? GetLocalizationParameterPluralAmount(TranslationToken token, RelicManager relicManager, SaveManager saveManager, CharacterState characterContext, CardState cardContext) {
        bool success;
        return CardTextReplacements.GetCardTextReplacementIntegerValue(this, relicManager, saveManager, characterContext, token, cardContext, out success);
    }

    public int GetCardPlayedCostStatModifier() {
        return 0; // Not Used by Cards
    }

    public IReadOnlyList<CardUpgradeData> GetUpgradeData() {
        return null; // Not Used by Cards
    }
    public void SetTriggerId(string setTriggerId) {
        triggerId = setTriggerId;
    }

    public string GetTriggerId() {
        return triggerId;
    }

    public bool GetForceUpgradeHighlightOnCardText() {
        return forceUpgradeHighlightOnCardText;
    }

    /// <summary>
    /// Only stored here: Setup does not copy it from the data, and nothing in this class sets it
    /// apart from this setter.
    /// </summary>
    public void SetForceUpgradeHighlightOnCardText(bool force) {
        forceUpgradeHighlightOnCardText = force;
    }
};
