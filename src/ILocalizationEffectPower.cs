/*
 * Source of localization data for effect text: indexed effects, traits, triggers and room
 * modifiers, plus parsing a parameter string into a token and resolving that token, with relic,
 * save, character and card context, into text or a nullable plural count.
 */
using System.Collections.Generic;

public interface ILocalizationEffectPower
{
	string GetDebugName();

	ICardEffectDataOrState GetEffectDataOrState(int effectIdx);

	int GetNumTraits();

	ICardTraitDataOrState GetCardTraitDataOrState(int traitIdx);

	/// <summary>
	/// Returns this same interface, so card trigger text resolves through the same contract.
	/// </summary>
	ILocalizationEffectPower GetCardTriggerDataOrState(int triggerIdx);

	CharacterTriggerData GetCharacterTriggerData(int triggerIdx);

	TranslationToken ParseLocalizationParameter(string param);

	RoomModifierData GetRoomModifierData(int index);

	string GetLocalizationParameterValue(TranslationToken token, RelicManager relicManager, SaveManager saveManager, CharacterState characterContext, CardState cardContext);

	int? GetLocalizationParameterPluralAmount(TranslationToken token, RelicManager relicManager, SaveManager saveManager, CharacterState characterContext, CardState cardContext);

	int GetCardPlayedCostStatModifier();

	IReadOnlyList<CardUpgradeData> GetUpgradeData();
}
