/*
 * Keeps one RoomStateConduitModifier per status instance, whose MagicPower tracks the character's
 * total conduit stacks. OnStacksAdded lazily creates and attaches the modifier. Both stack hooks
 * clear its tracking, update the power and reapply tracking, in that order. Preview copies get
 * their own modifier, which is swapped into the copied character's modifier list.
 */
using System.Collections.Generic;
using LansaLix.Logging;

[SearchWindowPath(nameof(StatusEffectCategories.Core))]
public class StatusEffectConduitState : StatusEffectState {
	public const string StatusId = "conduit";

	/// <summary>
	/// Null until stacks are first added in the matching preview state; OnStacksRemoved does
	/// nothing while it is null.
	/// </summary>
	RoomStateConduitModifier conduitModifier;
	CardUpgradeData cardUpgradeData;

	protected override void CopyStateForPreviewInternal(StatusEffectState dest, List<IRoomStateModifier> characterRoomStateModifiers) {
		Log.Assert(dest.GetType() == GetType(), LogGroups.Gameplay, "");
		if (dest is not StatusEffectConduitState destState) {
			return;
		}

		destState.conduitModifier = conduitModifier?.CopyForPreview();
		destState.cardUpgradeData = cardUpgradeData;
		// The copy replaces the live modifier at the same index, so the preview character's list
		// does not point at the live one.
		int index = conduitModifier != null ? characterRoomStateModifiers.IndexOf(conduitModifier) : -1;
		if (index >= 0) {
			characterRoomStateModifiers[index] = destState.conduitModifier;
		}
	}

	public override void OnStacksAdded(CharacterState character, int numStacksAdded, CharacterState.AddStatusEffectParams addStatusEffectParams, ICoreGameManagers coreGameManagers) {
		// A preview copy reacts only when the save manager is in preview mode, and a live state
		// only when it is not.
		if (coreGameManagers.GetSaveManager().PreviewMode != IsPreviewModeCopy()) {
			// only apply if we're in the right loading state based on preview mode
			return;
		}

		if (conduitModifier == null) {
			// The modifier is built from empty RoomModifierData and given the balance data's
			// conduit upgrade.
			RoomModifierData data = new RoomModifierData();
			conduitModifier = new RoomStateConduitModifier();
			conduitModifier.Initialize(data, coreGameManagers.GetSaveManager());
			conduitModifier.IsPreviewModeCopy = IsPreviewModeCopy();
			cardUpgradeData = coreGameManagers.GetAllGameData().GetBalanceData().GetConduitUpgradeData();
			conduitModifier.CardUpgradeData = cardUpgradeData;
			character.AddNewCharacterRoomModifierState(conduitModifier);
		}

		if (conduitModifier == null) {
			return;
		}

		conduitModifier.ClearTracking(coreGameManagers);
		// MagicPower comes from the full stack count, not numStacksAdded, and tracking is cleared
		// before the change and reapplied after it.
		conduitModifier.MagicPower = (GetAssociatedCharacter().GetStatusEffectStacks(StatusId));
		conduitModifier.ReapplyTracking(coreGameManagers);

		RoomManager roomManager = coreGameManagers.GetRoomManager();
		RoomState currentRoom = character.GetCurrentRoom();
		// The room's selected-room modifiers are refreshed with whether the character's room is
		// the currently selected one.
		bool isSelectedRoom = roomManager.CurrentSelectedRoom == currentRoom.GetRoomIndex();
		currentRoom.UpdateRoomSelectedRoomStateModifiers(isSelectedRoom,coreGameManagers);
	}

	public override void OnStacksRemoved(CharacterState character, int numStacksRemoved, ICoreGameManagers coreGameManagers) {
		if (conduitModifier == null) {
			return;
		}

		// Removal has no preview check and no room refresh; it only recomputes MagicPower from the
		// stacks left.
		conduitModifier.ClearTracking(coreGameManagers);
		conduitModifier.MagicPower = (GetAssociatedCharacter().GetStatusEffectStacks(StatusId));
		conduitModifier.ReapplyTracking(coreGameManagers);
	}
}
