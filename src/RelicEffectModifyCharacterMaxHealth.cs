/*
 * Raises a character's max HP by healAmount and heals by that amount. With OnSpawn, it applies to
 * source-team characters added from a card, or added without a card when the source team is not
 * Monsters, provided they lack the "cardless" status. With OnSpawnNotFromCard, it applies to
 * characters added without a card, or to those with the "cardless" status. With OnDeath,
 * characters on other teams get a death callback that buffs the living attacker that killed them.
 * The turn-phase methods do nothing. OnEnemyDeath depends on the save manager cached by
 * OnCharacterAdded.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using LansaLix.Logging;

public sealed class RelicEffectModifyCharacterMaxHealth : RelicEffectBase, ITurnPhaseStartOfPlayerTurnBeforeDrawRelicEffect, ICharacterStatAdjustmentRelicEffect
{
	Team.Type						sourceTeam;
	SubtypeData characterSubtype = SubtypeData.None;
	int								healAmount;
	CharacterTriggerData.Trigger	trigger;
	/// <summary>
	/// Cached on each OnCharacterAdded call and read later by OnEnemyDeath; null until a character
	/// has been added.
	/// </summary>
	SaveManager						saveManager;

	public override PropDescriptions CreateEditorInspectorDescriptions ()
	{
		PropDescriptions	propDescriptions = new PropDescriptions ();
			
		propDescriptions [RelicEffectFieldNamesHelper.GetFieldName (RelicEffectFieldNames.ParamSourceTeam)] = 
			new PropDescription ("Source Team", "");
		propDescriptions [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacterSubtype)] =
			new PropDescription("Character Subtype", "");
		propDescriptions [RelicEffectFieldNamesHelper.GetFieldName (RelicEffectFieldNames.ParamInt)] = 
			new PropDescription ("Heal Amount", "");
		propDescriptions [RelicEffectFieldNamesHelper.GetFieldName (RelicEffectFieldNames.ParamTrigger)] = 
			new PropDescription ("Trigger", "");
		
		return propDescriptions;
	}
	
	public override void Initialize (RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize (relicState, relicData, relicEffectData);

		sourceTeam = relicEffectData.GetParamSourceTeam();
		characterSubtype = relicEffectData.GetParamCharacterSubtype();

		healAmount = relicEffectData.GetParamInt ();
		trigger = relicEffectData.GetParamTrigger ();

		// An unsupported trigger only logs a warning; initialization still completes.
		if (trigger != CharacterTriggerData.Trigger.OnSpawn  && 
		    trigger != CharacterTriggerData.Trigger.OnSpawnNotFromCard && 
		    trigger != CharacterTriggerData.Trigger.OnDeath    && 
		    trigger != CharacterTriggerData.Trigger.OnUnscaledSpawn)
		{
			Log.Warning (LogGroups.Gameplay, string.Format ("Relic effect {0} configured with a trigger event ({1}) that is not supported!", GetType(), trigger));
		}
	}
	
	public bool TestEffectTurnPhaseTiming (RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		// Always false, so the turn-phase apply never runs for this effect.
		return false;
	}

	public IEnumerator ApplyEffectTurnPhaseTiming (RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		yield break;
	}

	public override IEnumerator OnCharacterAdded (CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers)
	{
		this.saveManager = coreGameManagers.GetSaveManager();

		bool causingActionIsCard = (fromCard != null);
		bool causingActionIsNonCard = (fromCard == null);
		bool hasCardlessStatus = character.HasStatusEffect("cardless");
		// For example, an enemy spawned by a wave, with no card and a source team of Monsters,
		// fails this check. A Monsters-team spawn from a card passes unless it has the cardless
		// status.
		bool canApply = (trigger == CharacterTriggerData.Trigger.OnSpawn && (causingActionIsCard || sourceTeam != Team.Type.Monsters)) &&
						!hasCardlessStatus;
		bool canApplyNonCard = trigger == CharacterTriggerData.Trigger.OnSpawnNotFromCard && (causingActionIsNonCard || hasCardlessStatus);
		if ((canApply || canApplyNonCard) && character.GetTeamType() == sourceTeam)
		{
			// The character must also be alive and pass the subtype check before any timing yield
			// or buff.
			if (character != null && character.GetHP() > 0 && character.GetCharacterManager().DoesCharacterPassSubtypeCheck(character, characterSubtype))
			{
				yield return this.TimingYieldIfNonCovenant(TimingContext.PreFire, this.saveManager);

				// The spawning card's temporary HP bonus grows by the same amount as the buff.
				if (fromCard != null)
					fromCard.GetTemporaryCardStateModifiers ().IncrementAdditionalHP (healAmount);
				// The heal on spawn does not fire heal triggers; the death path below passes true
				// instead.
				yield return character.BuffMaxHP (healAmount, triggerOnHeal: false, _srcRelicState, heal: true);
				NotifyRelicTriggered(coreGameManagers.GetRelicManager(), character);

				yield return this.TimingYieldIfNonCovenant(TimingContext.PostFire, this.saveManager);
			}
		}
		else if (trigger == CharacterTriggerData.Trigger.OnDeath && character.GetTeamType() != sourceTeam)
		{
			// The callback is added only for characters on other teams, and it runs when each of
			// them dies.
			character.AddDeathSignal (this.OnEnemyDeath);
		}
	}
	
	public CharacterStatAdjustment GetStatAdjustment (CharacterData characterData, Team.Type team, RelicManager relicManager)
	{
		// An exact team match is required; the adjustment is the flat healAmount.
		if (team != sourceTeam)
			return null;

		if (CardManager.DoesCharacterPassSubtypeCheck(characterData, characterSubtype, team, relicManager))
			return new CharacterStatAdjustment (){healthAdjustment = healAmount};

		return null;
	}

	public override string GetActivatedDescription ()
	{
		string key = CardEffectAdjustMaxHealth.ActivatedKey;

		// Returns an empty string when the key has no translation, rather than a raw key.
		if (!key.HasTranslation())
			return string.Empty;

		return string.Format(key.Localize(), healAmount);
	}

	private IEnumerator OnEnemyDeath (CharacterDeathParams deathParams)
	{
		if (deathParams == null)
		{
			Log.Debug (LogGroups.Gameplay, "RelicEffectModifyMonsterMaxHealth.OnEnemyDeath() CharacterDeathParams should not be NULL!");
			yield break;
		}
		CharacterState attacker = deathParams.attackingCharacter;
		// The attacker must exist and be alive. Its team is not checked, only its subtype.
		if (attacker != null && attacker.GetHP() > 0)
		{
			if(!attacker.GetCharacterManager().DoesCharacterPassSubtypeCheck(attacker, characterSubtype))
				yield break;

			// The cache fills only in OnCharacterAdded, so a callback that runs without it logs an
			// error and stops.
			if (this.saveManager == null)
			{
				Log.Error (LogGroups.Gameplay, "Expected valid 'saveManager' param");
				yield break;
			}

			yield return CoreUtil.WaitForSecondsOrBreak (saveManager.GetActiveTiming().RelicEffectPreFire);
			// Unlike the spawn path, this buff passes true for triggering on heal, with the timing
			// waits around it.
			yield return attacker.BuffMaxHP (healAmount, true, _srcRelicState, heal: true);
			yield return CoreUtil.WaitForSecondsOrBreak (saveManager.GetActiveTiming().RelicEffectPostFire);
		}
	}
}
