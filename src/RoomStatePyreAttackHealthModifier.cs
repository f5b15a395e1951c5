/*
 * Ties a pyre bonus to a living owner. ApplyModifiedDamageDealt adds paramInt to a damage value,
 * and when the owner fires OnSpawn the tower's max and current HP rise by paramInt2; when that
 * owner dies in a room, the max HP gain is taken back and current HP is clamped down. Both HP
 * paths skip preview mode, need the owner recorded by OnRoomModifierAttachedToOwner and act only
 * for a positive health amount. Each ends by refreshing max HP and dispatching the displayed pyre
 * attack.
 */
using System.Collections;
using UnityEngine;

public sealed class RoomStatePyreAttackHealthModifier : RoomStateModifierBase, IRoomStatePyreStatsModifier, IRoomStateModifier, ILocalizationParamInt, ILocalizationParameterContext, IRoomStateOnCharacterTriggerModifier
{
	private WeakRef<CharacterState> modOwnerCharacter;

	private int attackAmount;

	private int healthAmount;

	public bool CanApplyInPreviewMode => false;

	public override void Initialize(RoomModifierData roomModifierData, SaveManager saveManager)
	{
		base.Initialize(roomModifierData, saveManager);
		attackAmount = roomModifierData.GetParamInt();
		healthAmount = roomModifierData.GetParamInt2();
	}

	public override void OnRoomModifierAttachedToOwner(CharacterState ownerCharacterState)
	{
		modOwnerCharacter = ownerCharacterState;
	}

	public override IEnumerator OnRoomModifierOwnerKilled(CharacterState ownerCharacterState, ICoreGameManagers coreGameManagers)
	{
		if (coreGameManagers.GetSaveManager().PreviewMode)
		{
			yield break;
		}
		if (modOwnerCharacter != null && ownerCharacterState == modOwnerCharacter.Ref && ownerCharacterState.GetCurrentRoom(true) != null)
		{
			SaveManager saveManager = coreGameManagers.GetSaveManager();
			if (healthAmount > 0)
			{
				// Max HP is lowered before AdjustPyreHP so its clamp compares current HP against
				// the reduced max.
				saveManager.AdjustTowerMaxHP(-healthAmount);
				AdjustPyreHP(-healthAmount, coreGameManagers);
				saveManager.RefreshMaxHP();
				saveManager.pyreAttackChangedSignal.Dispatch(saveManager.GetDisplayedPyreAttack(), saveManager.GetDisplayedPyreNumAttacks());
			}
		}
		yield break;
	}

	public IEnumerator ApplyCharacterTriggerModification(CharacterTriggerData.Trigger trigger, CharacterState affectedCharacter, CharacterState.FireTriggersData fireTriggersData, ICoreGameManagers coreGameManagers)
	{
		if (coreGameManagers.GetSaveManager().PreviewMode)
		{
			yield break;
		}
		// Pyre heart and hero-team characters are rejected before the owner check.
		if (affectedCharacter.IsPyreHeart())
		{
			yield break;
		}
		if (affectedCharacter.GetTeamType() == Team.Type.Heroes)
		{
			yield break;
		}
		if (modOwnerCharacter == null)
		{
			yield break;
		}
		if (trigger == CharacterTriggerData.Trigger.OnSpawn && affectedCharacter == modOwnerCharacter.Ref)
		{
			SaveManager saveManager = coreGameManagers.GetSaveManager();
			if (healthAmount > 0)
			{
				// Max HP rises first, then current HP by the same amount, so a 4-point gain takes
				// 40/50 to 44/54.
				saveManager.AdjustTowerMaxHP(healthAmount);
				AdjustPyreHP(healthAmount, coreGameManagers);
				saveManager.RefreshMaxHP();
				saveManager.pyreAttackChangedSignal.Dispatch(saveManager.GetDisplayedPyreAttack(), saveManager.GetDisplayedPyreNumAttacks());
			}
		}
		yield break;
	}

	public int ApplyModifiedDamageDealt(int previousDamage)
	{
		// A negative attack amount can reduce damage but not below 0: 3 damage with an attack
		// amount of -5 gives 0.
		return Mathf.Max(0, previousDamage + attackAmount);
	}

	public int GetHealthAmount()
	{
		return healthAmount;
	}

	private void AdjustPyreHP(int hpDelta, ICoreGameManagers coreGameManagers)
	{
		SaveManager saveManager = coreGameManagers.GetSaveManager();
		// On a gain, current HP rises by the same amount. On a loss, current HP is only lowered
		// to the max if above it, and is never raised here.
		if (hpDelta > 0)
		{
			saveManager.AdjustTowerHP(hpDelta);
		}
		else if (saveManager.GetTowerHP() > saveManager.GetMaxTowerHP())
		{
			// With max 45 after a loss and current 48, the adjustment is -3, leaving 45.
			int amount = saveManager.GetMaxTowerHP() - saveManager.GetTowerHP();
			saveManager.AdjustTowerHP(amount);
		}
	}

	private CharacterState GetPyreHeart(ICoreGameManagers coreGameManagers)
	{
		return GameObjectUtil.OrNull<PyreRoomState>(coreGameManagers.GetRoomManager().GetPyreRoom())?.GetPyreHeart();
	}
}
