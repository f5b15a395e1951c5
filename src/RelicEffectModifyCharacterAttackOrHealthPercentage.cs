/*
 * Scales a character's attack or max health by a configured percentage. Initialize turns the int
 * parameter into a multiplier. OnCharacterAdded computes the new value from the character's base
 * stat, writes it, and stores the difference in lastBuffValue for GetActivatedDescription.
 * GetStatAdjustment computes the same kind of difference from character data, but it requires an
 * exact team match.
 */
using UnityEngine;
using System.Collections;

public sealed class RelicEffectModifyCharacterAttackOrHealthPercentage : RelicEffectBase, ICharacterStatAdjustmentRelicEffect
{
	enum AttackOrHealth { Attack, Health };

	AttackOrHealth			isAttackOrHealthBuff;
	float					percentModification;
	Team.Type				sourceTeam;
	SubtypeData characterSubtype = SubtypeData.None;

	int lastBuffValue;

	public override PropDescriptions CreateEditorInspectorDescriptions ()
	{
		PropDescriptions	propDescriptions = new PropDescriptions ();
			
		propDescriptions [RelicEffectFieldNamesHelper.GetFieldName (RelicEffectFieldNames.ParamSourceTeam)] = 
			new PropDescription ("Source Team", "");
		propDescriptions [RelicEffectFieldNamesHelper.GetFieldName (RelicEffectFieldNames.ParamInt)] = 
			new PropDescription ("% Modification, e.g. 10 for +10%", "");
		propDescriptions [RelicEffectFieldNamesHelper.GetFieldName (RelicEffectFieldNames.ParamBool)] = 
			new PropDescription ("Apply to Health?", "");
		propDescriptions [RelicEffectFieldNamesHelper.GetFieldName (RelicEffectFieldNames.ParamCharacterSubtype)] =
			new PropDescription ("Character subtype", "");

		return propDescriptions;
	}
	
	public override void Initialize (RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize (relicState, relicData, relicEffectData);

		isAttackOrHealthBuff = relicEffectData.GetParamBool() ? AttackOrHealth.Health : AttackOrHealth.Attack;

		// For example, 10 becomes 1.1 and -25 becomes 0.75.
		percentModification = 1f + (relicEffectData.GetParamInt () / 100f);

		sourceTeam = relicEffectData.GetParamSourceTeam();
		characterSubtype = relicEffectData.GetParamCharacterSubtype();
	}

	public override IEnumerator OnCharacterAdded (CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers)
	{
		// A source team of 0 matches any team. Otherwise the character's team flags must contain
		// every bit of sourceTeam.
		if (character.GetCharacterManager().DoesCharacterPassSubtypeCheck(character, characterSubtype) && (sourceTeam == 0 || (character.GetTeamType() & sourceTeam) == sourceTeam))
		{
		var relicManager = coreGameManagers.GetRelicManager();

			switch (isAttackOrHealthBuff)
			{
				case AttackOrHealth.Attack:
					int baseAttackDamage = character.GetUnbuffedAttackDamage() + relicManager.GetAdditionalAttackFromRelics(character);         // Unbuffered is the CHARACTER'S damage, not the CARD'S
					// The late attack multiplier from relics is applied, and rounded up, before
					// the percentage.
					baseAttackDamage = Mathf.CeilToInt(baseAttackDamage * coreGameManagers.GetRelicManager().GetLateAttackMultiplierFromRelics(character.GetTeamType(), character.IsChampion()));
					// For example, a base of 7 times 1.1 gives 7.7, which rounds up to 8, so
					// lastBuffValue becomes 1.
					int modifiedDamage = Mathf.CeilToInt(baseAttackDamage * percentModification);
					character.SetAttackDamage(modifiedDamage);

					lastBuffValue = modifiedDamage - baseAttackDamage;

					NotifyRelicTriggered(relicManager, character);
					break;

				case AttackOrHealth.Health:
					int baseMaxHp = character.GetMaxHP();
					// For example, 15 max HP times 1.1 gives 16.5, which rounds up to 17. The new
					// value is passed for both arguments, so lastBuffValue becomes 2.
					int modifiedMaxHp = Mathf.CeilToInt(baseMaxHp * percentModification);
					character.SetHealth(modifiedMaxHp, modifiedMaxHp);    // Ignores current delta, so that our %'ages don't drift over time (PYRAMID-1287)

					lastBuffValue = modifiedMaxHp - baseMaxHp;

					NotifyRelicTriggered(relicManager, character);
					break;
			}
		}

		yield break;
	}



	public CharacterStatAdjustment GetStatAdjustment (CharacterData characterData, Team.Type team, RelicManager relicManager)
	{
		// Unlike OnCharacterAdded, this needs an exact team match, so a source team of 0 gives no
		// preview adjustment.
		if (team != sourceTeam)
			return null;

		if (isAttackOrHealthBuff == AttackOrHealth.Health)
		{
			int baseHp = characterData.GetHealth();
			// For example, 10 HP times 1.1 gives 11, an adjustment of 1. Rounding up means any
			// positive percentage on a positive stat adds at least 1.
			int statAdjustment = Mathf.CeilToInt(baseHp * percentModification) - baseHp;
			if (CardManager.DoesCharacterPassSubtypeCheck(characterData, characterSubtype, team, relicManager))
				return new CharacterStatAdjustment(){healthAdjustment = statAdjustment};
		}
		else
		{
			int baseAttack = characterData.GetAttackDamage();
			int statAdjustment = Mathf.CeilToInt(baseAttack * percentModification) - baseAttack;
			if (CardManager.DoesCharacterPassSubtypeCheck(characterData, characterSubtype, team, relicManager))
				return new CharacterStatAdjustment (){attackAdjustment = statAdjustment};
		}

		return null;
	}

	public override string GetActivatedDescription()
	{
		string key = string.Empty;
		switch (isAttackOrHealthBuff)
		{
			case AttackOrHealth.Attack: key = "CardUpgrade_AttackDamage"; break;		// Using the attack damage upgrade key because labels are identical
			case AttackOrHealth.Health: key = "CardEffectBuffMaxHealth_Activated"; break; 
		}

		// The key stays empty only for a value outside both switch cases; that falls back to the
		// base description.
		if (string.IsNullOrEmpty(key))
			return base.GetActivatedDescription();

		return string.Format(key.Localize(), lastBuffValue);
	}
}
