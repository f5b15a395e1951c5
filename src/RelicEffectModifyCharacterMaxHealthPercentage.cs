/*
 * Computes a max HP increase as ceil(maxHP × (1 + percent/100)) − maxHP. For the spawn triggers,
 * OnCharacterAdded checks team, card origin, "cardless" status, HP and subtype, then buffs the
 * unit and the spawning card's temporary HP. For OnKill it registers OnEnemyDeath on units outside
 * the source team, and that callback buffs the killer using the killer's own max HP.
 * GetStatAdjustment works out its own figure from CharacterData health. The whole effect is
 * skipped in preview mode, and the timing hooks do nothing.
 */
using System;
using System.Collections;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

/// <summary>
/// Raises max HP by a percentage of current max HP, either when a matching unit spawns or, with
/// OnKill, on the unit that kills an enemy.
/// </summary>
public sealed class RelicEffectModifyCharacterMaxHealthPercentage : RelicEffectBase, ITurnPhaseStartOfPlayerTurnBeforeDrawRelicEffect, ITurnPhaseTimingRelicEffect, IRelicEffect, ICharacterStatAdjustmentRelicEffect
{
	private Team.Type sourceTeam;

	/// <summary>
	/// Stored as a multiplier: a param of 10 gives 1.1, and -20 gives 0.8.
	/// </summary>
	private float percentModification;

	private CharacterTriggerData.Trigger trigger;

	/// <summary>
	/// Set on every OnCharacterAdded call. OnEnemyDeath needs it set before a death fires and logs
	/// an error if it is null.
	/// </summary>
	private SaveManager saveManager;

	/// <summary>
	/// Overwritten each time an increment is computed, even when no buff follows.
	/// </summary>
	private int lastBuffValue;

	private SubtypeData characterSubtype = SubtypeData.None;

	public override bool CanApplyInPreviewMode => false;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam),
				new PropDescription("Source Team")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacterSubtype),
				new PropDescription("Character Subtype")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt),
				new PropDescription("% Modification, e.g. 10 for +10%")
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
		characterSubtype = relicEffectData.GetParamCharacterSubtype();
		percentModification = (relicEffectData.GetParamInt() / 100f) + 1f;
		trigger = relicEffectData.GetParamTrigger();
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
		saveManager = coreGameManagers.GetSaveManager();
		// Returning here also skips registering OnKill hooks, so units added in preview mode never
		// get one.
		if (saveManager.PreviewMode)
		{
			yield break;
		}
		bool fromCardNotNull = fromCard != null;
		bool isCardless = character.HasStatusEffect("cardless");
		bool condition1 = trigger == CharacterTriggerData.Trigger.OnSpawn && (fromCardNotNull || sourceTeam != Team.Type.Monsters) && !isCardless;
		bool condition2 = trigger == CharacterTriggerData.Trigger.OnSpawnNotFromCard && (!fromCardNotNull || isCardless);
		int maxHp = character.GetMaxHP();
		// Example: max HP 15 at +10% gives ceil(16.5) = 17, an increment of 2. Rounding up means
		// any positive percent on positive max HP adds at least 1.
		int boostedMaxHp = Mathf.CeilToInt(maxHp * percentModification);
		// This runs before the trigger checks, so lastBuffValue changes for every added unit,
		// qualifying or not.
		int maxHpIncrementAmount = (lastBuffValue = boostedMaxHp - maxHp);
		if ((condition1 || condition2) && character.GetTeamType() == sourceTeam)
		{
			// The subtype filter is checked by the unit's character manager against the configured
			// subtype.
			if (character != null && character.GetHP() > 0 && character.GetCharacterManager().DoesCharacterPassSubtypeCheck(character, characterSubtype))
			{
				yield return TimingYieldIfNonCovenant(TimingContext.PreFire, saveManager);
				if (fromCard != null)
				{
					// The increment is also stored as additional HP on the spawning card's
					// temporary modifiers.
					fromCard.GetTemporaryCardStateModifiers().IncrementAdditionalHP(maxHpIncrementAmount);
				}
				yield return character.BuffMaxHP(maxHpIncrementAmount, triggerOnHeal: false, _srcRelicState);
				NotifyRelicTriggered(coreGameManagers.GetRelicManager(), character);
				yield return TimingYieldIfNonCovenant(TimingContext.PostFire, saveManager);
			}
		}
		else if (trigger == CharacterTriggerData.Trigger.OnKill && character.GetTeamType() != sourceTeam)
		{
			// For OnKill, each unit not on the source team gets a death hook; the buff goes
			// to whoever kills it.
			character.AddDeathSignal(OnEnemyDeath);
		}
	}

	/// <summary>
	/// Death callback for units outside the source team. It buffs the attacking character by the
	/// configured percentage of that attacker's current max HP, after the same alive and subtype
	/// checks used on spawn.
	/// </summary>
	private IEnumerator OnEnemyDeath(CharacterDeathParams deathParams)
	{
		if (deathParams == null)
		{
			Log.Debug(LogGroups.Gameplay, "RelicEffectModifyMonsterMaxHealth.OnEnemyDeath() CharacterDeathParams should not be NULL!");
			yield break;
		}
		// A death with no attacking character grants nothing.
		CharacterState attacker = deathParams.attackingCharacter;
		if (attacker == null)
		{
			yield break;
		}
		int maxHp = attacker.GetMaxHP();
		int increment = Mathf.CeilToInt(maxHp * percentModification);
		int maxHpIncrementAmount = (lastBuffValue = increment - maxHp);
		if (attacker == null || attacker.GetHP() <= 0 || !attacker.GetCharacterManager().DoesCharacterPassSubtypeCheck(attacker, characterSubtype))
		{
			yield break;
		}
		if (saveManager == null)
		{
			Log.Error(LogGroups.Gameplay, "Expected valid 'saveManager' param");
			yield break;
		}
		// The waits use the active timing's relic pre-fire and post-fire delays directly, and no
		// relic-triggered notification is sent on this path.
		yield return CoreUtil.WaitForSecondsOrBreak(saveManager.GetActiveTiming().RelicEffectPreFire);
		yield return attacker.BuffMaxHP(maxHpIncrementAmount, triggerOnHeal: false, _srcRelicState);
		yield return CoreUtil.WaitForSecondsOrBreak(saveManager.GetActiveTiming().RelicEffectPostFire);
	}

	public CharacterStatAdjustment GetStatAdjustment(CharacterData characterData, Team.Type team, RelicManager relicManager)
	{
		if (team != sourceTeam)
		{
			return null;
		}
		int health = characterData.GetHealth();
		// Example: base health 20 at +25% gives ceil(25) − 20 = 5. It is returned only if the data
		// passes the subtype check for this team.
		int num = Mathf.CeilToInt(health * percentModification) - health;
		if (CardManager.DoesCharacterPassSubtypeCheck(characterData, characterSubtype, team, relicManager))
		{
			return new CharacterStatAdjustment
			{
				healthAdjustment = num
			};
		}
		return null;
	}

	public override string GetActivatedDescription()
	{
		string activatedKey = CardEffectAdjustMaxHealth.ActivatedKey;
		if (!LocalizationExtensions.HasTranslation(activatedKey))
		{
			return string.Empty;
		}
		// Shows lastBuffValue, the most recent increment computed by either hook.
		return string.Format(activatedKey.Localize(), lastBuffValue);
	}
}
