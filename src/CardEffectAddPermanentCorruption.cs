/*
 * Raises the selected room's permanent corruption by ParamInt and lifts its current corruption by
 * the same amount, passing the room's maximum along.
 */
using System.Collections;

[SearchWindowPath("Corruption")]
public sealed class CardEffectAddPermanentCorruption : CardEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), new PropDescription("Corruption Amount") }
        };
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Always applicable; without a selected room, ApplyEffect simply does nothing.
        return true;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams,
                                            ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        RoomState roomState = cardEffectParams.GetSelectedRoom(coreGameManagers.GetRoomManager());
        if (roomState != null)
        {
            int corruptionAmount = cardEffectState.GetParamInt();

            int permanentCorruption = roomState.GetPermanentCorruption();
            // For example, permanent 2, current 5 and an amount of 3 give permanent 5 and a
            // requested current of 8; a negative amount lowers both.
            roomState.SetPermanentCorruption(permanentCorruption + corruptionAmount);
            // Current corruption rises by the same amount as the permanent increase.
            yield return roomState.AdjustCorruption(coreGameManagers.GetCombatManager(), coreGameManagers.GetRelicManager(), roomState.GetCurrentCorruption() + corruptionAmount, roomState.GetMaxCorruption(), false);
        }
    }
}
