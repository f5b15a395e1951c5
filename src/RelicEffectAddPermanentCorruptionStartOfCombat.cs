/*
 * At the start of a battle, moves the room view to one floor, adds a configured amount to that
 * room's permanent corruption, then raises its current corruption by the same amount. The amount
 * and floor are read once in Initialize. A zero amount is logged there and also makes the
 * start-of-battle test return false, so nothing is applied. Room scrolling is turned off before
 * the room is selected and turned back on only after the trigger notification and the post-fire
 * timing pause, so the player can't scroll away mid-sequence.
 */
using LansaLix;
using LansaLix.Logging;
using System.Collections;
using UnityEngine;

/// <summary>
/// At battle start, raises permanent corruption on one room and then raises current corruption by
/// the same amount.
/// </summary>
public sealed class RelicEffectAddPermanentCorruptionStartOfCombat : RelicEffectBase, ITurnPhaseStartOfBattleRelicEffect
{
    private int addPermanentAmount;
    private int floorIndex;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Add Permanent Amount"),
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamFloat)] = new PropDescription("Floor Index"),
        };
    }

    public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, srcRelicData, relicEffectData);
        this.addPermanentAmount = relicEffectData.GetParamInt();
        // The floor comes from the float parameter and the cast truncates toward zero, so a stored
        // 2.9 selects floor 2.
        this.floorIndex = (int)relicEffectData.GetParamFloat();
        
        if (addPermanentAmount == 0)
        {
            Log.Error(LogGroups.Gameplay, $"Corruption change from relic effect should be a non-zero value.");
        }
    }

    public bool TestEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // The apply step checks the same condition again, so a zero amount does nothing even if
        // the apply step runs without this test.
        return addPermanentAmount != 0;
    }

    public IEnumerator ApplyEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (addPermanentAmount != 0)
        {
            RoomManager roomManager = coreGameManagers.GetRoomManager();
            RoomState roomState = roomManager.GetRoom(floorIndex);
            RoomUI roomUI = roomManager.GetRoomUI();
            
            roomUI.DisableScrolling();
            // Waits for the view to finish moving to the affected room before any corruption value
            // changes.
            yield return roomUI.SetSelectedRoom(roomState.GetRoomIndex(), false);

            int permanentCorruption = roomState.GetPermanentCorruption();
            // Permanent corruption is written directly with no cap; only the current-corruption
            // step below is capped by the room maximum.
            roomState.SetPermanentCorruption(permanentCorruption + addPermanentAmount);

            // Current corruption goes up by addPermanentAmount, and is capped by max corruption.
            yield return roomState.AdjustCorruption(coreGameManagers.GetCombatManager(), coreGameManagers.GetRelicManager(), roomState.GetCurrentCorruption() + addPermanentAmount, roomState.GetMaxCorruption(),false);
            
            NotifyRoomRelicTriggered(coreGameManagers);
            yield return CoreUtil.WaitForSecondsOrBreak(coreGameManagers.GetSaveManager().GetActiveTiming().CharacterTriggerPostFire);
            roomUI.EnableScrolling();
        }
    }
}
