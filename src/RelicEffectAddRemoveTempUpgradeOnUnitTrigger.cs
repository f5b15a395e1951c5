/*
 * Applies or removes a configured temporary upgrade on a unit when a matching character trigger
 * fires. TestCharacterTriggerEffect filters by trigger, exact team, subtype and a few unit checks.
 * ApplyCharacterTriggerEffect then applies or removes the upgrade once for each time the trigger
 * fired. Initialize must run first, because both methods read the fields it fills from the effect
 * data. For the ForBattle lifetime outside preview mode, the same changes are also copied onto the
 * temporary modifiers of the card that spawned the unit.
 */
using System;
using System.Collections;
using System.Collections.Generic;

public sealed class RelicEffectAddRemoveTempUpgradeOnUnitTrigger : RelicEffectAddCardBase, ICharacterActionRelicEffect, IRelicEffect, ICardModifierRelicEffect, ITriggerRelicEffect {
	/// <summary>
	/// Compared by equality with the incoming trigger in TestCharacterTriggerEffect.
	/// ApplyCharacterTriggerEffect also uses it to look up the fire count for triggers other than
	/// troop added or removed.
	/// </summary>
	private CharacterTriggerData.Trigger trigger;

	private Team.Type sourceTeam;

	private bool shouldRemove;

	private CardUpgradeData upgradeData;

	/// <summary>
	/// Only the ForBattle value changes behaviour here: it adds the copy onto the spawner card's
	/// temporary modifiers.
	/// </summary>
	private UnitUpgradeLifetimeTempOnly upgradeLifetime;

	private SubtypeData characterSubtype = SubtypeData.None;

	public override PropDescriptions CreateEditorInspectorDescriptions() {
		PropDescriptions propDescriptions = new PropDescriptions();
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam)] = new PropDescription("Source Team", "");
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamTrigger)] = new PropDescription("Trigger", "");
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacterSubtype)] = new PropDescription("Required Subtype", "");
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardUpgradeData)] = new PropDescription("Temp Upgrade", "");
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool)] = new PropDescription("Remove", "");
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2)] = new PropDescription("Upgrade Lifetime", CardUpgradeHelper.UpgradeLifetimeTempOnlyEditorTooltip, typeof(UnitUpgradeLifetimeTempOnly));
		return propDescriptions;
	}

	public override bool CanApplyInPreviewMode => true;

	public CharacterTriggerData.Trigger GetTrigger() {
		return trigger;
	}

	public bool HideTriggerTooltip() {
		return true;
	}

	public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData) {
		base.Initialize(relicState, srcRelicData, relicEffectData);
		trigger = relicEffectData.GetParamTrigger();
		sourceTeam = relicEffectData.GetParamSourceTeam();
		characterSubtype = relicEffectData.GetParamCharacterSubtype();
		shouldRemove = relicEffectData.GetParamBool();
		upgradeData = relicEffectData.GetParamCardUpgradeData();
		upgradeLifetime = (UnitUpgradeLifetimeTempOnly)relicEffectData.GetParamInt2();
	}

	public bool TestCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers) {
		if (upgradeData == null)
			return false;
		CharacterState characterState = relicEffectParams.characterState;
		if (characterState == null)
			return false;
		// Pyre heart characters never receive or lose the upgrade.
		if (characterState.IsPyreHeart())
			return false;
		if (!characterState.GetCharacterManager().DoesCharacterPassSubtypeCheck(characterState, characterSubtype))
			return false;
		// The team test is an exact equality, so a combined team value in the data only matches a
		// character whose team type equals that same combined value.
		if (relicEffectParams.trigger == trigger && relicEffectParams.characterState.GetTeamType() == sourceTeam) {
			// For OnDeath, a character that is still alive is rejected unless paramInt is exactly
			// 1. A character that is no longer alive passes whatever paramInt holds.
			if (trigger == CharacterTriggerData.Trigger.OnDeath && characterState.IsAlive && relicEffectParams.paramInt != 1)
				return false;
			return true;
		}
		return false;
	}

	public System.Collections.IEnumerator ApplyCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers) {
		CharacterState characterState = relicEffectParams.characterState;
		if (characterState == null)
			yield break;
		RelicManager relicManager = coreGameManagers.GetRelicManager();
		SaveManager saveManager = coreGameManagers.GetSaveManager();
		// A new upgrade state is built from the configured data on each call, so every call works
		// on its own instance.
		CardUpgradeState tempUpgradeState = new CardUpgradeState();
		tempUpgradeState.Setup(upgradeData);
		int fireCount;
		// Troop added and troop removed triggers carry their count in paramInt2. Any other trigger
		// asks the character how many times the configured trigger fired. A count of zero or less
		// applies nothing, yet the relic still reports that it triggered at the end.
		switch (relicEffectParams.trigger) {
			case CharacterTriggerData.Trigger.OnTroopAdded:
				fireCount = relicEffectParams.paramInt2;
				break;
			case CharacterTriggerData.Trigger.OnTroopRemoved:
				fireCount = relicEffectParams.paramInt2;
				break;
			default:
				fireCount = characterState.GetTriggerFireCount(trigger, null);
				break;
		}
		for (int i = 0; i < fireCount; i++) {
			if (shouldRemove) {
				yield return characterState.RemoveCardUpgrade(tempUpgradeState);
				continue;
			}
			else {
				yield return characterState.ApplyCardUpgrade(tempUpgradeState);
				continue;
			}
		}
		// The spawner card is only changed outside preview mode, so a preview changes the unit but
		// not the card. The count matches the unit loop above: a fire count of 2 adds the upgrade
		// twice to both.
		if (!saveManager.PreviewMode && upgradeLifetime == UnitUpgradeLifetimeTempOnly.ForBattle) {
			CardState spawnerCard = characterState.GetSpawnerCard();
			if (spawnerCard != null) {
				CardStateModifiers modifiers = spawnerCard.GetTemporaryCardStateModifiers();
				for (int i = 0; i < fireCount; i++) {
					if (shouldRemove) {
						modifiers.RemoveUpgrade(tempUpgradeState);
						continue;
					}
					else {
						modifiers.AddUpgrade(tempUpgradeState);
						continue;
					}
				}
				// Refreshes the card text so it shows the changed modifiers.
				spawnerCard.UpdateCardBodyText();
			}
		}
		NotifyRelicTriggered(relicManager, characterState);
	}

	public bool ApplyCardStateModifiers(CardState cardState, RelicManager relicManager, SaveManager saveManager, CardManager cardManager) {
		return false;
	}

	/// <summary>
	/// Returns false with empty strings, so this effect supplies no tooltip of its own.
	/// </summary>
	public bool GetTooltip(out string title, out string body) {
		title = string.Empty;
		body = string.Empty;
		return false;
	}
}
