/*
 * Works like the rarity-scaled max HP relic, but which spawns count is set by a configured
 * trigger. Initialize reads the team, per-card amount, rarity and trigger. It logs a warning for
 * any trigger outside four listed values. OnCharacterAdded acts only for OnSpawn and
 * OnSpawnNotFromCard. It computes amount × matching deck cards, stores that in totalHealAmount,
 * adds it to the spawning card's temporary HP when there is a card, then buffs the unit.
 * GetStatAdjustment and GetActivatedDescription read the stored total, and the timing hooks do
 * nothing.
 */
using System;
using System.Collections;
using LansaLix.Logging;

public sealed class RelicEffectModifyCharacterMaxHealthPerRarityTypeTrigger : RelicEffectBase, ITurnPhaseStartOfPlayerTurnBeforeDrawRelicEffect, ITurnPhaseTimingRelicEffect, IRelicEffect, ICharacterStatAdjustmentRelicEffect
{
	private Team.Type sourceTeam;

	private int baseHealModifier;

	private CollectableRarity rarityType;

	private int totalHealAmount;

	private CharacterTriggerData.Trigger trigger;

	/// <summary>
	/// Refreshed from the managers on each OnCharacterAdded call for a source-team unit.
	/// </summary>
	private SaveManager saveManager;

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
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamTrigger),
				new PropDescription("Trigger")
			}
		};
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		sourceTeam = relicEffectData.GetParamSourceTeam();
		baseHealModifier = relicEffectData.GetParamInt();
		rarityType = relicEffectData.GetParamCardRarityType();
		trigger = relicEffectData.GetParamTrigger();
		// OnKill and OnUnscaledSpawn pass this check without a warning, though OnCharacterAdded
		// only buffs for the two spawn triggers.
		if (trigger != CharacterTriggerData.Trigger.OnSpawn && trigger != CharacterTriggerData.Trigger.OnSpawnNotFromCard && trigger != CharacterTriggerData.Trigger.OnKill && trigger != CharacterTriggerData.Trigger.OnUnscaledSpawn)
		{
			Log.Warning(LogGroups.Gameplay, $"Relic effect {GetType()} configured with a trigger event ({trigger}) that is not supported!");
		}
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
		if (character.GetTeamType() != sourceTeam)
		{
			yield break;
		}
		saveManager = coreGameManagers.GetSaveManager();
		bool fromCardNotNull = fromCard != null;
		bool flag = character.HasStatusEffect("cardless");
		// OnSpawn qualifies when the unit came from a card or the source team is not Monsters, and
		// the unit lacks the "cardless" status. Example: a Monsters unit added with no card does
		// not qualify.
		bool condition1 = trigger == CharacterTriggerData.Trigger.OnSpawn && (fromCardNotNull || sourceTeam != Team.Type.Monsters) && !flag;
		// OnSpawnNotFromCard qualifies when there is no card, or when the unit is "cardless" even
		// though a card is present.
		bool condition2 = trigger == CharacterTriggerData.Trigger.OnSpawnNotFromCard && (!fromCardNotNull || flag);
		if ((condition1 || condition2) && character.GetTeamType() == sourceTeam && character != null && character.GetHP() > 0)
		{
			yield return TimingYieldIfNonCovenant(TimingContext.PreFire, saveManager);
			// Example: amount 3 with 4 matching cards gives 12, which is used for both the card
			// and the unit.
			totalHealAmount = baseHealModifier * saveManager.GetNumCardsOfRarityInDeck(rarityType);
			if (fromCard != null)
			{
				// The same amount is recorded as additional HP on the card's temporary modifiers,
				// as well as buffed onto the unit.
				fromCard.GetTemporaryCardStateModifiers().IncrementAdditionalHP(totalHealAmount);
			}
			yield return character.BuffMaxHP(totalHealAmount, triggerOnHeal: false, _srcRelicState, heal: true);
			NotifyRelicTriggered(coreGameManagers.GetRelicManager(), character);
			yield return TimingYieldIfNonCovenant(TimingContext.PostFire, saveManager);
		}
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
		if (!LocalizationExtensions.HasTranslation(activatedKey))
		{
			return string.Empty;
		}
		return string.Format(activatedKey.Localize(), totalHealAmount);
	}
}
