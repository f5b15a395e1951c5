/*
 * Keeps a hivemind bonus in step with hivemind status stacks. When the owner's hivemind status
 * changes, or OnTriggered fires for the owner, the owner is given the hivemind upgrade if it lacks
 * one. Then every living same-team character in the tower that carries hivemind has its upgrade's
 * attack damage set to the summed stacks, and finally the killer modifier's stats are resynced.
 * The owner is a weak reference set through SetOwner; until it is set, the trigger handlers and
 * the sync return without effect.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

public sealed class RoomStateHivemindModifier : RoomStateModifierBase, IRoomStateOnCharacterTriggerModifier, IRoomStateModifier, ILocalizationParamInt, ILocalizationParameterContext
{
	private WeakRef<CharacterState> modOwnerCharacter;

	private const string hivemindUpgradeId = "RoomStateHivemindModifierUpgrade";

	public void SetOwner(CharacterState character)
	{
		modOwnerCharacter = character;
	}

	public override bool GetShowTooltip()
	{
		return false;
	}

	/// <summary>
	/// Owner death only resyncs the killer modifier, passing no character; the hivemind upgrades on
	/// survivors are not recomputed here.
	/// </summary>
	public override IEnumerator OnRoomModifierOwnerKilled(CharacterState ownerCharacterState, ICoreGameManagers coreGameManagers)
	{
		yield return RoomStateHivemindKillerModifier.SyncAllHivemindKillerUpgradeStats(null, coreGameManagers);
	}

	public IEnumerator ApplyCharacterTriggerModification(CharacterTriggerData.Trigger trigger, CharacterState affectedCharacter, CharacterState.FireTriggersData fireTriggersData, ICoreGameManagers coreGameManagers)
	{
		if (modOwnerCharacter == null)
		{
			yield break;
		}
		if (modOwnerCharacter.Ref != affectedCharacter)
		{
			yield break;
		}
		// Only a status change whose parameter string is hivemind counts; other status changes on
		// the owner are ignored.
		if (trigger == CharacterTriggerData.Trigger.OnStatusEffectChanged && fireTriggersData != null && fireTriggersData.paramString == "hivemind")
		{
			yield return EnsureHasHivemindUpgrade(affectedCharacter);
			yield return SyncHivemindUpgradeStats();
			yield return RoomStateHivemindKillerModifier.SyncAllHivemindKillerUpgradeStats(null, coreGameManagers);
		}
	}

	public IEnumerator OnTriggered(StatusEffectState.InputTriggerParams inputTriggerParams, StatusEffectState.OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
	{
		if (modOwnerCharacter == null)
		{
			yield break;
		}
		if (modOwnerCharacter.Ref != inputTriggerParams.associatedCharacter)
		{
			yield break;
		}
		yield return EnsureHasHivemindUpgrade(inputTriggerParams.associatedCharacter);
		yield return SyncHivemindUpgradeStats();
		// Unlike the status-change path, this path passes the owner to the killer sync instead of
		// null.
		yield return RoomStateHivemindKillerModifier.SyncAllHivemindKillerUpgradeStats(modOwnerCharacter.Ref, coreGameManagers);
	}

	/// <summary>
	/// Filters sync targets: excludes destroyed characters, the pyre heart and anyone on a
	/// different team from the owner, then requires a hivemind status.
	/// </summary>
	private bool IsCharacterOfInterest(CharacterState character)
	{
		if (modOwnerCharacter == null)
		{
			return false;
		}
		if (character.IsDestroyed)
		{
			return false;
		}
		if (character.IsPyreHeart())
		{
			return false;
		}
		if (character.GetTeamType() != modOwnerCharacter.Ref.GetTeamType())
		{
			return false;
		}
		return character.HasStatusEffect("hivemind");
	}

	private IEnumerator SyncHivemindUpgradeStats()
	{
		if (modOwnerCharacter == null)
		{
			yield break;
		}
		using (LansaLix.UsingGenericPoolObject<List<CharacterState>> usingGenericPoolObject = LansaLix.GenericPools.GetList<CharacterState>(out var result))
		{
			// The helper fills result with the qualifying characters and returns their stack
			// total; an owner with 2 stacks and one ally with 3 gives 5 to each of them that
			// carries the upgrade.
			int towerHivemindStacks = GetTowerHivemindStacks(result);
			foreach (CharacterState item in result)
			{
				CardUpgradeState hivemindUpgrade = GetHivemindUpgrade(item);
				// Characters without the upgrade are skipped; only the owner is given one, by
				// EnsureHasHivemindUpgrade before this sync runs.
				if (hivemindUpgrade != null)
				{
					// The upgrade is taken off before its damage changes and then applied again,
					// so the character's stats reflect the new value.
					yield return item.RemoveCardUpgrade(hivemindUpgrade, "");
					hivemindUpgrade.SetAttackDamage(towerHivemindStacks);
					yield return item.ApplyCardUpgrade(hivemindUpgrade, false, "");
				}
			}
		}
	}

	private static IEnumerator EnsureHasHivemindUpgrade(CharacterState character)
	{
		if (GetHivemindUpgrade(character) == null)
		{
			yield return AddHivemindUpgrade(character);
		}
	}

	private static CardUpgradeState GetHivemindUpgrade(CharacterState character)
	{
		if (character != null)
		{
			foreach (CardUpgradeState appliedCardUpgrade in character.GetAppliedCardUpgrades())
			{
				if (appliedCardUpgrade.GetCardUpgradeDataId() == "RoomStateHivemindModifierUpgrade")
				{
					return appliedCardUpgrade;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// The new upgrade is marked unique and carries no damage value; SyncHivemindUpgradeStats sets
	/// that right after in both trigger paths.
	/// </summary>
	private static IEnumerator AddHivemindUpgrade(CharacterState character)
	{
		CardUpgradeState upgrade = new CardUpgradeState();
		upgrade.Setup();
		upgrade.SetCardUpgradeDataId("RoomStateHivemindModifierUpgrade");
		upgrade.SetIsUnique(true);
		yield return character.ApplyCardUpgrade(upgrade, false, "");
	}

	private int GetTowerHivemindStacks(List<CharacterState> hivemindTargetsOut)
	{
		int num = 0;
		if (modOwnerCharacter != null)
		{
			using LansaLix.UsingGenericPoolObject<List<CharacterState>> usingGenericPoolObject = LansaLix.GenericPools.GetList<CharacterState>(out var result);
			modOwnerCharacter.Ref.GetCharacterManager().AddCharactersInTowerToList(result);
			// The owner is added when the tower list lacks it, so its own stacks still count.
			if (!result.Contains(modOwnerCharacter.Ref))
			{
				result.Add(modOwnerCharacter.Ref);
			}
			foreach (CharacterState item in result)
			{
				if (IsCharacterOfInterest(item) && !item.IsDeadAndUnrevivable)
				{
					hivemindTargetsOut.Add(item);
					num += item.GetStatusEffectStacks("hivemind");
				}
			}
		}
		return num;
	}
}
