/// <summary>
/// Adds a fixed cost change to monster cards. A card is matched by its asset name when one is
/// configured, or otherwise by the character subtype of its spawn-monster effects. The change goes
/// into the card's temporary modifiers, and the return value reports whether any was applied. No
/// tooltip is supplied.
/// </summary>
public sealed class RelicEffectModifyMonsterCost : RelicEffectBase,
	ICardModifierRelicEffect
{
	private int costModifier;
	private string monsterName = string.Empty;
	private SubtypeData monsterSubtype = SubtypeData.None;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions toReturn = new PropDescriptions();
		toReturn[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamString)] = new PropDescription(name: "CardData asset name", description: "If specified, the card has to be the one with this asset name.");
		toReturn[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacterSubtype)] = new PropDescription(name: "Character Subtype", description: "If card asset name not specified, the card has to be a monster card with this character subtype.");
		toReturn[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription(name: "Cost Modifier", description: "");
		return toReturn;
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		monsterName = relicEffectData.GetParamString();
		monsterSubtype = relicEffectData.GetParamCharacterSubtype();
		costModifier = relicEffectData.GetParamInt();
	}

	public bool ApplyCardStateModifiers(CardState cardState, RelicManager relicManager, SaveManager saveManager, CardManager cardManager)
	{
		// True once any modifier has been applied to this card.
		bool toReturn = false;
        // Helps us scale monsters based on subtypes (monster names are not concrete!)
        if (string.IsNullOrEmpty(monsterName) && !cardState.IsChampionCard())
		{
			foreach(CardEffectState cardEffectState in cardState.GetEffectStates())
			{
				if (cardEffectState.GetCardEffect() is CardEffectSpawnMonster && CardManager.DoesCardEffectPassSubtypeCheck(cardEffectState, monsterSubtype, relicManager))
				{
					// Applied once per matching effect, so a card with two qualifying spawn
					// effects gets costModifier twice, e.g. -1 becomes -2.
					cardState.GetTemporaryCardStateModifiers().IncrementAdditionalCost(costModifier);
					toReturn = true;
				}
			}
		}
		else if (monsterName == cardState.GetAssetName())
		{
			// By name a card gets the change once, whatever effects it has, and champions are not
			// excluded.
			cardState.GetTemporaryCardStateModifiers().IncrementAdditionalCost(costModifier);
			toReturn = true;
		}
		return toReturn;
	}

	// We don't modify the description of the card so just return false for now
	public bool GetTooltip(out string title, out string body)
	{
		title = string.Empty;
		body = string.Empty;
		return false;
	}
}
