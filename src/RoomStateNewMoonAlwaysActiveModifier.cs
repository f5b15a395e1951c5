/*
 * Supplies a moon phase override mask and replays a support card. Initialize fixes the mask at 1
 * and, when the data names a card, builds one card state. That card is then queued as a combat
 * effect each time room selection or a spawn point changes.
 */
using UnityEngine;

public class RoomStateNewMoonAlwaysActiveModifier : RoomStateModifierBase, IRoomStateMoonPhaseOverrideModifier, IRoomStateModifier, ILocalizationParamInt, ILocalizationParameterContext, IRoomStateRoomSelectedModifier, IRoomStateSpawnPointsChangedModifier
{
	private int additionalMoonPhaseMask;

	private CardData supportCardData;

	private CardState supportCardState;

	public int AdditionalPhaseMask => additionalMoonPhaseMask;

	public bool CanApplyInPreviewMode => false;

	public override void Initialize(RoomModifierData setRoomModifierData, SaveManager saveManager)
	{
		base.Initialize(setRoomModifierData, saveManager);
		additionalMoonPhaseMask = 1;
		supportCardData = setRoomModifierData.GetParamCardData();
		if (supportCardData != null)
		{
			supportCardState = new CardState();
			supportCardState.Setup(supportCardData, saveManager);
		}
	}

	public void RoomSelectionChanged(bool roomSelected, ICoreGameManagers coreGameManagers)
	{
		// This queues on selection and deselection alike, since roomSelected is not checked.
		PlaySupportCard(coreGameManagers);
	}

	public void SpawnPointChanged(CharacterState characterState, SpawnPoint prevPoint, SpawnPoint newPoint, ICoreGameManagers coreGameManagers)
	{
		PlaySupportCard(coreGameManagers);
	}

	private void PlaySupportCard(ICoreGameManagers coreGameManagers)
	{
		// Without a support card in the data, nothing is queued.
		if (supportCardState != null)
		{
			coreGameManagers.GetCombatManager().QueueEffect(supportCardState, -1, null, null, false, null, null, null, null, null);
		}
	}
}
