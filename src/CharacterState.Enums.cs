/*
 * Declares the nested parameter types and enums used by the character state, plus two turn-related
 * coroutines. ClearStatusEffects first collects the effects to strip into a pooled dictionary and
 * only then removes them, so the status collection is not changed while it is being enumerated.
 * UpdateMoonPhaseUnderstanding compares the stored moon phase mask with the current phase for the
 * character's room. It updates the mask, queues triggers for phases gained or lost, then lets
 * moon-phase traits on the spawner card react.
 */
using DG.Tweening;
using LansaLix;
using LansaLix.Loading;
using Spine;
using Spine.Unity;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

public sealed partial class CharacterState : MonoBehaviour, IHasWeakRef<CharacterState>
{
	public struct ApplyDamageParams
	{
		public CharacterState attacker;

		public CardState damageSourceCard;

		public bool damageSourceCardFinishingResolution;

		public RelicState damageSourceRelic;

		public Damage.Type damageType;

		public bool fromAttractDamageTrigger;

		public VfxAtLoc affectedVfx;

		public VfxAtLoc appliedVfx;

		public int appliedVfxId;
	}

	public enum CombatPreviewState
	{
		Off,
		Calculating,
		On
	}

	public enum DamageShake
	{
		Small,
		Medium,
		Large,
		Boss,
		NONE
	}

	public enum DestroyedState
	{
		None,
		BeginDestroy,
		InRemoveList,
		Destroyed,
		Recycled
	}

	public enum MovementActionType
	{
		None,
		Attack,
		ResolvePostCombat,
		ResolveTurnBegin,
		Enchant,
		BossSpellAttack,
		DestroyRoom
	}

	public delegate void MovementDoneCallback(bool wasInterrupted);

	/// <summary>
	/// Flag values are powers of two so states can be combined; None is 1 rather than 0, making it
	/// a distinct bit that HasFlag can test.
	/// </summary>
	[Flags]
	public enum MovementState
	{
		None = 1,
		Idle = 2,
		Background = 4,
		BackgroundIn = 8,
		BackgroundOut = 0x10,
		Teleported = 0x20,
		TeleportingIn = 0x40,
		TeleportingOut = 0x80,
		Attacking = 0x100,
		HitReact = 0x200,
		Dying = 0x400
	}

	public enum UnitAbilityAvailability
	{
		NoAbility,
		Cooldown,
		Disabled,
		CanActivate,
		DeploymentPhase,
		HandFull
	}

	public enum UpgradeApplicationResult
	{
		Success,
		Failed_RoomFull,
		Failed_Dead
	}

