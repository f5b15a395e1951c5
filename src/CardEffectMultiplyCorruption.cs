/*
 * Multiplies the corruption of the selected room by the integer parameter and hands the result to
 * the room's adjustment coroutine. The room's maximum corruption is passed along with it.
 * TestEffect always passes, so when no room is selected the effect does nothing.
 */
using System.Collections;

[SearchWindowPath("Corruption")]
public sealed class CardEffectMultiplyCorruption : CardEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            {CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), new PropDescription("Multiplier")},
        };
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        return true;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        var room = cardEffectParams.GetSelectedRoom(coreGameManagers.GetRoomManager());
        if (room != null)
        {
            var adjustAmount = 0;
            var multiplyValue = cardEffectState.GetParamInt();
            // This product is the amount passed to AdjustCorruption: 5 corruption with a
            // multiplier of 2 gives 10.
            adjustAmount = room.GetCurrentCorruption() * multiplyValue;
            yield return room.AdjustCorruption(coreGameManagers.GetCombatManager(), coreGameManagers.GetRelicManager(), adjustAmount, room.GetMaxCorruption());
        }
    }
}
