/*
 * Raises or lowers the attack of characters on the source team. A character must pass the
 * required-subtype check, must not be a clone, and (on the trigger path) must have none of the
 * excluded subtypes. The amount is a flat damageAmount, optionally multiplied by the count of a
 * card type in the save, or it comes from a card upgrade. When the relic data is covenant data,
 * the buff is applied as the character is added. Otherwise it is applied when
 * TestCharacterTriggerEffect matches the configured trigger. GetStatAdjustment reports only the
 * flat amount. lastCalcDamage carries the most recent amount to GetActivatedDescription.
 */
using UnityEngine;
using System.Collections;

public sealed class RelicEffectModifyCharacterAttackDamage : RelicEffectBase, ICharacterActionRelicEffect, ICharacterStatAdjustmentRelicEffect
{
	Team.Type						sourceTeam;
	int								damageAmount;
	CharacterTriggerData.Trigger	trigger;
	CardType						cardType;	// Numeric modifier is multiplied by card count
	SubtypeData characterSubtype = SubtypeData.None;
	SubtypeData[] excludeCharacterSubtypes = {};

	bool					useUpgradeData;
	CardUpgradeData			attackBuffUpgrade;

	/// <summary>
	/// Most recently applied amount, read by GetActivatedDescription; it stays 0 until the first
	/// application.
	/// </summary>
	int lastCalcDamage;

	public override bool CanApplyInPreviewMode { get { return true; } }

