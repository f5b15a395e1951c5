/*
 * Drains the player's energy when it triggers. It first waits for the room UI to select the
 * character's current room. It then removes stacks plus one energy and shows a localized
 * notification carrying that number.
 */
using System.Collections;

[SearchWindowPath("Core")]
public sealed class StatusEffectScorchState : StatusEffectState
{
    public const string StatusId = "scorch";

    protected override IEnumerator OnTriggered(InputTriggerParams inputTriggerParams,
        OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
    {
        yield return coreGameManagers.GetRoomManager().GetRoomUI().SetSelectedRoom(inputTriggerParams.associatedCharacter.GetCurrentRoomIndex());
        var scorchStacks = inputTriggerParams.associatedCharacter.GetStatusEffectStacks(GetStatusId());
        // With 2 stacks, 3 energy is removed and the notification shows 3.
        scorchStacks++;
        coreGameManagers.GetPlayerManager().RemoveEnergy(scorchStacks);

        inputTriggerParams.associatedCharacter.ShowNotification(
            string.Format("StatusEffectScorchState_Activated".Localize(), scorchStacks),
            PopupNotificationUI.Source.General);
    }
}
