/*
 * Keeps a character's status-effect stacks, keyed by lowercase id in
 * PrimaryStateInformation.statusEffects, and also holds its room-position checks, spawn coroutines
 * and removal entry points. Adding an effect first passes immunity and purify gates. Card traits,
 * Duality, the room and relics then adjust the stack count before it is stored, and removal runs
 * relics and card traits the other way. After a real change, both paths notify the effect's state,
 * the character UI, signals and statistics, mark the id dirty and queue combat triggers, with
 * extra triggers for specific ids. Before the main-scene managers are initialized, both paths only
 * edit counts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;
using UnityEngine.Assertions;
using LansaLix.Audio;
using static CharacterTriggerData;

public sealed partial class CharacterState : MonoBehaviour, IHasWeakRef<CharacterState>
{
	/// <summary>
	/// Adds numStacks of statusId after gating and modification, then fans the actual change out to
	/// the effect state, UI, sound, run statistics and combat triggers. With allowModification
	/// false, card traits, Duality, the room and GetStatusEffectStacksModifiedByRelics are skipped.
	/// The relic multiplier and adder still apply.
	/// </summary>
	public void AddStatusEffect(string statusId, int numStacks, AddStatusEffectParams addStatusEffectParams,
		CharacterState triggeredByCharacter = null, bool allowModification = true, bool isFromHiddenTrigger = false,
		bool allowDualism = true, bool fromPermanentUpgrade = false, bool skipDefaultStatusEffectNotifs = false)
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);
		if (addStatusEffectParams == null)
		{
			// A null parameter object falls back to the shared defaults, so later reads of
			// addStatusEffectParams need no null checks.
			addStatusEffectParams = defaultAddStatusEffectParams;
		}

		if (!addStatusEffectParams.overrideImmunity &&
			IsImmune(statusId))
		{ // Don't add status effects if they are immune
			// The pyre heart is still blocked here, but no popup is shown for it.
			if (!isPyreHeart)
			{
				ShowNotification("StatusEffectImmuneState_Notification".Localize(),
					PopupNotificationUI.Source.General, addStatusEffectParams.sourceRelicState);
			}
			return;
		}

		// If purified, don't add status effects
		if (IsPurified())
		{
			if (!isPyreHeart)
			{
				ShowNotification("StatusEffectPurifyState_Notification".Localize(),
					PopupNotificationUI.Source.General, addStatusEffectParams.sourceRelicState);
			}
			return;
		}

		statusId = statusId.ToLowerInvariant(); // Status Effects IDs should always be all lowercase

		// Outside the main scene, the stack is created or incremented directly, with no modifiers,
		// UI, signals or triggers.
		if (!allGameManagers.AreMainSceneOnlyManagersInitialized())
		{
			if (!PrimaryStateInformation.statusEffects.TryGetValue(statusId, out StatusEffectStack newStatusStack))
			{
				newStatusStack = new StatusEffectStack(statusEffectManager.Create(statusId, this));
				PrimaryStateInformation.statusEffects.Add(statusId, newStatusStack);
			}
			newStatusStack.Count += numStacks;
			return;
		}

		// modify stacks based on card traits
		if (addStatusEffectParams.sourceCardState != null && allowModification)
		{
			// Each trait returns a delta that is added to the running count, and later traits see
			// the already adjusted value. For example, 2 stacks with one trait returning +1 gives
			// 3.
			List<CardTraitState> sourceCardTraits = addStatusEffectParams.sourceCardState.GetTraitStates();
			for (int i = 0; i < sourceCardTraits.Count; i++)
			{
				numStacks += sourceCardTraits[i].OnStatusEffectApplied(this,
					addStatusEffectParams.sourceCardState, allGameManagers.GetCoreManagers(), statusId, numStacks);
			}
		}

		// Further increase if applicable status effect and triggered by a character that has Duality
		if (allowModification && !isFromHiddenTrigger && triggeredByCharacter &&
			CharacterHasDuality(triggeredByCharacter) && IsStatusEffectedByDuality(statusId) && allowDualism)
		{
			// Continuing the example, 3 becomes 6. The doubling needs a triggering character with
			// Duality, an id affected by Duality, a visible trigger, and both allowModification
			// and allowDualism set.
			numStacks *= 2;
		}

		RoomState room = roomManager.GetRoom(GetCurrentRoomIndex());
		if (room && allowModification)
		{
			// The room adds its own delta after Duality, so a room bonus is not doubled.
			numStacks += room.GetRoomStateModifiedStatusEffectCount(this,
				statusId, allGameManagers.GetCoreManagers());
		}

		// The id, count and permanent-upgrade flag are captured here, before relics change
		// numStacks. The relic pass below and the permanent-upgrade follow-up both read this
		// record.
		StatusEffectStackData statusStackData = new StatusEffectStackData
		{
			statusId = statusId,
			count = numStacks,
			fromPermanentUpgrade = fromPermanentUpgrade
		};
		
		if (allowModification)
		{
			// This assignment replaces numStacks with the relic result rather than adding to it.
			numStacks = relicManager.GetStatusEffectStacksModifiedByRelics(statusStackData, this,
				addStatusEffectParams.fromEffectType);
		}
		// The multiplier runs before the adder, so with ×2 then +1, 3 stacks become 7, not 8.
		relicManager.OnStatusEffectAddedApplyMultiplier(this, statusId, ref numStacks, addStatusEffectParams.relicEffects,
			addStatusEffectParams.fromEffectType);
		relicManager.OnStatusEffectAddedApplyAdder(this, statusId, ref numStacks, addStatusEffectParams.relicEffects,
			addStatusEffectParams.fromEffectType);

		if (!PrimaryStateInformation.statusEffects.TryGetValue(statusId, out StatusEffectStack statusEffectStack))
		{
			// The first application of an id creates its state through the status-effect manager.
			// That stack object is then reused for every later add and remove.
			statusEffectStack = new StatusEffectStack(statusEffectManager.Create(statusId, this));
			PrimaryStateInformation.statusEffects.Add(statusId, statusEffectStack);
		}

		int oldCount = statusEffectStack.Count;
		statusEffectStack.Count += numStacks;
		// The added amount is measured from the stack before and after the write. Any adjustment
		// the Count setter makes is therefore reflected in everything that reports
		// countStatusEffectAdded.
		int countStatusEffectAdded = statusEffectStack.Count - oldCount;

		// Only a positive change reaches the effect state, UI, sound, statistics, dirty list and
		// room hook. The notifications and triggers below still run for zero or negative changes.
		if (countStatusEffectAdded > 0)
		{
			if (!PrimaryStateInformation.synergizeStatusEffects.ContainsKey(statusId))
			{
				PrimaryStateInformation.synergizeStatusEffects[statusId] = 0;
			}
			// The synergize tally adds numStacks, not countStatusEffectAdded. It keeps growing
			// until ClearStatusStacksForSynergize resets it.
			PrimaryStateInformation.synergizeStatusEffects[statusId] += numStacks;
			statusEffectStack.State.OnStacksAdded(this, countStatusEffectAdded,
				addStatusEffectParams, allGameManagers.GetCoreManagers());
			GameObjectUtil.OrNull(charUI)?.AddStatusEffect(this, statusEffectStack, countStatusEffectAdded, popupNotificationManager,
				addStatusEffectParams.spawnEffect, addStatusEffectParams.sourceRelicState,
				skipDefaultStatusEffectNotifs);
			// Preview characters skip sound, run statistics, card statistics and the change
			// signal, but still get UI, dirty marking and triggers.
			if (!PreviewMode)
			{
				if (!allGameManagers.GetScreenManager().GetScreenActive(ScreenName.Compendium))
				{
					soundManager.PlaySfx(statusEffectStack.State.GetAppliedSfxName());
				}

				bool relicApplied = addStatusEffectParams.sourceRelicState?.FromSin ?? false;
				bool covenantApplied = addStatusEffectParams.sourceRelicState?.FromCovenant ?? false;
				bool unitAbilityApplied = addStatusEffectParams.sourceCardState?.IsUnitAbility() ?? false;
				bool junkApplied = addStatusEffectParams.sourceCardState?.GetCardType() == CardType.Junk;
				bool charactersApplied = GetTeamType() == Team.Type.Monsters || addStatusEffectParams.sourceCardState != null;
				StatusEffectData data = statusEffectManager.GetStatusEffectDataById(statusId);
				// Run statistics count only stacks that come from character or card play.
				// Hero-sourced, spawn, sin, covenant, unit-ability, junk, pyre-heart and hidden
				// effects are excluded, and effects on non-monsters count only when a card is the
				// source.
				if (!addStatusEffectParams.sourceIsHero && 
					!addStatusEffectParams.spawnEffect && 
					!relicApplied && 
					!covenantApplied && 
					!unitAbilityApplied &&
					!junkApplied && 
					charactersApplied && 
					!IsPyreHeart() && 
					!data.IsHidden())
				{
					saveManager.IncrementRunStat(RunStat.StatType.StatusEffectApplied, countStatusEffectAdded, statusId);
					saveManager.IncrementRunStat(RunStat.StatType.StatusEffectsAppliedTotal, countStatusEffectAdded);
					saveManager.IncrementTrackedValueDebuffsApplied(countStatusEffectAdded, statusId);
					saveManager.IncrementTrackedValueBuffsApplied(countStatusEffectAdded, statusId);
				}

				if (addStatusEffectParams.sourceCardState != null)
				{
					allGameManagers.GetCardStatistics().IncrementStat(addStatusEffectParams.sourceCardState,
						CardStatistics.TrackedValueType.AnyStatusEffectStacksAdded, countStatusEffectAdded);
				}

				PrimaryStateInformation.statusEffectChangedSignal.Dispatch(statusId, statusEffectStack.Count);
			}

			// The dirty list holds each id at most once.
			if (!_primaryStateInformation.statusEffectsDirtied.Contains(statusId))
			{
				_primaryStateInformation.statusEffectsDirtied.Add(statusId);
			}

			if (room != null)
			{
				room.OnStatusEffectAppliedModification(this, statusId, addStatusEffectParams,
					allGameManagers.GetCoreManagers());
			}
		}

		ICharacterManager characterManager = GetCharacterManager();
		if (characterManager != null)
		{
			// This notification runs on every call that gets this far, even when no stacks were
			// actually added.
			characterManager.SendStatusEffectAppliedNotifications(this, statusEffectStack.State,
				addStatusEffectParams.spawnEffect);
		}

		if (combatManager != null)
		{
			// paramInt carries the new total and paramInt2 the net change. For example, going from
			// 2 to 5 sends 5 and 3.
			combatManager.QueueTrigger(this, CharacterTriggerData.Trigger.OnStatusEffectChanged, null, true, true,
				new FireTriggersData { paramString = statusId, paramInt = statusEffectStack.Count, paramInt2 = countStatusEffectAdded });
			if (statusId == "armor")
			{
				combatManager.QueueTrigger(this,
					CharacterTriggerData.Trigger.OnArmorAdded, null, true, true);
			}
			if (statusId == "pyregel")
			{
				combatManager.QueueTrigger(this,
						Trigger.OnPyregelAdded, null, true, true);
			}
			// Cooldown makes the unit ability unavailable only on the transition from zero or less
			// to positive. Adding to an existing cooldown fires nothing.
			if (statusId == "cooldown" && HasUnitAbility() && oldCount <= 0 && statusEffectStack.Count > 0)
			{
				combatManager.QueueTrigger(this,
					CharacterTriggerData.Trigger.OnUnitAbilityUnavailable, null, true, true);
				if (!PreviewMode)
				{
					combatManager.characterAbilityUnavailableSignal?.Dispatch(this);
				}
			}
			if (statusId == "valor")
			{
				combatManager.QueueTrigger(this,
					CharacterTriggerData.Trigger.OnValiant, null, true, true,
					new FireTriggersData { paramInt = statusEffectStack.Count });
			}
			if (statusId == "horde")
			{
				combatManager.QueueTrigger(this,
					CharacterTriggerData.Trigger.OnTroopAdded, null, true, true,
					new FireTriggersData { paramInt = statusEffectStack.Count, paramInt2 = countStatusEffectAdded });
			}
			if (statusId == "silenced")
			{
				combatManager.QueueTrigger(this,
					Trigger.OnSilence, null, true, true);
			}
			// The new-effect trigger fires only when the id had exactly zero stacks before and is
			// visible and non-persistent. paramInt is the count of visible positive and negative
			// entries.
			if (oldCount == 0 && !statusEffectStack.State.IsHidden() &&
				statusEffectStack.State.GetDisplayCategory() != StatusEffectData.DisplayCategory.Persistent)
			{
				int totalUniqueStatusCount = GetNumberUniqueStatusEffectsInCategory(StatusEffectData.DisplayCategory.Negative, true) +
					GetNumberUniqueStatusEffectsInCategory(StatusEffectData.DisplayCategory.Positive, true);
				combatManager.QueueTrigger(this,
					Trigger.OnNewStatusEffectAdded, null, true, true,
									new FireTriggersData { paramInt = totalUniqueStatusCount });
			}
			// Silence, mute, or spark on a dormant character can change which enchantments apply,
			// so the room recomputes them.
			if (statusId == "silenced" || statusId == "muted" || (HasStatusEffect("dormant") && statusId == "spark"))
			{
				roomManager.UpdateEnchantments();
			}
		}

		// After a permanent-upgrade add, relics are asked for extra stacks on a zero-count record.
		// The recursive add passes fromPermanentUpgrade false, so it cannot re-enter this block,
		// and passes allowModification and allowDualism false so the bonus is not modified again.
		if (countStatusEffectAdded > 0 && fromPermanentUpgrade && addStatusEffectParams != null && !addStatusEffectParams.spawnEffect)
		{
			StatusEffectStackData fakeStatu = new StatusEffectStackData
			{
				count = 0,
				fromPermanentUpgrade = true,
				statusId = statusStackData.statusId
			};
			int relicCount = relicManager.GetStatusEffectStacksModifiedByRelics(fakeStatu, this,
				addStatusEffectParams.fromEffectType, includeAdders: true);
			if (relicCount > 0)
			{
				AddStatusEffect(statusId, relicCount, addStatusEffectParams, triggeredByCharacter, false,
					isFromHiddenTrigger, false, false);
			}
		}

		// Purify strips every other effect from the character once it has been added.
		if (statusId == "purify")
		{
			// The keys are copied into a pooled list first, so the removals, and anything they
			// trigger, do not run while the dictionary is being enumerated.
			using (GenericPools.GetList(out List<string> list))
			{
				foreach (string key in PrimaryStateInformation.statusEffects.Keys)
				{
					if(key != "purify")
					{
						list.Add(key);
					}
				}
				foreach (string item in list)
				{
					// A stack count of -1 means remove all stacks of that id.
					RemoveStatusEffect(item, -1);
				}
				return;
			}
		}
	}

	/// <summary>
	/// This overload uses the shared default removal parameters.
	/// </summary>
	public void RemoveStatusEffect(string statusId, int numStacks = -1, bool allowModification = true)
	{
		RemoveStatusEffect(statusId, numStacks, defaultRemoveStatusEffectParams, allowModification);
	}

	/// <summary>
	/// Removes numStacks of statusId, or all of them when numStacks is -1, after relics and the
	/// source card's traits adjust the amount. Then it mirrors AddStatusEffect's fan-out for a real
	/// decrease.
	/// </summary>
	public void RemoveStatusEffect(string statusId, int numStacks,
		RemoveStatusEffectParams removeParams, bool allowModification = true)
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);

		statusId = statusId
			.ToLowerInvariant(); // Status Effects IDs should always be all lowercase, this is necessary for custom content IDs to work.

		// Outside the main scene, only the count changes and no hooks run. An id the character
		// lacks is ignored.
		if (!allGameManagers.AreMainSceneOnlyManagersInitialized())
		{
			if (PrimaryStateInformation.statusEffects.ContainsKey(statusId))
			{
				StatusEffectStack statusStack = PrimaryStateInformation.statusEffects[statusId];
				if (numStacks != -1)
				{
					statusStack.Count = PrimaryStateInformation.statusEffects[statusId].Count - numStacks;
				}
				else
				{
					statusStack.Count = 0;
				}
			}

			return;
		}

		// Relics see the request before card traits, and may change it by ref, including into or
		// out of -1.
		relicManager.ApplyStatusEffectRemoved(this, statusId, ref numStacks, removeParams);
		// Traits are skipped for a full removal (-1), so a remove-all request is never turned into
		// a partial one.
		if (numStacks != -1 && allowModification && removeParams.sourceCardState != null)
		{
			List<CardTraitState> sourceCardTraits = removeParams.sourceCardState.GetTraitStates();
			for (int i = 0; i < sourceCardTraits.Count; i++)
			{
				numStacks += sourceCardTraits[i].OnStatusEffectRemoved(this,
					removeParams.sourceCardState, allGameManagers.GetCoreManagers(), statusId, numStacks);
			}
		}

		if (PrimaryStateInformation.statusEffects.ContainsKey(statusId))
		{
			StatusEffectStack statusEffectStack = PrimaryStateInformation.statusEffects[statusId];
			int oldCount = 0;
			// End-of-turn removal only flags the state. With oldCount left at 0, the computed
			// removal is zero or negative for any non-negative count, so the method returns before
			// any hooks.
			if (removeParams.removeAtEndOfTurn)
			{
				statusEffectStack.State.SetRemoveAtEndOfTurn(true);
			}
			else
			{
				oldCount = statusEffectStack.Count;
				if (numStacks != -1)
				{
					statusEffectStack.Count = PrimaryStateInformation.statusEffects[statusId].Count - numStacks;
				}
				else
				{
					statusEffectStack.Count = 0;
				}
			}

			int countStatusEffectRemoved = oldCount - statusEffectStack.Count;
			// This also covers removing from an id that already had zero stacks.
			if (countStatusEffectRemoved <= 0)
			{
				return;
			}

			statusEffectStack.State.OnStacksRemoved(this, countStatusEffectRemoved, allGameManagers.GetCoreManagers());
			if (!_primaryStateInformation.statusEffectsDirtied.Contains(statusId))
			{
				_primaryStateInformation.statusEffectsDirtied.Add(statusId);
			}

			// UI updates and icon flashes are skipped for dead characters, but signals and
			// triggers still fire.
			if (!IsDead)
			{
				charUI.RemoveStatusEffect(this, statusEffectStack, countStatusEffectRemoved, popupNotificationManager,
					removeParams.sourceRelicState);
			}

			if (removeParams.showNotification && !IsDead)
			{ // If the status effect has been removed by some other status effect, flash the icon when the change happens
				ShowStatusEffectIcon(statusId, statusEffectStack.Count <= 0);
			}

			if (!PreviewMode)
			{
				PrimaryStateInformation.statusEffectChangedSignal.Dispatch(statusId, statusEffectStack.Count);
				if(removeParams.sourceCardState != null)
				{
					allGameManagers.GetCardStatistics().IncrementStat(removeParams.sourceCardState,
						CardStatistics.TrackedValueType.AnyStatusEffectStacksRemoved, countStatusEffectRemoved);
				}
			}
			// paramInt2 is negative on removal. For example, going from 5 to 2 sends 2 and -3,
			// matching the add path's sign convention.
			combatManager.QueueTrigger(this, CharacterTriggerData.Trigger.OnStatusEffectChanged, null, true, true,
				new FireTriggersData
				{ paramString = statusId, paramInt = statusEffectStack.Count, paramInt2 = -countStatusEffectRemoved });
			// The ability becomes available only when cooldown goes from positive to zero or less.
			if (statusId == "cooldown" && HasUnitAbility() && oldCount > 0 && statusEffectStack.Count <= 0)
			{
				combatManager.QueueTrigger(this,
					CharacterTriggerData.Trigger.OnUnitAbilityAvailable, null, true, true);
				if (!PreviewMode)
				{
					combatManager.characterAbilityAvailableSignal?.Dispatch(this);
				}
			}
			if (statusId == "horde")
			{
				combatManager.QueueTrigger(this,
					CharacterTriggerData.Trigger.OnTroopRemoved, null, true, true,
					new FireTriggersData { paramInt = statusEffectStack.Count, paramInt2 = countStatusEffectRemoved });
			}
			// The silence-lost trigger needs the same positive-to-nonpositive transition, while
			// the enchantment refresh below runs on any real decrease of these ids.
			if (statusId == "silenced" && oldCount > 0 && statusEffectStack.Count <= 0)
			{
				combatManager.QueueTrigger(this,
					CharacterTriggerData.Trigger.OnSilenceLost, null, true, true);
			}
			if (statusId == "silenced" || statusId == "muted" || (HasStatusEffect("dormant") && statusId == "spark"))
			{
				roomManager.UpdateEnchantments();
			}
		}
	}

	/// <summary>
	/// The comparison ignores case, unlike the lowercase-keyed lookups elsewhere. An entry that
	/// exists with zero stacks counts as absent.
	/// </summary>
	public bool HasStatusEffect(string statusId)
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);
		foreach (var kvp in PrimaryStateInformation.statusEffects)
		{
			if (statusId.Equals(kvp.Key, StringComparison.OrdinalIgnoreCase))
			{
				return kvp.Value.Count > 0;
			}
		}
		return false;
	}
	
	/// <summary>
	/// The lookup is exact, so callers must pass the lowercase id used when stacks were added.
	/// Unknown ids give 0.
	/// </summary>
	public int GetStatusStacksForSynergize(string statusId)
	{
		if (PrimaryStateInformation.synergizeStatusEffects.ContainsKey(statusId))
		{
			return PrimaryStateInformation.synergizeStatusEffects[statusId];
		}
		return 0;
	}
	
	public void ClearStatusStacksForSynergize()
	{
		// This iterates over a copy of the keys, so the dictionary is written only outside its own
		// enumeration. Entries are zeroed, not removed.
		foreach (string key in new List<string>(PrimaryStateInformation.synergizeStatusEffects.Keys))
		{
			PrimaryStateInformation.synergizeStatusEffects[key] = 0;
		}
	}

	public bool HasShieldingStatusEffect()
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);
		return HasStatusEffect("damage shield") || HasStatusEffect("spell shield");
	}

	public bool HasStealthyStatusEffect()
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);
		return HasStatusEffect("stealth") || HasStatusEffect("untouchable");
	}

	/// <summary>
	/// Existing stacks are cleared before the id is recorded, so becoming immune also removes the
	/// effect. A repeated call does nothing.
	/// </summary>
	public void AddImmunity(string statusEffectId)
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);
		if (statusEffectImmunities.Contains(statusEffectId))
		{
			return;
		}
		RemoveStatusEffect(statusEffectId, -1);
		statusEffectImmunities.Add(statusEffectId);
	}

	public bool IsImmune(string statusEffectId)
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);
		// The immune status blocks every id except pyrestain.
		if (HasStatusEffect("immune") && statusEffectId != "pyrestain")
		{
			return true;
		}
		// Recorded immunities are compared exactly as passed, and a null list means there are
		// none.
		if (statusEffectImmunities != null)
		{
			for (int i = 0; i < statusEffectImmunities.Count; ++i)
			{
				if(statusEffectId.Equals(statusEffectImmunities[i]))
				{
					return true;
				}
			}
		}
		return false;
	}

	public bool IsPurified()
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);
		if (HasStatusEffect("purify"))
		{
			return true;
		}
		return false;
	}

	public bool IsDormant()
	{
		// Spark cancels dormancy for as long as both are present.
		return HasStatusEffect("dormant") && !HasStatusEffect("spark");
	}

	public StatusEffectState GetStatusEffect(string statusId)
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);
		statusId = statusId.ToLowerInvariant(); // Status Effects IDs should always be all lowercase, this is necessary for custom content IDs to work.

		// A stack that exists with zero stacks returns null, as if the effect were absent.
		if (PrimaryStateInformation.statusEffects.TryGetValue(statusId,
			out StatusEffectStack statusEffectStack) && statusEffectStack.Count > 0)
		{
			return statusEffectStack.State;
		}
		return null;
	}

	/// <summary>
	/// This counts dictionary entries whose state matches the category, without checking their
	/// stack count.
	/// </summary>
	public int GetNumberUniqueStatusEffectsInCategory(StatusEffectData.DisplayCategory inCategory, bool onlyVisible)
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);
		int numFound = 0;
		foreach (var statusStack in PrimaryStateInformation.statusEffects)
		{
			if (onlyVisible && statusStack.Value.State.IsHidden())
			{
				continue;
			}
			if (statusStack.Value.State.GetDisplayCategory() == inCategory)
			{
				numFound++;
			}
		}
		return numFound;
	}

	public int GetNumberUniqueStatusEffects()
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);
		// This is the number of ids ever created on this character, including ones now at zero.
		return PrimaryStateInformation.statusEffects.Count;
	}

	public int GetMovementSpeed()
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);
		// Movement speed comes from a dry run of the OnPreMovement stage, and the result is read
		// back from the output parameters.
		StatusEffectState.InputTriggerParams inputTriggerParams = new StatusEffectState.InputTriggerParams
		{
			associatedCharacter = this,
		};
		StatusEffectState.OutputTriggerParams outputTriggerParams = new StatusEffectState.OutputTriggerParams();
		statusEffectManager.TestTriggerStatusEffects(StatusEffectData.TriggerStage.OnPreMovement,
			this, inputTriggerParams, outputTriggerParams);
		return outputTriggerParams.movementSpeed;
	}
	
	public IEnumerator VisuallyTriggerMovementSpeed()
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);
		StatusEffectState.InputTriggerParams inputTriggerParams = new StatusEffectState.InputTriggerParams
		{
			associatedCharacter = this
		};
		StatusEffectState.OutputTriggerParams outputTriggerParams = new StatusEffectState.OutputTriggerParams();
		// This is the coroutine counterpart of GetMovementSpeed. It uses the unit trigger call for
		// the same stage, and its output is discarded.
		yield return statusEffectManager.TriggerStatusEffectOnUnit(StatusEffectData.TriggerStage.OnPreMovement,
			this, inputTriggerParams, outputTriggerParams, true);
	}

	public IEnumerator PostCombat(BalanceData.TimingData timingData, RoomUI roomUI)
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);
		yield return RunPostCombatStatusEffects(timingData, roomUI);
	}
	
	public IEnumerator AlmostPostRoomCombat(BalanceData.TimingData timingData)
	{
		yield return RunAlmostPostRoomCombatStatusEffects(timingData);
	}
	
	public IEnumerator PostRoomCombat(BalanceData.TimingData timingData)
	{
		yield return RunPostRoomCombatStatusEffects(timingData);
	}

	/// <summary>
	/// No end-of-turn work is done here.
	/// </summary>
	public IEnumerator EndTurn()
	{
		yield break;
	}
	
	public bool IsInFrontOfRoom(bool includeUntouchable = true)
	{
		RoomState myRoom = roomManager.GetRoom(GetCurrentRoomIndex());
		// The same-team characters are gathered in room order, and the front one is the first
		// element.
		using (GenericPools.GetList(out List<CharacterState> newList))
		{
			myRoom.AddCharactersToList(newList, GetTeamType());
			if(!includeUntouchable)
			{
				// Without untouchable characters, one standing behind an untouchable unit can
				// count as the front.
				newList.RemoveAll(delegate (CharacterState i) { return i != null && i.HasStatusEffect("untouchable"); });
			}
			return newList.Count != 0 && this == newList[0];
		}
	}
	
	public bool IsInBackOfRoom()
	{
		RoomState myRoom = roomManager.GetRoom(GetCurrentRoomIndex());
		using (GenericPools.GetList(out List<CharacterState> newList))
		{
			myRoom.AddCharactersToList(newList, GetTeamType());
			// LastIndexOf handles a character listed more than once, and an empty room always
			// returns false.
			return newList.Count != 0 && (newList.LastIndexOf(this) == newList.Count - 1);
		}
	}

	public IEnumerator PreClearStatusEffects(bool runningAfterPostCombat, ICoreGameManagers coreGameManagers)
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);
		// No clear hooks run during the placement phase.
		if (combatManager.IsPlacementPhase)
		{
			yield break;
		}
		foreach (var item in PrimaryStateInformation.statusEffects)
		{
			// Each pass handles only the effects whose after-post-combat flag matches the pass, so
			// every effect is processed in exactly one of the two passes.
			if (item.Value.State.GetRemoveAtEndOfTurnAfterPostCombat() != runningAfterPostCombat)
			{
				continue;
			}

			yield return item.Value.State.OnPreClearStatusEffects(coreGameManagers);
		}
	}

	public IEnumerator PostClearStatusEffects(bool runningAfterPostCombat, ICoreGameManagers coreGameManagers)
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);
		if (combatManager.IsPlacementPhase)
		{
			yield break;
		}
		// Only the pass with runningAfterPostCombat false runs post-clear hooks. Effects flagged
		// to clear after post combat never get OnPostClearStatusEffects from here.
		if (runningAfterPostCombat)
		{
			yield break;
		}
		foreach (var item in PrimaryStateInformation.statusEffects)
		{
			if (item.Value.State.GetRemoveAtEndOfTurnAfterPostCombat() != runningAfterPostCombat)
			{
				continue;
			}
			yield return item.Value.State.OnPostClearStatusEffects(coreGameManagers);
		}
	}

	public void ShowStatusEffectIcon(string statusID, bool removed = false)
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);
		if (PreviewMode)
		{
			return;
		}
		// The flash appears only while stacks remain. A removal that empties the stack shows
		// nothing here.
		if (HasStatusEffect(statusID) && charUI != null)
		{
			charUI.ShowStatusEffectTriggeredVFX(this, GetStatusEffect(statusID));
		}
	}

	public CharacterUI GetCharacterUI()
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);
		return charUI;
	}

	public void SetAdditionalInformationHidden(bool setHidden)
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);
		additionalInfoHidden = setHidden;

		UpdateCharacterStateUI();
	}

	public bool GetStatsDisplayEnabled()
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);
		return ShouldShowInfo();
	}

	public bool GetStatusIconsInfoEnabled()
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);
		return ShouldShowInfo();
	}

	private bool ShouldShowInfo()
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);
		bool roomSelected = false;
		SpawnPoint spawn = GetSpawnPoint();
		if (spawn != null && spawn.GetRoomOwner() != null)
		{
			roomSelected = spawn.GetRoomOwner().GetSelected();
		}
		// Details appear only when the owning room is selected and the character has not been
		// hidden through SetAdditionalInformationHidden.
		return !additionalInfoHidden && roomSelected;
	}

	private bool DoesCharacterOrEquipmentHaveTrait<T>() where T : CardTraitState
	{
		// The spawner card's permanent and temporary traits and every piece of equipment are
		// checked. A missing spawner card counts as having no trait.
		return (spawnerCard?.HasTrait(typeof(T)) ?? false) || (spawnerCard?.HasTemporaryTrait(typeof(T)) ?? false) ||
		       GetEquipment().Exists(eq => eq.HasTrait(typeof(T)));
	}
	
	public IEnumerator OnSpawn(CardState fromCard = null)
	{
		// Room attachments and enchantments are refreshed and added-notifications are sent before
		// any spawn trigger. The spawn triggers then run in sequence, each finishing before the
		// next.
		AssertNotDestroyed(DestroyedState.InRemoveList);
		yield return roomManager.UpdateTrainRoomAttachments();
		roomManager.UpdateEnchantments();
		yield return GetCharacterManager().SendAddedNotifications(this, fromCard);
		OnSpawnedCheckIfEnchanter();
		yield return combatManager.QueueAndRunTrigger(this, CharacterTriggerData.Trigger.OnSpawn);
		yield return combatManager.QueueAndRunTrigger(this, CharacterTriggerData.Trigger.OnUnscaledSpawn);
		if(fromCard == null)
		{
			yield return combatManager.QueueAndRunTrigger(this, CharacterTriggerData.Trigger.OnSpawnNotFromCard);
		}

		yield return combatManager.TryCapacityFtue();
	}

	public IEnumerator OnSpawnCovenantEffects(CardState fromCard = null)
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);
		yield return relicManager.CharacterAdded(this, fromCard);
	}

	private void OnSpawnedCheckIfEnchanter()
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);
		// Any trigger effect implementing ICardEffectEnchant marks the character as an enchanter
		// and registers it with that effect. Nothing here sets the flag back to false.
		foreach (CharacterTriggerState characterTriggerState in this.triggers)
		{
			foreach (CardEffectState cardEffectState in characterTriggerState.GetEffects(true))
			{
				ICardEffectEnchant cardEffectEnchant = cardEffectState.GetCardEffect() as ICardEffectEnchant;
				if (cardEffectEnchant != null)
				{
					IsEnchanter = true;
					cardEffectEnchant.SetEnchanterCharacter(this, allGameManagers.GetCoreManagers());
				}
			}
		}
	}

	public void SetVisible(bool setVisible)
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);
		if (PreviewMode)
		{
			return;
		}
		charUI.SetVisible(setVisible);
	}

	public int GetCurrentRoomIndex()
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);
		// -1 means the character has no spawn point or the spawn point has no room.
		if (this.PrimaryStateInformation.spawnPoint == null || this.PrimaryStateInformation.spawnPoint.GetRoomOwner() == null)
		{
			return -1;
		}
		return this.PrimaryStateInformation.spawnPoint.GetRoomOwner().GetRoomIndex();
	}

	public RoomState GetCurrentRoom(bool allowLastKnownRoom = false)
	{
		// With allowLastKnownRoom, GetSpawnPoint may return the room's spawn point after the
		// character has left.
		SpawnPoint spawnPoint = GetSpawnPoint(allowLastKnownRoom);
		if (spawnPoint == null)
		{
			return null;
		}
		return spawnPoint.GetRoomOwner();
	}

	public CombatManager GetCombatManager()
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);
		return combatManager;
	}

	public SaveManager GetSaveManager()
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);
		return saveManager;
	}

	public bool IsRoomAtCharacterUICapacity()
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);
		// This is false when there is no spawn point, no room owner, or the room object has been
		// destroyed.
		return GameObjectUtil.OrNull(GetSpawnPoint()?.GetRoomOwner())?.AtCharacterUICapacity(teamType) == true;
	}

	private void RemoveSignals()
	{
		// Every listener on these four signals is dropped, including subscribers outside this
		// character.
		this.PrimaryStateInformation.deathSignal.RemoveAllListeners();
		this.PrimaryStateInformation.characterRemovedSignal.RemoveAllListeners();
		this.PrimaryStateInformation.hpChangedSignal.RemoveAllListeners();
		this.PrimaryStateInformation.statusEffectChangedSignal.RemoveAllListeners();
	}

	public IEnumerator RemoveCharacter(bool death, bool vanishUnit, List<CharacterState> activeList,
		List<CharacterState> removeList, RoomUI roomUI, bool isLastDeathInSet, bool ignoreTriggers = false,
		bool doNotFullyRemove = false, bool fireRemovedSignal = false)
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);
		// The true final boss takes a separate path that can defer its removal.
		if (IsTrueFinalBoss())
		{
			yield return RemoveTrueFinalBoss(death, vanishUnit, activeList, removeList, roomUI, isLastDeathInSet,
				ignoreTriggers, doNotFullyRemove, fireRemovedSignal);
		}
		else
		{
			yield return RemoveCharacterInner(death, vanishUnit, activeList, removeList, roomUI, isLastDeathInSet,
				ignoreTriggers, doNotFullyRemove, fireRemovedSignal);
		}
	}

	private IEnumerator RemoveTrueFinalBoss(bool death, bool vanishUnit, List<CharacterState> activeList,
		List<CharacterState> removeList, RoomUI roomUI, bool isLastDeathInSet, bool ignoreTriggers,
		bool doNotFullyRemove, bool fireRemovedSignal)
	{
		// We are using this to prevent the true boss to be removed from the top or middle. 
		//There seems to be a problem with how the process is done, but it should only impact true boss 
		//battles. It won't appear important enough to scratch this itch further. 
		if (this != activeList[activeList.Count - 1] && activeList.Count >= 2)
		{
			removeList.Add(this);
			yield break;
		}

		yield return RemoveCharacterInner(death, vanishUnit, activeList, removeList, roomUI, isLastDeathInSet,
			ignoreTriggers, doNotFullyRemove, fireRemovedSignal);
	}

	private IEnumerator RemoveCharacterInner(bool death, bool vanishUnit, List<CharacterState> activeList,
		List<CharacterState> removeList, RoomUI roomUI, bool isLastDeathInSet, bool ignoreTriggers = false,
		bool doNotFullyRemove = false, bool fireRemovedSignal = false)
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);
		// A character missing from activeList is left untouched, so a repeated call does nothing.
		if (activeList.Contains(this))
		{
			activeList.Remove(this);
			this.SetAdditionalInformationHidden(true);
			ChatterClearedSignal.Dispatch(true);
			// Without vanishUnit, the character leaves the active list and its info is hidden, but
			// the removal callback is not run.
			if (vanishUnit)
			{
				yield return RemoveCharacterInnerCallback(removeList, roomUI, death, isLastDeathInSet, ignoreTriggers,
					doNotFullyRemove, fireRemovedSignal);
			}
		}
	}
}
