using UnityEngine;

/// <summary>
/// Card modifier that changes the size of monster cards, either by subtype or by one exact card
/// asset name.
/// </summary>
public sealed class RelicEffectModifyMonsterCapacity : RelicEffectBase,
	ICardModifierRelicEffect
{
	private int capacityModifier;
	private string monsterName = string.Empty;
	private SubtypeData monsterSubtype = SubtypeData.None;
	private bool modifyAll;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions toReturn = new PropDescriptions();
		toReturn[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription(name: "Capacity Modifier", description: "");
		toReturn[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamString)] = new PropDescription(name: "Monster Name (Optional)", description: "");
		toReturn[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacterSubtype)] = new PropDescription(name: "Character Subtype", description: "");
		toReturn[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool)] = new PropDescription(name: "Modify All?", description: "");
		return toReturn;
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		monsterName = relicEffectData.GetParamString();
		monsterSubtype = relicEffectData.GetParamCharacterSubtype();
		capacityModifier = relicEffectData.GetParamInt();
        modifyAll = relicEffectData.GetParamBool();
	}

	public bool ApplyCardStateModifiers(CardState cardState, RelicManager relicManager, SaveManager saveManager, CardManager cardManager)
	{
		bool toReturn = false;
        // Helps us scale monsters based on subtypes (monster names are not concrete!)
        if (modifyAll || (string.IsNullOrEmpty(monsterName) && !cardState.IsChampionCard()))
		{
			// This assumes if a name is not specified the card modifier is being used as a subtype synergy and we will find monsters with the correct card data subtypes 
			// Works for relics like Unified Power and Blessing: War-Scourging Horn
			foreach (CardEffectState cardEffectState in cardState.GetEffectStates())
			{
				// Size is adjusted once for each matching spawn effect on the card, so a card with
				// several matching spawns is adjusted several times.
				if (cardEffectState.GetCardEffect() is CardEffectSpawnMonster && (modifyAll || CardManager.DoesCardEffectPassSubtypeCheck(cardEffectState, monsterSubtype, relicManager)))
				{
					int cardSize = cardState.GetSize(false);
					// Size is kept between 1 and 6. For example, size 2 with a modifier of -5
					// gives 1.
					int modifiedSize = Mathf.Clamp(cardSize + capacityModifier, 1, 6);

					// Pass entire card capacity for the reveal monster card
					if (Mathf.Abs(capacityModifier) >= 99)
					{
						CharacterData monsterData = cardState.GetSpawnCharacterData();
						int baseCardSize = monsterData?.GetSize() ?? 0;
						int capacityRemainderSize = cardSize - baseCardSize;
						modifiedSize = Mathf.Clamp(modifiedSize + capacityRemainderSize, 1, 6);
					}

					// Only the difference is stored, so the clamped size is reached without
					// overwriting modifiers from other sources.
					int delta = modifiedSize - cardSize;
					cardState.GetTemporaryCardStateModifiers().IncrementAdditionalSize(delta);
					toReturn = true;
				}
			}
		}
		else if (monsterName == cardState.GetAssetName())
		{
			// The asset-name path has no clamp and applies the raw modifier.
			cardState.GetTemporaryCardStateModifiers().IncrementAdditionalSize(capacityModifier);
			toReturn = true;
			if (cardState.IsChampionCard())
			{
				string debugLog = $"Modifying champion size for card ID [{cardState.GetCardDataID()}]";
				LansaLix.Logging.Log.Debug(LansaLix.Logging.LogGroups.Gameplay, debugLog, LansaLix.Logging.LogOptions.None);
			}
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
