/// <summary>
/// Adds a configured amount to the count of one trigger: Initialize reads the trigger and paramInt
/// from the data, and GetTriggerCountModification returns that amount only for the matching
/// trigger, otherwise 0.
/// </summary>
public class RoomStateModifyTriggerCount : RoomStateModifierBase, IRoomStateTriggerCountModifier, IRoomStateModifier, ILocalizationParamInt, ILocalizationParameterContext
{
	private CharacterTriggerData.Trigger trigger;

	private int triggerCountModification;

	public int GetTriggerCountModification(CharacterTriggerData.Trigger testTrigger)
	{
		if (testTrigger == trigger)
		{
			return triggerCountModification;
		}
		return 0;
	}

	public override void Initialize(RoomModifierData setRoomModifierData, SaveManager saveManager)
	{
		base.Initialize(setRoomModifierData, saveManager);
		trigger = setRoomModifierData.GetParamTrigger();
		triggerCountModification = setRoomModifierData.GetParamInt();
	}
}