	public IEnumerator ClearStatusEffects(bool runningAfterPostCombat)
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);
		if (combatManager.IsPlacementPhase)
		{
			yield break;
		}
		using (GenericPools.GetDictionary<string, int>(out var dictionary))
		{
			foreach (KeyValuePair<string, StatusEffectStack> statusEffect in PrimaryStateInformation.statusEffects)
			{
				// Each effect is cleared in only one of the two end-of-turn passes, the one whose
				// runningAfterPostCombat matches its own setting.
				if (statusEffect.Value.State.GetRemoveAtEndOfTurnAfterPostCombat() != runningAfterPostCombat)
				{
					continue;
				}
				if (statusEffect.Value.State.GetRemoveStackAtEndOfTurn())
				{
					// Effects that prevent removal during the relentless phase survive while the
					// character's room is in it; a character with no current room counts as not in
					// one.
					bool value = GetCurrentRoom(allowLastKnownRoom: false) != null && roomManager.RoomIsInRelentlessPhase(GetCurrentRoom(allowLastKnownRoom: false), combatManager);
					RelicState result;
					if (relicManager.GetShouldRemove(removeAtContext: true, statusEffect.Value.State.GetStatusId(), this, out result) && (!value || !statusEffect.Value.State.PreventRemovalDuringRelentlessPhase))
					{
						// One stack plus any extra the effect asks for; an effect reporting 2
						// additional stacks loses 3.
						int numStacksToRemove = 1;
						numStacksToRemove += statusEffect.Value.State.GetAdditionalStacksToBeRemoved(statusEffect.Value.Count, numStacksToRemove);
						dictionary.Add(statusEffect.Key, numStacksToRemove);
					}
				}
				else if (statusEffect.Value.State.GetRemoveAtEndOfTurn())
				{
					dictionary.Add(statusEffect.Key, statusEffect.Value.Count);
				}
			}
			// The room view switches to the character's room once, before the first removal other
			// than cooldown, so a pass that only clears cooldown changes no selection.
			bool clearedTimer = false;
			foreach (KeyValuePair<string, int> item in dictionary)
			{
				if (!clearedTimer && item.Key != "cooldown")
				{
					clearedTimer = true;
					RoomUI roomUI = roomManager.GetRoomUI();
					SpawnPoint spawnPoint = GetSpawnPoint();
					// Uses the spawn point's room, falling back to the character's current room
					// index when there is no spawn point.
					yield return roomUI.SetSelectedRoom(spawnPoint?.GetRoomOwner().GetRoomIndex() ?? GetCurrentRoomIndex());
				}
				RemoveStatusEffect(item.Key, item.Value, allowModification: true);
				// Entries whose count reaches zero are dropped from the collection, which is
				// allowed here because the loop walks the pooled dictionary rather than the status
				// collection.
				if (PrimaryStateInformation.statusEffects[item.Key].Count == 0)
				{
					PrimaryStateInformation.statusEffects.Remove(item.Key);
				}
			}
		}
	}

	public IEnumerator UpdateMoonPhaseUnderstanding()
	{
		if (allGameManagers == null || IsDestroyed)
		{
			yield break;
		}
		ICoreGameManagers coreManagers = allGameManagers.GetCoreManagers();
		PlayerManager playerManager = coreManagers.GetPlayerManager();
		// Snapshot of the previous mask; each phase then either gains or loses its bit, never
		// both, and queues the matching trigger only when it changes.
		bool hadFullMoon = GetMoonPhaseMask().HasFlag(PlayerManager.MoonPhase.Full);
		bool hadNewMoon = GetMoonPhaseMask().HasFlag(PlayerManager.MoonPhase.New);
		if (!hadFullMoon && playerManager.CurrentMoonPhaseMatches((int)PlayerManager.MoonPhase.Full, PlayerManager.MoonPhaseModifierMode.Additive, GetCurrentRoomIndex(), coreManagers))
		{
			PrimaryStateInformation.moonPhaseMask |= PlayerManager.MoonPhase.Full;
			combatManager.QueueTrigger(this, CharacterTriggerData.Trigger.OnMoonLit);
		}
		else if (hadFullMoon && !playerManager.CurrentMoonPhaseMatches((int)PlayerManager.MoonPhase.Full, PlayerManager.MoonPhaseModifierMode.Additive, GetCurrentRoomIndex(), coreManagers))
		{
			PrimaryStateInformation.moonPhaseMask &= ~PlayerManager.MoonPhase.Full;
			combatManager.QueueTrigger(this, CharacterTriggerData.Trigger.OnMoonlitLost);
		}
		if (!hadNewMoon && playerManager.CurrentMoonPhaseMatches((int)PlayerManager.MoonPhase.New, PlayerManager.MoonPhaseModifierMode.Additive, GetCurrentRoomIndex(), coreManagers))
		{
			PrimaryStateInformation.moonPhaseMask |= PlayerManager.MoonPhase.New;
			combatManager.QueueTrigger(this, CharacterTriggerData.Trigger.OnMoonShade);
		}
		else if (hadNewMoon && !playerManager.CurrentMoonPhaseMatches((int)PlayerManager.MoonPhase.New, PlayerManager.MoonPhaseModifierMode.Additive, GetCurrentRoomIndex(), coreManagers))
		{
			PrimaryStateInformation.moonPhaseMask &= ~PlayerManager.MoonPhase.New;
			combatManager.QueueTrigger(this, CharacterTriggerData.Trigger.OnMoonshadeLost);
		}
		// Traits implementing IMoonPhaseCardTrait run one after another, each awaited before the
		// next.
		if (GetSpawnerCard() != null)
		{
			IEnumerable<CardTraitState> traitStates = GetSpawnerCard().GetTraitStates();
			foreach (CardTraitState item in traitStates)
			{
				if (item is IMoonPhaseCardTrait)
				{
					yield return item.OnTraitUpdatedForPlayerResource(GetSpawnerCard(), this, coreManagers);
				}
			}
		}
	}
}
