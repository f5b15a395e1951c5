/*
 * Builds status effect states from configured data, runs their triggers on a unit, and turns
 * status ids into localization keys, tooltip design types and icon display data. Start registers
 * the component with DepInjector and publishes Instance, while NewProviderAvailable fills in the
 * game, relic and room manager references and the accessibility colors that the trigger and
 * display methods read later. A trigger pass fetches the unit's stacks, sorts them by trigger
 * order, filters them by deployment phase, destruction and stage, and tests the rest. Passing
 * statuses are removed or show an icon before their Trigger coroutine runs, and the combat
 * manager's trigger queue is drained afterwards. The localization helpers are static and depend
 * only on the id-to-expression table, lower-casing the id before lookup.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using static TooltipDesigner;
using UnityEngine;

public sealed class StatusEffectManager : MonoBehaviour, IProvider, IClient
{
	/// <summary>
	/// Keys are lower-case because every lookup lower-cases the incoming id first, so a key added
	/// here with upper-case letters would not match. Suffixes such as _CardText, _Stack_CardText,
	/// _CardTooltipText, _CharacterTooltipText and _NotificationText are appended to the value to
	/// form the full localization key.
	/// </summary>
	public static readonly Dictionary<string, string> StatusIdToLocalizationExpression = new Dictionary<string, string>
	{
		{ "rooted", "StatusEffect_Rooted" },
		{ "haste", "StatusEffect_Haste" },
		{ "spikes", "StatusEffect_Spikes" },
		{ "armor", "StatusEffect_Armor" },
		{ "regen", "StatusEffect_Regen" },
		{ "poison", "StatusEffect_Poison" },
		{ "corruption", "StatusEffect_Corruption" },
		{ "exploit poison", "StatusEffect_ExploitPoison" },
		{ "ambush", "StatusEffect_Ambush" },
		{ "multistrike", "StatusEffect_Multistrike" },
		{ "multistrike_on_missing_health", "StatusEffect_MultistrikeOnMissingHealth" },
		{ "dazed", "StatusEffect_Dazed" },
		{ "buff", "StatusEffect_Buff" },
		{ "debuff", "StatusEffect_Debuff" },
		{ "spell weakness", "StatusEffect_SpellWeakness" },
		{ "damage shield", "StatusEffect_DamageShield" },
		{ "relentless", "StatusEffect_Relentless" },
		{ "relentlesscountdown", "StatusEffect_RelentlessCountdown" },
		{ "attractdamage", "StatusEffect_AttractDamage" },
		{ "heal multiplier", "StatusEffect_HealMultiplier" },
		{ "heal immunity", "StatusEffect_HealImmunity" },
		{ "ephemeral", "StatusEffect_Ephemeral" },
		{ "sweep", "StatusEffect_Sweep" },
		{ "captured_soul", "StatusEffect_CapturedSoul" },
		{ "stygian_blessing", "StatusEffect_StygianBlessing" },
		{ "stealth", "StatusEffect_Stealth" },
		{ "inert", "StatusEffect_Inert" },
		{ "restricted", "StatusEffect_Restricted" },
		{ "spark", "StatusEffect_Spark" },
		{ "lifesteal", "StatusEffect_Lifesteal" },
		{ "splash", "StatusEffect_Splash" },
		{ "scorch", "StatusEffect_Scorch" },
		{ "inedible", "StatusEffect_Inedible" },
		{ "immune", "StatusEffect_Immune" },
		{ "immobile", "StatusEffect_Immobile" },
		{ "revive", "StatusEffect_Revive" },
		{ "endless", "StatusEffect_Endless" },
		{ "silenced", "StatusEffect_Silenced" },
		{ "muted", "StatusEffect_Muted" },
		{ "spell shield", "StatusEffect_SpellShield" },
		{ "trample", "StatusEffect_Trample" },
		{ "cardless", "StatusEffect_Cardless" },
		{ "fragile", "StatusEffect_Fragile" },
		{ "hatch", "StatusEffect_Hatch" },
		{ "corrupt_poison", "StatusEffect_CorruptPoison" },
		{ "corrupt_regen", "StatusEffect_CorruptRegen" },
		{ "untouchable", "StatusEffect_Untouchable" },
		{ "eatmany", "StatusEffect_Eatmany" },
		{ "melee weakness", "StatusEffect_MeleeWeakness" },
		{ "cleardebuff", "StatusEffect_ClearDebuff" },
		{ "shard_upgrade", "StatusEffect_ShardUpgrade" },
		{ "pyrelock", "StatusEffect_PyreLock" },
		{ "unit_ability", "StatusEffect_UnitAbility" },
		{ "unit_ability_available", "StatusEffect_UnitAbilityAvailable" },
		{ "cooldown", "StatusEffect_Cooldown" },
		{ "pyregel", "StatusEffect_Pyregel" },
		{ "valor", "StatusEffect_Valor" },
		{ "fullmoon", "StatusEffect_FullMoon" },
		{ "newmoon", "StatusEffect_NewMoon" },
		{ StatusEffectAvariceState.StatusId, "StatusEffect_Avarice" },
		{ "decay", "StatusEffect_Decay" },
		{ "titanskin", "StatusEffect_Titanskin" },
		{ "titanite", "StatusEffect_Titanite" },
		{ "unstable", "StatusEffect_Unstable" },
		{ "horde", "StatusEffect_Horde" },
		{ "undying", "StatusEffect_Undying" },
		{ "unit_grafted_equipment", "StatusEffect_UnitGraftedEquipment" },
		{ "timebomb", "StatusEffect_Timebomb" },
		{ "conduit", "StatusEffect_Conduit" },
		{ "blastresistant", "StatusEffect_BlastResistant" },
		{ "equalizer", "StatusEffect_Equalizer" },
		{ "piercing", "StatusEffect_Piercing" },
		{ "mageblade", "StatusEffect_Mageblade" },
		{ "redcrown", "StatusEffect_RedCrown" },
		{ "lifelink", "StatusEffect_LifeLink" },
		{ "pyrebane", "StatusEffect_PyreBane" },
		{ "pyrebound", "StatusEffect_PyreBound" },
		{ "duality", "StatusEffect_Duality" },
		{ "soul", "StatusEffect_Soul" },
		{ "fixedattack", "StatusEffect_FixedAttack" },
		{ "sniper", "StatusEffect_Sniper" },
		{ "mass", "StatusEffect_Mass" },
		{ "purify", "StatusEffect_Purify" },
		{ "pyrestain", "StatusEffect_Pyrestain" },
		{ "powerup", "StatusEffect_Powerup" },
		{ "hivemind", "StatusEffect_Hivemind" },
		{ "hivemindkiller", "StatusEffect_HivemindKiller" },
		{ "dormant", "StatusEffect_Dormant" },
		{ "armorattack", "StatusEffect_ArmorAttack" },
		{ "burst", "StatusEffect_Burst" },
		{ "malaise", "StatusEffect_Malaise" },
		{ "doom", "StatusEffect_Doom" },
		{ "witherbloom", "StatusEffect_Witherbloom" },
		{ "maniac", "StatusEffect_Maniac" },
		{ "showtime", "StatusEffect_Showtime" }
	};

	/// <summary>
	/// List searched by Create and by the GetStatusEffectData lookups; the first matching entry
	/// wins.
	/// </summary>
	[SerializeField]
	[AssertNotNull]
	private StatusEffectsData statusEffectsData;

	/// <summary>
	/// Resolves icons, sprite tags, display categories and tooltip design overrides for statuses,
	/// triggers, traits and room modifiers.
	/// </summary>
	[SerializeField]
	[AssertNotNull]
	private StatusEffectsDisplayData displayData;

	/// <summary>
	/// Filled and cleared by the provider callbacks; the trigger methods reach the core managers
	/// through it, so it must be mapped before they run.
	/// </summary>
	private AllGameManagers allGameManagers;

	/// <summary>
	/// Passed to every state built by Create, and asked during triggering whether a triggered
	/// status should really be removed.
	/// </summary>
	private RelicManager relicManager;

	private RoomManager roomManager;

	/// <summary>
	/// Starts as a default instance and is replaced when a PreferencesManager provider arrives; it
	/// is handed to each GetDisplayData call below.
	/// </summary>
	private PreferencesManager.AccessibilityColors accessibilityColors = new PreferencesManager.AccessibilityColors();

	/// <summary>
	/// Cleared in OnDestroy only if it still points to this component, so an older manager's
	/// teardown does not clear a newer one.
	/// </summary>
	public static StatusEffectManager Instance { get; private set; } = null;


	private void Start()
	{
		DepInjector.AddProvider(this);
		Instance = this;
	}

	private void OnDestroy()
	{
		DepInjector.Remove<StatusEffectManager>(this);
		if (Instance == this)
		{
			Instance = null;
		}
	}

	/// <summary>
	/// Matches the id case-insensitively, so "Mass" finds data whose id is "mass". The state class
	/// named by that data is then created through reflection and set up with the relic manager and
	/// the character's preview flag. A miss logs an error and returns null.
	/// </summary>
	public StatusEffectState Create(string statusId, CharacterState character)
	{
		List<StatusEffectData> statusEffectData = statusEffectsData.GetStatusEffectData();
		for (int i = 0; i < statusEffectData.Count; i++)
		{
			StatusEffectData data = statusEffectData[i];
			if (data.GetStatusId().Equals(statusId, StringComparison.OrdinalIgnoreCase))
			{
				// Activator.CreateInstance needs a public parameterless constructor, and the cast
				// throws if the type does not derive from StatusEffectState.
				StatusEffectState statusEffectState = (StatusEffectState)Activator.CreateInstance(GetStatusEffectType(data));
				statusEffectState.Setup(data, relicManager, character, character.PreviewMode);
				return statusEffectState;
			}
		}
		Log.Error(LogGroups.Gameplay, "Could not find status effect with ID: " + statusId);
		return null;
	}

	public static Type GetStatusEffectType(StatusEffectData effect)
	{
		return TypeNameCache.GetType(effect.GetStatusEffectStateName());
	}

	public StatusEffectsData GetAllStatusEffectsData()
	{
		return statusEffectsData;
	}

	/// <summary>
	/// Compares state class names with a case-sensitive ==, unlike Create; a miss logs an error and
	/// returns null.
	/// </summary>
	public StatusEffectData GetStatusEffectData(string statusEffectStateName)
	{
		foreach (StatusEffectData item in statusEffectsData.GetStatusEffectData())
		{
			if (item.GetStatusEffectStateName() == statusEffectStateName)
			{
				return item;
			}
		}
		Log.Error(LogGroups.Gameplay, "Could not find status effect state with name: " + statusEffectStateName);
		return null;
	}

	public StatusEffectData GetStatusEffectDataById(string statusId, bool expectToFind = true)
	{
		return GetStatusEffectDataById(statusEffectsData, statusId, expectToFind);
	}

	/// <summary>
	/// Exact, case-sensitive id match. expectToFind only decides whether a miss is logged; the
	/// result is null either way.
	/// </summary>
	public static StatusEffectData GetStatusEffectDataById(StatusEffectsData statusEffectsData, string statusId, bool expectToFind = true)
	{
		foreach (StatusEffectData item in statusEffectsData.GetStatusEffectData())
		{
			if (item.GetStatusId() == statusId)
			{
				return item;
			}
		}
		if (expectToFind)
		{
			Log.Error(LogGroups.Gameplay, "Could not find status effect state with status Id: " + statusId);
		}
		return null;
	}

	/// <summary>
	/// Ascending trigger order, so lower values run first; List.Sort is not stable, so stacks with
	/// equal order keep no guaranteed relative order.
	/// </summary>
	private static int CompareTriggerOrder(CharacterState.StatusEffectStack a, CharacterState.StatusEffectStack b)
	{
		return a.State.GetTriggerOrder().CompareTo(b.State.GetTriggerOrder());
	}

	/// <summary>
	/// Coroutine for one trigger stage on one unit. A status that passes its test is triggered and
	/// yielded before the next one starts, and its outputs are folded into the input params, so
	/// later statuses see earlier results. With runTriggerQueue false, the combat manager's queue
	/// is left for the caller to run.
	/// </summary>
	public System.Collections.IEnumerator TriggerStatusEffectOnUnit(StatusEffectData.TriggerStage triggerStage, CharacterState characterState, StatusEffectState.InputTriggerParams inputTriggerParams, StatusEffectState.OutputTriggerParams outputTriggerParams, bool runTriggerQueue = true)
	{
		ICoreGameManagers coreManagers = allGameManagers.GetCoreManagers();
		// The list is borrowed from a pool and given back when the using block exits.
		using (GenericPools.GetList<CharacterState.StatusEffectStack>(out var stackData))
		{
			// Reset so a result from an earlier call does not carry over into this pass.
			outputTriggerParams.statusTriggered = false;
			characterState.GetStatusEffects(ref stackData);
			stackData.Sort(CompareTriggerOrder);
			foreach (CharacterState.StatusEffectStack stack in stackData)
			{
				StatusEffectState statusEffectState = stack.State;
				// While placement is active, statuses flagged to skip deployment are ignored; on a
				// destroyed unit, only silenced is still processed.
				if ((coreManagers.GetCombatManager().IsPlacementPhase && statusEffectState.GetSkipTriggerDuringDeployment()) || (characterState.IsDestroyed && (statusEffectState == null || statusEffectState.GetStatusId() != "silenced")))
				{
					continue;
				}
				// Lets a treasure collector's rooted status run at the dazed combat-turn stage
				// even when that stage is not valid for it; the flag also stops that status from
				// being removed further down.
				bool flag = characterState.IsTreasureCollector() && triggerStage == StatusEffectData.TriggerStage.OnCombatTurnDazed && statusEffectState is StatusEffectRootedState;
				if (!(statusEffectState.IsValidTriggerStage(triggerStage) || flag))
				{
					continue;
				}
				if (!statusEffectState.TestTrigger(inputTriggerParams, outputTriggerParams, coreManagers))
				{
					continue;
				}
				// The first argument says whether this status would be removed by triggering, and
				// the relic manager may veto that. The relic it reports is stored in the trigger
				// params before Trigger runs.
				if (relicManager.GetShouldRemove(statusEffectState.GetRemoveWhenTriggered() || statusEffectState.GetRemoveWhenTriggeredAfterCardPlayed() || statusEffectState.GetRemoveAtEndOfTurnIfTriggered(), statusEffectState.GetStatusId(), characterState, out var suppressingRelic))
				{
					// This continue also skips Trigger, so during placement a removable status
					// that does not allow removal is neither removed nor triggered.
					if (coreManagers.GetCombatManager().IsPlacementPhase && !statusEffectState.GetRemoveDuringDeployment())
					{
						continue;
					}
					// The removal kinds are checked in order: mark for removal after the card is
					// played, then remove at end of turn, otherwise remove immediately with a
					// notification.
					if (statusEffectState.GetRemoveWhenTriggeredAfterCardPlayed())
					{
						statusEffectState.SetMarkForRemovalAfterCardPlayed(setMarked: true);
					}
					else if (statusEffectState.GetRemoveAtEndOfTurnIfTriggered())
					{
						statusEffectState.SetRemoveAtEndOfTurn(value: true);
					}
					else
					{
						// Outside preview, the unit's room is selected in the room UI, and the
						// coroutine waits for that before the stacks are removed.
						if (!characterState.PreviewMode)
						{
							yield return roomManager.GetRoomUI().SetSelectedRoom(characterState.GetCurrentRoom().GetRoomIndex());
						}
						if (!flag)
						{
							// Removes the number of stacks reported by the test through the output
							// params.
							characterState.RemoveStatusEffect(statusEffectState.GetStatusId(), outputTriggerParams.GetNumStacks(), new CharacterState.RemoveStatusEffectParams
							{
								showNotification = true
							});
						}
					}
				}
				else if (!outputTriggerParams.supressStatusEffectIcon)
				{
					// The icon is shown only when the source data has triggered VFX with a prefab
					// for the unit's current facing.
					VfxAtLoc onTriggeredVFX = statusEffectState.GetSourceStatusEffectData()?.GetOnTriggeredVFX();
					if (onTriggeredVFX != null && onTriggeredVFX.GetVfxPrefab(characterState.GetFacing()) != null)
					{
						// Unlike the removal branch, room selection here also requires a spawn
						// point.
						if (!characterState.PreviewMode && characterState.GetSpawnPoint() != null)
						{
							yield return roomManager.GetRoomUI().SetSelectedRoom(characterState.GetCurrentRoom().GetRoomIndex());
						}
						characterState.ShowStatusEffectIcon(statusEffectState.GetStatusId(), removed: false);
					}
				}
				// Overwritten for every status that reaches Trigger, so a relic reported for an
				// earlier status does not carry into this one.
				inputTriggerParams.suppressingRelic = suppressingRelic;
				yield return statusEffectState.Trigger(inputTriggerParams, outputTriggerParams, coreManagers);
				inputTriggerParams.PropagateOutputResults(outputTriggerParams);
			}
		}
		if (runTriggerQueue)
		{
			// Runs the actions that the statuses queued, after the pooled list has been released.
			yield return coreManagers.GetCombatManager().RunTriggerQueue();
		}
	}

	/// <summary>
	/// True only for the silence and silence-lost triggers at the pre-character-trigger stage;
	/// every other combination returns false.
	/// </summary>
	public bool ShouldTriggerStatusEffectOnUnit(CharacterTriggerData.Trigger triggerType, StatusEffectData.TriggerStage triggerStage)
	{
		if (triggerStage == StatusEffectData.TriggerStage.OnPreCharacterTrigger)
		{
			switch (triggerType)
			{
			case CharacterTriggerData.Trigger.OnSilence:
			case CharacterTriggerData.Trigger.OnSilenceLost:
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Dry run of a stage: statuses are tested in the same order, with no deployment or destruction
	/// skips, no removal, icons or Trigger calls. Each pass sets statusTriggered and feeds its
	/// outputs forward. The flag is not reset first, so a true value already on the output params
	/// is returned as true.
	/// </summary>
	public bool TestTriggerStatusEffects(StatusEffectData.TriggerStage triggerStage, CharacterState characterState, StatusEffectState.InputTriggerParams inputTriggerParams, StatusEffectState.OutputTriggerParams outputTriggerParams)
	{
		using (GenericPools.GetList<CharacterState.StatusEffectStack>(out var list))
		{
			characterState.GetStatusEffects(ref list);
			list.Sort(CompareTriggerOrder);
			foreach (CharacterState.StatusEffectStack item in list)
			{
				if (item.State.IsValidTriggerStage(triggerStage) && item.State.TestTrigger(inputTriggerParams, outputTriggerParams, allGameManagers.GetCoreManagers()))
				{
					outputTriggerParams.statusTriggered = true;
					inputTriggerParams.PropagateOutputResults(outputTriggerParams);
				}
			}
			return outputTriggerParams.statusTriggered;
		}
	}

	/// <summary>
	/// A pyre heart shows only its armor tooltip; for other characters, only the hidden flag
	/// decides.
	/// </summary>
	public static bool ShouldShowTooltipOnCharacter(string statusId, CharacterState character, bool hidden)
	{
		if (character.IsPyreHeart() && statusId != "armor")
		{
			return false;
		}
		if (hidden)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Returns an empty string on failure, because TryGetLocalizedName sets value to empty before
	/// any check.
	/// </summary>
	public static string GetLocalizedName(string statusId, int stackCount = 1, bool inBold = false, bool showStacks = true, bool inCardBodyText = false)
	{
		TryGetLocalizedName(statusId, out var value, stackCount, inBold, showStacks, inCardBodyText);
		return value;
	}

	/// <summary>
	/// Uses the stacked key when more than one stack or card body text is requested and showStacks
	/// is on. For example, "Armor" with 3 stacks gives StatusEffect_Armor_Stack_CardText formatted
	/// with 3, and with 1 stack outside card text it gives StatusEffect_Armor_CardText. An empty or
	/// unknown id logs an error and returns false with an empty value.
	/// </summary>
	public static bool TryGetLocalizedName(string statusId, out string value, int stackCount = 1, bool inBold = false, bool showStacks = true, bool inCardBodyText = false)
	{
		value = string.Empty;
		if (string.IsNullOrEmpty(statusId))
		{
			Log.Error(LogGroups.Gameplay, "[StatusEffectManager] Expected param StatusId to be valid");
			return false;
		}
		string key = statusId.ToLowerInvariant();
		if (StatusIdToLocalizationExpression.ContainsKey(key))
		{
			if ((stackCount > 1 || inCardBodyText) && showStacks)
			{
				value = LocalizationExtensions.Localize(StatusIdToLocalizationExpression[key] + "_Stack_CardText", null);
				// The count fills placeholder {0}; a translation that uses a higher placeholder
				// index makes string.Format throw a FormatException.
				value = string.Format(value, stackCount);
			}
			else
			{
				value = LocalizationExtensions.Localize(StatusIdToLocalizationExpression[key] + "_CardText", null);
			}
			if (inBold)
			{
				// The bold tags wrap the text after the count has been formatted in.
				value = "<b>" + value + "</b>";
			}
			return true;
		}
		Log.Error(LogGroups.Gameplay, "Missing localization for status Id: " + statusId);
		return false;
	}

	/// <summary>
	/// Returns a key, not translated text; an unknown id logs an error and falls back to the id
	/// itself.
	/// </summary>
	public static string GetLocalizedCardTooltipTextKey(string statusId)
	{
		string key = statusId.ToLowerInvariant();
		if (StatusIdToLocalizationExpression.ContainsKey(key))
		{
			return StatusIdToLocalizationExpression[key] + "_CardTooltipText";
		}
		Log.Error(LogGroups.Gameplay, "Missing card tooltip localization for status Id: " + statusId);
		return statusId;
	}

	public static string GetLocalizedCharacterTooltipTextKey(string statusId)
	{
		string key = statusId.ToLowerInvariant();
		if (StatusIdToLocalizationExpression.ContainsKey(key))
		{
			return StatusIdToLocalizationExpression[key] + "_CharacterTooltipText";
		}
		Log.Error(LogGroups.Gameplay, "Missing character tooltip localization for status Id: " + statusId);
		return statusId;
	}

	/// <summary>
	/// Unlike the key helpers, this translates the text, and it returns empty when no translation
	/// exists, so a status without notification text produces no message.
	/// </summary>
	public static string GetLocalizedNotificationText(string statusId)
	{
		string key = statusId.ToLowerInvariant();
		if (StatusIdToLocalizationExpression.ContainsKey(key))
		{
			string text = StatusIdToLocalizationExpression[key] + "_NotificationText";
			if (!text.HasTranslation())
			{
				return string.Empty;
			}
			return LocalizationExtensions.Localize(text, null);
		}
		Log.Error(LogGroups.Gameplay, "Missing localization for status Id: " + statusId);
		return string.Empty;
	}

	/// <summary>
	/// An unknown id is logged by GetStatusEffectDataById and is treated as not hidden.
	/// </summary>
	public bool IsStatusEffectHidden(string statusId)
	{
		StatusEffectData statusEffectDataById = GetStatusEffectDataById(statusId);
		if (statusEffectDataById == null)
		{
			return false;
		}
		return statusEffectDataById.IsHidden();
	}

	/// <summary>
	/// A miss on the exact id yields null data, which is passed straight on to the display lookup.
	/// </summary>
	public StatusEffectsDisplayData.IconDisplayData GetIconDisplayData(string statusId)
	{
		StatusEffectData statusEffectDataById = GetStatusEffectDataById(statusId);
		return displayData.GetDisplayData(statusEffectDataById, accessibilityColors);
	}

	public StatusEffectsDisplayData.IconDisplayData GetIconDisplayData(CardEffectData cardEffectData)
	{
		return displayData.GetDisplayData(cardEffectData, accessibilityColors);
	}

	public StatusEffectsDisplayData.IconDisplayData GetIconDisplayData(CardTriggerEffectState cardTriggerState)
	{
		return displayData.GetDisplayData(cardTriggerState.GetTrigger(), accessibilityColors);
	}

	public StatusEffectsDisplayData.IconDisplayData GetIconDisplayData(CharacterTriggerState triggerState)
	{
		return displayData.GetDisplayData(triggerState, accessibilityColors);
	}

	public StatusEffectsDisplayData.IconDisplayData GetIconDisplayData(CardTraitState traitState)
	{
		return displayData.GetDisplayData(traitState, accessibilityColors);
	}

	/// <summary>
	/// This is the only display lookup here that does not take the accessibility colors.
	/// </summary>
	public CharacterTriggerData.DisplayCategory GetDisplayCategory(CharacterTriggerData triggerData)
	{
		return displayData.GetDisplayCategory(triggerData);
	}

	public StatusEffectsDisplayData.IconDisplayData GetIconDisplayData(IRoomStateModifier roomStateModifier)
	{
		return displayData.GetDisplayData(roomStateModifier, accessibilityColors);
	}

	public string GetTMPSpriteTag(string statusId)
	{
		StatusEffectData statusEffectDataById = GetStatusEffectDataById(statusId);
		return StatusEffectsDisplayData.GetTMPSpriteTag(displayData.GetDisplayData(statusEffectDataById, accessibilityColors));
	}

	/// <summary>
	/// Without an override from displayData, the design type falls back to Trigger for character
	/// triggers, Persistent for room modifiers, and the caller's default (Keyword unless given) for
	/// card traits.
	/// </summary>
	public TooltipDesignType GetTooltipDesignType(CharacterTriggerData.Trigger trigger)
	{
		if (displayData.TryGetDisplayOverride(trigger, out var _, out var designOverride))
		{
			return designOverride;
		}
		return TooltipDesignType.Trigger;
	}

	public TooltipDesignType GetTooltipDesignType(RoomModifierData roomStateModifier)
	{
		if (displayData.TryGetDisplayOverride(roomStateModifier, out var _, out var designOverride))
		{
			return designOverride;
		}
		return TooltipDesignType.Persistent;
	}

	public TooltipDesignType GetTooltipDesignType(CardTraitState cardTrait, TooltipDesignType defaultType = TooltipDesignType.Keyword)
	{
		if (displayData.TryGetDisplayOverride(cardTrait, out var _, out var designOverride))
		{
			return designOverride;
		}
		return defaultType;
	}

	public string GetTMPSpriteTag(CharacterTriggerState characterTriggerState)
	{
		return StatusEffectsDisplayData.GetTMPSpriteTag(displayData.GetDisplayData(characterTriggerState, accessibilityColors));
	}

	public string GetTMPSpriteTag(CharacterTriggerData characterTriggerData)
	{
		return StatusEffectsDisplayData.GetTMPSpriteTag(displayData.GetDisplayData(characterTriggerData, accessibilityColors));
	}

	public string GetTMPSpriteTag(CharacterTriggerData.Trigger trigger)
	{
		return StatusEffectsDisplayData.GetTMPSpriteTag(displayData.GetDisplayData(trigger, accessibilityColors));
	}

	public string GetTMPSpriteTag(CardTriggerType cardTrigger)
	{
		return StatusEffectsDisplayData.GetTMPSpriteTag(displayData.GetDisplayData(cardTrigger, accessibilityColors));
	}

	public string GetTMPSpriteTag(CardEffectData cardEffectData)
	{
		return StatusEffectsDisplayData.GetTMPSpriteTag(displayData.GetDisplayData(cardEffectData, accessibilityColors));
	}

	public string GetTMPSpriteTag(IRoomStateModifier roomStateModifier)
	{
		return StatusEffectsDisplayData.GetTMPSpriteTag(displayData.GetDisplayData(roomStateModifier, accessibilityColors));
	}

	public bool ShouldDisplayAsTriggerIcon(CharacterTriggerState triggerState)
	{
		return displayData.ShouldDisplayAsTrigger(triggerState);
	}

	/// <summary>
	/// A room modifier counts as a trigger icon only when its override category is StateModifier;
	/// without an override, the result is false.
	/// </summary>
	public bool ShouldDisplayAsTriggerIcon(RoomModifierData roomStateModifier)
	{
		if (displayData.TryGetDisplayOverride(roomStateModifier, out var categoryOverride, out var _))
		{
			return categoryOverride == CharacterTriggerData.DisplayCategory.StateModifier;
		}
		return false;
	}

	public RelicManager GetRelicManager()
	{
		return relicManager;
	}

	/// <summary>
	/// Tries to map the new provider into each of the three manager references, and copies the
	/// accessibility colors once a PreferencesManager arrives.
	/// </summary>
	public void NewProviderAvailable(IProvider newProvider)
	{
		DepInjector.MapProvider(newProvider, ref allGameManagers);
		DepInjector.MapProvider(newProvider, ref relicManager);
		DepInjector.MapProvider(newProvider, ref roomManager);
		if (newProvider is PreferencesManager preferencesManager)
		{
			accessibilityColors = preferencesManager.GetAccessibilityColors();
		}
	}

	public void NewProviderFullyInstalled(IProvider provider)
	{
	}

	/// <summary>
	/// Only the manager references are unmapped; the accessibility colors keep their last value
	/// after the preferences provider is removed.
	/// </summary>
	public void ProviderRemoved(IProvider removeProvider)
	{
		DepInjector.UnmapProvider(removeProvider, ref allGameManagers);
		DepInjector.UnmapProvider(removeProvider, ref relicManager);
		DepInjector.UnmapProvider(removeProvider, ref roomManager);
	}
}
