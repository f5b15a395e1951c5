/*
 * When a unit of the configured team is added with no source card, this raises its max HP by a
 * per-card amount times the number of deck cards of one rarity. The buff is passed with heal set.
 * The amount from the latest qualifying unit is stored in totalHealAmount. The stat-adjustment
 * query and the activated description both read that stored value back, so they report 0 until a
 * qualifying unit has been added. The turn-phase timing hooks do nothing: the test returns false
 * and the apply ends at once.
 */
using System.Collections;

public sealed class RelicEffectModifyCharacterMaxHealthPerRarityType : RelicEffectBase, ITurnPhaseStartOfPlayerTurnBeforeDrawRelicEffect, ITurnPhaseTimingRelicEffect, IRelicEffect, ICharacterStatAdjustmentRelicEffect
{
	private Team.Type sourceTeam;

	private int baseHealModifier;

	private CollectableRarity rarityType;

	private int totalHealAmount;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam),
				new PropDescription("Applicable Unit Type")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt),
				new PropDescription("Scaling Amount")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardRarityType),
				new PropDescription("Card Rarity Filter", "The type of card that scales with rarity.")
			}
		};
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		sourceTeam = relicEffectData.GetParamSourceTeam();
		baseHealModifier = relicEffectData.GetParamInt();
		rarityType = relicEffectData.GetParamCardRarityType();
	}

	public bool TestEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		return false;
	}

	public IEnumerator ApplyEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		yield break;
	}

	public override IEnumerator OnCharacterAdded(CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers)
	{
		// Any unit added with a non-null card is skipped, so only card-less additions of the
		// source team reach the buff.
		if (character.GetTeamType() != sourceTeam || fromCard != null)
		{
			yield break;
		}
		SaveManager saveManager = coreGameManagers.GetSaveManager();
		if (character == null || character.GetHP() <= 0)
		{
			yield break;
		}
		yield return TimingYieldIfNonCovenant(TimingContext.PreFire, saveManager);
		// Example: a scaling amount of 2 with 5 matching cards in the deck gives 10. With no
		// matching cards the result is 0, and the buff call still runs.
		totalHealAmount = baseHealModifier * saveManager.GetNumCardsOfRarityInDeck(rarityType);
		// The buff is passed with triggerOnHeal cleared, heal set, and this relic's state as the
		// source.
		yield return character.BuffMaxHP(totalHealAmount, triggerOnHeal: false, _srcRelicState, heal: true);
		NotifyRelicTriggered(coreGameManagers.GetRelicManager(), character);
		yield return TimingYieldIfNonCovenant(TimingContext.PostFire, saveManager);
	}

	public CharacterStatAdjustment GetStatAdjustment(CharacterData characterData, Team.Type team, RelicManager relicManager)
	{
		if (team != sourceTeam)
		{
			return null;
		}
		return new CharacterStatAdjustment
		{
			healthAdjustment = totalHealAmount
		};
	}

	public override string GetActivatedDescription()
	{
		string activatedKey = CardEffectAdjustMaxHealth.ActivatedKey;
		// With no translation for the shared key, an empty string is returned and nothing is
		// formatted.
		if (!LocalizationExtensions.HasTranslation(activatedKey))
		{
			return string.Empty;
		}
		return string.Format(activatedKey.Localize(), totalHealAmount);
	}
}
