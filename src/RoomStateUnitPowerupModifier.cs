/*
 * Buffs the units standing directly beside the character that owns this room modifier, on that
 * owner's side of the room. Each buff stack is the configured status effects plus, if card upgrade
 * data is set, one application of a card upgrade. When unit order may have changed, or certain
 * statuses on the owner change, the targets are recomputed. Cached targets that no longer qualify
 * lose their stacks, and current targets are topped up or trimmed to a per-target stack count.
 * When the owner is killed, every cached target loses everything it holds. In preview mode, stacks
 * are still adjusted but the cache of affected targets is left unchanged.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;

public sealed class RoomStateUnitPowerupModifier : RoomStateModifierBase, IRoomStateOnCharacterTriggerModifier, IRoomStateModifier, ILocalizationParamInt, ILocalizationParameterContext, IRoomStateUnitOrderPossiblyChangedModifier
{
	/// <summary>
	/// Shared by all instances and incremented in Initialize, so each instance gets a distinct
	/// tracking id.
	/// </summary>
	private static int trackingIdCounter;

	private int thisInstTrackingId;

	private CardUpgradeState cardUpgradeState = new CardUpgradeState();

	private CardUpgradeData cardUpgradeData;

	private SubtypeData targetSubtype = SubtypeData.None;

	private WeakRef<CharacterState> modOwnerCharacter;

	private List<StatusEffectStackData> roomModStatusEffects = new List<StatusEffectStackData>();

	/// <summary>
	/// Characters this instance treats as buffed; stack counts are read back from each character
	/// rather than stored here.
	/// </summary>
	private List<CharacterState> cachedAffectedTargets = new List<CharacterState>();

	public bool CanApplyInPreviewMode => true;

	public override void Initialize(RoomModifierData roomModifierData, SaveManager saveManager)
	{
		base.Initialize(roomModifierData, saveManager);
		thisInstTrackingId = ++trackingIdCounter;
		targetSubtype = roomModifierData.GetParamSubtype();
		cardUpgradeData = roomModifierData.GetParamCardUpgradeData();
		if (cardUpgradeData != null)
		{
			cardUpgradeState.Setup(cardUpgradeData, skipPersistentData: false, setIsFromHiddenTrigger: false);
			// The upgrade state's id combines the data id with this instance's tracking id, so it
			// differs between instances built from the same data.
			cardUpgradeState.SetCardUpgradeDataId(cardUpgradeData.GetID() + thisInstTrackingId);
		}
		StatusEffectStackData[] paramStatusEffects = roomModifierData.GetParamStatusEffects();
		foreach (StatusEffectStackData statusEffectStackData in paramStatusEffects)
		{
			// Fresh stack objects are built, so this list shares no stack objects with the
			// modifier data's array.
			StatusEffectStackData copiedStack = new StatusEffectStackData();
			copiedStack.statusId = statusEffectStackData.statusId;
			copiedStack.count = statusEffectStackData.count;
			roomModStatusEffects.Add(copiedStack);
		}
	}

	public override void OnRoomModifierAttachedToOwner(CharacterState ownerCharacterState)
	{
		modOwnerCharacter = ownerCharacterState;
	}

	public override IEnumerator OnRoomModifierOwnerKilled(CharacterState ownerCharacterState, ICoreGameManagers coreGameManagers)
	{
		// Only the death of this modifier's own owner clears the buffs; other owners' deaths are
		// ignored.
		if (modOwnerCharacter != null && ownerCharacterState == modOwnerCharacter.Ref)
		{
			yield return RemoveAllModifiersFromCachedTargets(coreGameManagers);
			cachedAffectedTargets.Clear();
		}
	}

	public IEnumerator ApplyCharacterTriggerModification(CharacterTriggerData.Trigger trigger, CharacterState affectedCharacter, CharacterState.FireTriggersData fireTriggersData, ICoreGameManagers coreGameManagers)
	{
		// Triggers on any character other than the owner are ignored.
		if (modOwnerCharacter == null || modOwnerCharacter.Ref != affectedCharacter)
		{
			yield break;
		}
		if (trigger == CharacterTriggerData.Trigger.OnStatusEffectChanged && fireTriggersData != null)
		{
			// Only changes to these status ids cause a recompute; other status changes leave the
			// targets as they are.
			switch (fireTriggersData.paramString)
			{
			case "silenced":
			case "muted":
			case "dormant":
			case "spark":
				yield return UpdatePowerupTargets(coreGameManagers);
				break;
			}
		}
	}

	public IEnumerator OnUnitOrderPossiblyChanged(RoomState room, ICoreGameManagers coreGameManagers)
	{
		if (modOwnerCharacter != null)
		{
			yield return UpdatePowerupTargets(coreGameManagers);
		}
	}

	/// <summary>
	/// Runs three passes: drop stale cached targets, cache newly found ones, then move each current
	/// target's applied stack count to modifiersPerTarget.
	/// </summary>
	private IEnumerator UpdatePowerupTargets(ICoreGameManagers coreGameManagers)
	{
		SaveManager saveManager = coreGameManagers.GetSaveManager();
		using UsingGenericPoolObject<List<CharacterState>> handle = GenericPools.GetList<CharacterState>(out var foundTargets);
		CollectPotentialTargetsInRoom(coreGameManagers, ref foundTargets, out var modifiersPerTarget);
		// Walks backwards because the loop may remove the current entry from the list.
		for (int num = cachedAffectedTargets.Count - 1; num >= 0; num--)
		{
			CharacterState characterState = cachedAffectedTargets[num];
			if (foundTargets.Contains(characterState) && IsPowerupValidForTarget(characterState))
			{
				continue;
			}
			// A stale target loses all the stacks it currently holds, not just the surplus.
			int appliedUpgradeCount = characterState.GetAppliedUpgradeCount(cardUpgradeState);
			yield return RemoveAllModifiersFromTarget(characterState, appliedUpgradeCount, coreGameManagers);
			// In preview mode the stacks are removed but the target stays cached.
			if (!saveManager.PreviewMode)
			{
				cachedAffectedTargets.Remove(characterState);
			}
		}
		foreach (CharacterState item in foundTargets)
		{
			// In preview mode new targets are not cached, so the next pass, which walks only the
			// cache, gives them no stacks.
			if (!cachedAffectedTargets.Contains(item) && !saveManager.PreviewMode)
			{
				cachedAffectedTargets.Add(item);
			}
		}
		foreach (CharacterState cachedAffectedTarget in cachedAffectedTargets)
		{
			if (!foundTargets.Contains(cachedAffectedTarget))
			{
				continue;
			}
			int appliedUpgradeCount = cachedAffectedTarget.GetAppliedUpgradeCount(cardUpgradeState);
			// Example: with two neighbours modifiersPerTarget is 1, so a target still holding 2
			// from when it stood alone has 1 stack removed, and a new target holding 0 gets 1
			// added.
			if (appliedUpgradeCount < modifiersPerTarget)
			{
				int countToAdd = modifiersPerTarget - appliedUpgradeCount;
				yield return AddAllModifiersToTarget(cachedAffectedTarget, countToAdd, coreGameManagers);
			}
			else if (appliedUpgradeCount > modifiersPerTarget)
			{
				int countToRemove = appliedUpgradeCount - modifiersPerTarget;
				yield return RemoveAllModifiersFromTarget(cachedAffectedTarget, countToRemove, coreGameManagers);
			}
		}
	}

	/// <summary>
	/// Leaves modifiersPerTarget at 0 and adds nothing if the owner, its room or its spawn point is
	/// missing.
	/// </summary>
	private void CollectPotentialTargetsInRoom(ICoreGameManagers coreGameManagers, ref List<CharacterState> targets, out int modifiersPerTarget)
	{
		modifiersPerTarget = 0;
		CharacterState characterState = modOwnerCharacter?.Ref;
		if (!characterState)
		{
			return;
		}
		RoomState currentRoom = characterState.GetCurrentRoom();
		if (currentRoom)
		{
			SpawnPoint spawnPoint = characterState.GetSpawnPoint();
			if (spawnPoint == null)
			{
				return;
			}
			Team.Type teamType = characterState.GetTeamType();
			// The neighbours are the spawn points one index above and one below the owner's, taken
			// from the monster or hero points to match the owner's team.
			int indexInRoom = spawnPoint.GetIndexInRoom() + 1;
			SpawnPoint neighbourSpawnPoint = ((teamType == Team.Type.Monsters) ? currentRoom.GetMonsterPoint(indexInRoom) : currentRoom.GetHeroPoint(indexInRoom));
			CharacterState nextNeighbour = ((neighbourSpawnPoint != null) ? neighbourSpawnPoint.GetCharacterState() : null);
			if (nextNeighbour && IsPowerupValidForTarget(nextNeighbour))
			{
				targets.Add(nextNeighbour);
			}
			indexInRoom = spawnPoint.GetIndexInRoom() - 1;
			neighbourSpawnPoint = ((teamType == Team.Type.Monsters) ? currentRoom.GetMonsterPoint(indexInRoom) : currentRoom.GetHeroPoint(indexInRoom));
			CharacterState previousNeighbour = ((neighbourSpawnPoint != null) ? neighbourSpawnPoint.GetCharacterState() : null);
			if (previousNeighbour && IsPowerupValidForTarget(previousNeighbour))
			{
				targets.Add(previousNeighbour);
			}
			if (targets.Count > 0)
			{
				// Two valid neighbours split the buff at one stack each; a lone neighbour gets
				// two.
				modifiersPerTarget = ((targets.Count == 2) ? 1 : 2);
			}
		}
	}

	private bool IsPowerupValidForTarget(CharacterState target)
	{
		CharacterState characterState = modOwnerCharacter?.Ref;
		// Owner state is checked as well as the target, so a muted, silenced, dormant, destroyed
		// or unrevivable owner makes every target invalid.
		if (!characterState || !target || characterState == target)
		{
			return false;
		}
		if (characterState.HasStatusEffect("muted"))
		{
			return false;
		}
		if (characterState.HasStatusEffect("silenced"))
		{
			return false;
		}
		if (characterState.IsDormant())
		{
			return false;
		}
		// The target must pass the subtype check against the subtype read from the modifier
		// parameters.
		if (!target.GetCharacterManager().DoesCharacterPassSubtypeCheck(target, targetSubtype))
		{
			return false;
		}
		if (characterState.IsDestroyed || characterState.IsDeadAndUnrevivable)
		{
			return false;
		}
		if (target.IsDestroyed || target.IsDeadAndUnrevivable)
		{
			return false;
		}
		return true;
	}

	private IEnumerator AddAllModifiersToTarget(CharacterState character, int count, ICoreGameManagers coreGameManagers)
	{
		if (count > 0)
		{
			AddStatusModifiersToTarget(character, count);
			yield return AddUpgradeToTarget(character, count);
		}
	}

	private IEnumerator RemoveAllModifiersFromTarget(CharacterState character, int count, ICoreGameManagers coreGameManagers)
	{
		// Dead-and-unrevivable or destroyed characters are skipped, so their stacks are left in
		// place.
		if (count > 0 && !character.IsDeadAndUnrevivable && !character.IsDestroyed)
		{
			RemoveStatusModifiersFromTarget(character, count);
			yield return RemoveUpgradeFromTarget(character, count);
		}
	}

	private IEnumerator RemoveAllModifiersFromCachedTargets(ICoreGameManagers coreGameManagers)
	{
		foreach (CharacterState cachedAffectedTarget in cachedAffectedTargets)
		{
			// Each living cached target loses exactly the number of upgrade applications it
			// currently holds.
			if (!cachedAffectedTarget.IsDeadAndUnrevivable && !cachedAffectedTarget.IsDestroyed)
			{
				int appliedUpgradeCount = cachedAffectedTarget.GetAppliedUpgradeCount(cardUpgradeState);
				RemoveStatusModifiersFromTarget(cachedAffectedTarget, appliedUpgradeCount);
				yield return RemoveUpgradeFromTarget(cachedAffectedTarget, appliedUpgradeCount);
			}
		}
	}

	private void AddStatusModifiersToTarget(CharacterState character, int count)
	{
		foreach (StatusEffectStackData roomModStatusEffect in roomModStatusEffects)
		{
			// Each listed status is added count times its own configured count.
			character.AddStatusEffect(roomModStatusEffect.statusId, roomModStatusEffect.count * count);
		}
	}

	private void RemoveStatusModifiersFromTarget(CharacterState character, int count)
	{
		foreach (StatusEffectStackData roomModStatusEffect in roomModStatusEffects)
		{
			// Mirrors AddStatusModifiersToTarget: each status count is multiplied by the number of
			// stacks removed.
			character.RemoveStatusEffect(roomModStatusEffect.statusId, roomModStatusEffect.count * count);
		}
	}

	private IEnumerator AddUpgradeToTarget(CharacterState character, int count)
	{
		if (cardUpgradeData != null)
		{
			for (int i = 0; i < count; i++)
			{
				// One upgrade application per stack, so the applied upgrade count read later
				// equals the stack count.
				yield return character.ApplyCardUpgrade(cardUpgradeState, fromSpawn: false, "");
			}
		}
	}

	private IEnumerator RemoveUpgradeFromTarget(CharacterState character, int count)
	{
		if (cardUpgradeData != null)
		{
			for (int i = 0; i < count; i++)
			{
				yield return character.RemoveCardUpgrade(cardUpgradeState, "");
			}
		}
	}
}