	public override PropDescriptions CreateEditorInspectorDescriptions ()
	{
		PropDescriptions	propDescriptions = new PropDescriptions ();
			
		propDescriptions [RelicEffectFieldNamesHelper.GetFieldName (RelicEffectFieldNames.ParamSourceTeam)] = 
			new PropDescription ("Source Team", "");
		propDescriptions [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacterSubtype)] =
			new PropDescription("Required Subtype", "");
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamExcludeCharacterSubtypes)] =
			new PropDescription("Excluded Subtypes", "");
		propDescriptions [RelicEffectFieldNamesHelper.GetFieldName (RelicEffectFieldNames.ParamInt)] = 
			new PropDescription ("Damage Amount", "");
		propDescriptions [RelicEffectFieldNamesHelper.GetFieldName (RelicEffectFieldNames.ParamTrigger)] = 
			new PropDescription ("Trigger", "");
		propDescriptions [RelicEffectFieldNamesHelper.GetFieldName (RelicEffectFieldNames.ParamCardType)] = 
			new PropDescription ("Card Type", "");
		
		propDescriptions [RelicEffectFieldNamesHelper.GetFieldName (RelicEffectFieldNames.ParamBool)] = 
			new PropDescription ("Use Upgrade Data?", "");
		propDescriptions [RelicEffectFieldNamesHelper.GetFieldName (RelicEffectFieldNames.ParamCardUpgradeData)] = 
			new PropDescription ("Card Upgrade", "");

		return propDescriptions;
	}
	
	public override void Initialize (RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize (relicState, relicData, relicEffectData);

		sourceTeam = relicEffectData.GetParamSourceTeam();
		characterSubtype = relicEffectData.GetParamCharacterSubtype();
		excludeCharacterSubtypes = relicEffectData.GetParamExcludeCharacterSubtypes();

		damageAmount = relicEffectData.GetParamInt ();
		trigger = relicEffectData.GetParamTrigger ();
		cardType = relicEffectData.GetParamCardType();

		useUpgradeData = relicEffectData.GetParamBool();
		attackBuffUpgrade = relicEffectData.GetParamCardUpgradeData();

		if (damageAmount == 0)
			LansaLix.Logging.Log.Error (LansaLix.Logging.LogGroups.Gameplay, "RelicEffectModifyCharacterAttackDamage should have a non-zero damage on relic '"+relicData.name+"'");
	}

	public override string GetActivatedDescription ()
	{
		return CardEffectBuffDamage.GetNotificationText( lastCalcDamage );
	}

	/// <summary>
	/// True when the source relic data is covenant data. This picks between applying on spawn and
	/// applying on trigger.
	/// </summary>
	private bool IsCovenant { get { return this._srcRelicData is CovenantData; } }

	// Monster card buffs since relics may be procced via INSPIRE
	public override IEnumerator OnCharacterAdded (CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers)
	{
		// The covenant path requires a living, non-clone character on the source team that passes
		// the required subtype check.
		if (this.IsCovenant && character != null && character.GetHP() > 0 && character.GetTeamType() == sourceTeam && !character.GetIsClone() && character.GetCharacterManager().DoesCharacterPassSubtypeCheck(character, characterSubtype))
			yield return this.ApplyEffectToCharacter(character, coreGameManagers.GetRelicManager(), coreGameManagers.GetSaveManager(), coreGameManagers.GetCardManager());	
	}

	public bool TestCharacterTriggerEffect (CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		var character = relicEffectParams.characterState;
		// probably don't need to check this but just to be safe we check against these cases
		if (character == null || character.IsDead || character.IsDestroyed)
			return false;

		// we do a little comparison for the subtypes, if the subtypes do not match, do not apply
		if (!character.GetCharacterManager().DoesCharacterPassSubtypeCheck(character, characterSubtype))
			return false;

		// Clones never receive the buff.
		if (character.GetIsClone())
			return false;

		foreach (var excludeSubtype in excludeCharacterSubtypes)
		{
			if (character.GetHasSubtype(excludeSubtype))
				return false;
		}

		// Only after all filters pass must the trigger and the team both match the configuration.
		return relicEffectParams.trigger == trigger && character.GetTeamType() == sourceTeam;
	}

	public IEnumerator ApplyCharacterTriggerEffect (CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		if (!this.IsCovenant)	// Buff already applied on spawn in OnCharacterAdded()
			yield return this.ApplyEffectToCharacter(relicEffectParams.characterState, coreGameManagers.GetRelicManager(), coreGameManagers.GetSaveManager(), coreGameManagers.GetCardManager());
	}

	private IEnumerator ApplyEffectToCharacter (CharacterState characterState, RelicManager relicManager, SaveManager saveManager, CardManager cardManager)
	{
		// The upgrade path is used only when the flag is set and an upgrade is present; otherwise
		// the flat buff path runs.
		if (useUpgradeData && attackBuffUpgrade != null)
		{
			// Starts from the upgrade's own bonus. ApplyAttackBuffUpgrade overwrites it when a
			// card type is configured.
			this.lastCalcDamage = this.attackBuffUpgrade.GetBonusDamage();
			yield return this.ApplyAttackBuffUpgrade (characterState, saveManager, cardManager);
		}
        else
		{
			this.lastCalcDamage = CalcDamage( saveManager );
			// A positive amount buffs and any other amount debuffs by its absolute value. For
			// example, damageAmount -2 with 3 counted cards gives -6, so the attack is debuffed by
			// 6. Zero reaches DebuffDamage(0).
			if (this.lastCalcDamage > 0)
				characterState.BuffDamage(this.lastCalcDamage, base._srcRelicState);
			else
				characterState.DebuffDamage(Mathf.Abs(this.lastCalcDamage), base._srcRelicState);
		}

		NotifyRelicTriggered(relicManager, characterState);
	}

	public CharacterStatAdjustment GetStatAdjustment (CharacterData characterData, Team.Type team, RelicManager relicManager)
	{
		if (team != sourceTeam)
			return null;
		
		// Excluded subtypes are checked only for characters that already pass the required
		// subtype. The adjustment is the unscaled damageAmount, not the card-count product.
		if (CardManager.DoesCharacterPassSubtypeCheck(characterData, characterSubtype, team, relicManager))
		{
			// One last check to exclude subtype, if our character also houses the exclude subtype
			foreach (var excludeSubtype in excludeCharacterSubtypes)
			{
				if (characterData.GetSubtypes().Contains(excludeSubtype))
					return null;
			}
			return new CharacterStatAdjustment (){attackAdjustment = damageAmount};
		}

		return null;
	}

	private IEnumerator ApplyAttackBuffUpgrade (CharacterState characterState, SaveManager saveManager, CardManager cardManager)
	{
		CardUpgradeState upgradeState = new CardUpgradeState ();
		upgradeState.Setup (attackBuffUpgrade);

		// With a card type configured, the upgrade's attack damage is replaced by the scaled
		// amount before the upgrade is applied.
		if (cardType != CardType.Invalid)
		{
			lastCalcDamage = this.CalcDamage(saveManager);		// Need to compute this before applying the upgrade, as upgrades can be removed and re-applied in this process, breaking the calc
			upgradeState.SetAttackDamage( lastCalcDamage  );
		}

		yield return characterState.ApplyCardUpgrade (upgradeState, false);

		CardState cardState = characterState.GetSpawnerCard();
		// The spawner card counts as a match if it spawns this character's source data, or if it
		// names no spawn character at all.
		bool matchesSpawner = false;
		if (cardState != null)
		{
			if (characterState.GetSourceCharacterData() == cardState.GetSpawnCharacterData() || cardState.GetSpawnCharacterData() == null)
				matchesSpawner = true;
		}

		// Outside preview mode, the upgrade is also attached to the matching spawner card so that
		// its text and hand display show the buff.
		if (cardState != null && !saveManager.PreviewMode && matchesSpawner)
		{
			cardState.GetTemporaryCardStateModifiers ().AddUpgrade (upgradeState);
			cardState.UpdateCardBodyText();
			cardManager.RefreshCardInHand (cardState, true);
		}
	}

	int CalcDamage (SaveManager saveManager)
	{
		// CardType.Invalid means no scaling. For example, damageAmount 2 with 5 cards of the type
		// gives 10.
		if (cardType != CardType.Invalid)
			return damageAmount * saveManager.GetCardCount(cardType);
		return damageAmount;
	}
}
