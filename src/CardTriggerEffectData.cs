/*
 * Serializable authoring data for one card trigger: the trigger type, a description localization
 * key, a list of trigger parameters and a list of card effects, plus two flags that control how
 * the trigger keyword is shown. It implements ILocalizationEffectPower so card text can fill its
 * placeholders from this data, handing parsing and value lookup to CardState and
 * CardTextReplacements. Matches compares two entries by trigger type and rendered English
 * description rather than by reference.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class CardTriggerEffectData : ILocalizationEffectPower {

	[SerializeField]
	CardTriggerType trigger;

	[SerializeField]
	[LocalizedTextKeyAttribute]
	string descriptionKey;

	[SerializeField]
	List<CardTriggerData> cardTriggerEffects = new List<CardTriggerData>();

	[SerializeField]
	List<CardEffectData> cardEffects = new List<CardEffectData>();

	/// <summary>
	/// When set, both the keyword on the card text and its tooltip are hidden; the flag below hides
	/// only the card text.
	/// </summary>
	[SerializeField]
	[Tooltip("Hide trigger keyword text on cards and also suppress tooltips")]
	bool triggerKeywordTooltipSuppressed;

	[SerializeField]
	[Tooltip("Hide trigger keyword text on cards, but still show tooltips")]
	bool triggerKeywordCardTextSuppressed;


	public CardTriggerType GetTrigger() {
		return trigger;
	}

	public string GetDescriptionKey() {
		return descriptionKey;
	}

	/// <summary>
	/// Both bounds are checked: an index below zero, or at or past Count, yields null instead of
	/// throwing.
	/// </summary>
	public CardTriggerData GetTriggerEffect(int index) {
		if ( index < 0 || index >= cardTriggerEffects.Count ) {
			return null;
		}
		return cardTriggerEffects[index];
	}

	public List<CardTriggerData> GetTriggerEffects() {
		return cardTriggerEffects;
	}

	public int GetNumEffects() {
		return cardEffects.Count;
	}

	public List<CardEffectData> GetCardEffects() {
		return cardEffects;
	}

	public bool GetTriggerKeywordTooltipSuppressed() {
		return triggerKeywordTooltipSuppressed;
	}
	public bool GetTriggerKeywordCardTextSuppressed() {
		return triggerKeywordCardTextSuppressed;
	}

	public string GetDebugName() {
		return $"CardTriggerEffectData-{trigger}";
	}

	/// <summary>
	/// Unlike GetTriggerEffect, this method and GetTriggerEffectValue index straight into their
	/// lists, so an out-of-range index throws ArgumentOutOfRangeException.
	/// </summary>
	public ICardEffectDataOrState GetEffectDataOrState(int effectIdx) {
		return cardEffects[effectIdx];
	}

	// ILocalizationEffectPower
	public int GetTriggerEffectValue(int triggerIdx) {
		return cardTriggerEffects[triggerIdx].paramInt;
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
		// The success flag is discarded and the nullable result is returned as is.
		bool success;
		return CardTextReplacements.GetCardTextReplacementIntegerValue(this, relicManager, saveManager, characterContext, token, cardContext, out success);
	}

	public int GetCardPlayedCostStatModifier() {
		return 0; // Not Used by Cards
	}

	public IReadOnlyList<CardUpgradeData> GetUpgradeData() {
		return null; // Not Used by Cards
	}

	/// <summary>
	/// Two entries match when their trigger types are equal and their description keys render to
	/// the same English text. Each key is rendered with a context built from its own entry. Two
	/// nulls, or the same reference, match at once, while a single null never matches.
	/// </summary>
	public static bool Matches(CardTriggerEffectData a, CardTriggerEffectData b) {
		if ( a == b ) {
			return true;
		}
		if ( a == null || b == null ) {
			return false;
		}
		// Because rendered text is compared rather than keys, two different keys with identical
		// English output count as a match.
		string aDescription = a.GetDescriptionKey().LocalizeEnglish(true, new CardEffectLocalizationContext(a, null, null, null, null));
		string bDescription = b.GetDescriptionKey().LocalizeEnglish(true, new CardEffectLocalizationContext(b, null, null, null, null));
		return a.trigger == b.trigger && aDescription == bDescription;
	}

	public void CollectReferencedCharacters(ICollection<CharacterData> collected) {
		foreach ( CardEffectData effect in cardEffects ) {
			effect.CollectReferencedCharacters(collected);
		}
	}

	public void CollectReferencedCards(ICollection<CardData> collected) {
		foreach ( CardEffectData effect in cardEffects ) {
			effect.CollectReferencedCards(collected);
		}
	}
};
