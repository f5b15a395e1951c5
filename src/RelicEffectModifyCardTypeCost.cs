/*
 * Changes the cost of cards of one configured type through their temporary modifiers. It also
 * applies the opposite amount to their X cost. For monster cards, the spawned character must pass
 * the configured subtype check. Unless restrictions are ignored, champion cards take only a
 * negative modifier: zero or positive values are rejected for them. GetTooltip returns false with
 * empty strings, so no tooltip is shown.
 */
using UnityEngine;

public sealed class RelicEffectModifyCardTypeCost : RelicEffectBase, ICardModifierRelicEffect
{
	CardType				cardType;
	int						costModifier;
	bool					ignoreRestrictions;
	SubtypeData characterSubtype = SubtypeData.None;

	public override PropDescriptions CreateEditorInspectorDescriptions ()
	{
		PropDescriptions	propDescriptions = new PropDescriptions ();
			
		propDescriptions [RelicEffectFieldNamesHelper.GetFieldName (RelicEffectFieldNames.ParamInt)] =
			new PropDescription ("Cost Modifier", "");
		propDescriptions [RelicEffectFieldNamesHelper.GetFieldName (RelicEffectFieldNames.ParamCardType)] = 
			new PropDescription ("Card Type", "");
		propDescriptions [RelicEffectFieldNamesHelper.GetFieldName (RelicEffectFieldNames.ParamBool)] = 
			new PropDescription ("No Restrictions", "TRUE - Apply cost mod regardless of the card type\n\nFALSE - If applying to Monsters, Champs will only accept reductions");
		propDescriptions [RelicEffectFieldNamesHelper.GetFieldName (RelicEffectFieldNames.ParamCharacterSubtype)] =
			new PropDescription ("Character Subtype", "Optional, only applies if Card Type is 'Monster'");
		return propDescriptions;
	}
	
	public override void Initialize (RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize (relicState, relicData, relicEffectData);
		cardType = relicEffectData.GetParamCardType();
		costModifier = relicEffectData.GetParamInt();
		ignoreRestrictions = relicEffectData.GetParamBool();
		characterSubtype = relicEffectData.GetParamCharacterSubtype();
	}

	public bool ApplyCardStateModifiers (CardState cardState, RelicManager relicManager, SaveManager saveManager, CardManager cardManager)
	{
		if (cardState.GetCardType () != cardType)
			return false;

		// Only monster cards get the subtype and champion checks. A monster card with no spawn
		// character skips the subtype check and goes straight to the champion rule.
		if (cardState.GetCardType () == CardType.Monster)
		{
			CharacterData spawnCharacter = cardState.GetSpawnCharacterData();
			if (spawnCharacter != null && !CardManager.DoesCharacterPassSubtypeCheck(spawnCharacter, characterSubtype, Team.Type.Monsters, relicManager))
				return false;

			// No Champs
			if (!ignoreRestrictions && cardState.IsChampionCard() && costModifier >= 0)
				return false;
		}

		CardStateModifiers temporaryModifiers = cardState.GetTemporaryCardStateModifiers ();
		// For example, a modifier of -1 lowers the cost by 1 and raises the X cost by 1.
		temporaryModifiers.IncrementAdditionalCost (costModifier);
		temporaryModifiers.IncrementAdditionalXCost (-costModifier);	// Inverse of regular cost
		return true;
	}

	public bool GetTooltip (out string title, out string body)
	{
		// Expectation is that this FX will not originate from relics, they will be driven by Layers instead!
		title = string.Empty;
		body = string.Empty;
		// Returning false reports that this effect has no tooltip to show.
		return false;
	}
}
