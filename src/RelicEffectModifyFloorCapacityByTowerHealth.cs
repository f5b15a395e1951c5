/*
 * Raises or lowers a floor's monster capacity while the pyre heart's health is at or below a
 * percentage, and undoes the change once health rises back above it. A flag records whether the
 * adjustment is in force. The start-of-turn test compares health with the threshold in the
 * direction the flag calls for. AdjustRoomCapacity applies the signed amount and flips the flag,
 * and start of battle clears a flag left set.
 */
using System.Collections;

public sealed class RelicEffectModifyFloorCapacityByTowerHealth : RelicEffectBase, ITurnPhaseStartOfPlayerTurnBeforeDrawRelicEffect, ITurnPhaseStartOfBattleRelicEffect
{
    private int adjustAmount = 0;
    private int floorIndex;
    private float towerHealthPercentage;
    /// <summary>
    /// True while the capacity change is applied; it decides both when to act and the sign of the
    /// amount.
    /// </summary>
    private bool isCapacityAdjusted = false;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions = new PropDescriptions();

        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Capacity Amount");
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2)] = new PropDescription("Floor Index");
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamFloat)] = new PropDescription("Pyre Health Percentage");
        return propDescriptions;
    }

    public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, srcRelicData, relicEffectData);
        floorIndex = relicEffectData.GetParamInt2();
        adjustAmount = relicEffectData.GetParamInt();
        towerHealthPercentage = relicEffectData.GetParamFloat();
    }

    public bool TestEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // A floor index with no room disables the effect for this turn.
        if (coreGameManagers.GetRoomManager().GetRoom(floorIndex) == null)
        {
            return false;
        }

        return ShouldAdjustCapacity(coreGameManagers.GetRoomManager().GetPyreRoom().GetPyreHeart());
    }

    public System.Collections.IEnumerator ApplyEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        yield return AdjustRoomCapacity(coreGameManagers);
    }

    public bool TestEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        return isCapacityAdjusted;
    }

    public IEnumerator ApplyEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        isCapacityAdjusted = false;
        yield break;
    }

    private bool ShouldAdjustCapacity(CharacterState pyreHeart)
    {
        int maxHealth = pyreHeart.GetMaxHP();
        float healthPercentageCheck = (float)pyreHeart.GetHP() / maxHealth * 100;
        // Example with max HP 100 and a threshold of 50: at 40 HP with no adjustment active it
        // returns true, so the change is applied. Once adjusted, it stays false until HP exceeds
        // 50, then returns true, so the change is undone.
        return (!isCapacityAdjusted && healthPercentageCheck <= towerHealthPercentage) || (isCapacityAdjusted && healthPercentageCheck > towerHealthPercentage);
    }

    private IEnumerator AdjustRoomCapacity(ICoreGameManagers coreGameManagers)
    {
        RoomState roomState = coreGameManagers.GetRoomManager().GetRoom(floorIndex);

        if (roomState == null)
        {
            yield break;
        }

        RoomUI roomUI = coreGameManagers.GetRoomManager().GetRoomUI();
        roomUI.DisableScrolling();

        yield return roomUI.SetSelectedRoom(roomState.GetRoomIndex(), false);
        // The sign is read before the flag flips at the end, so the first call adds the amount and
        // the next one subtracts it.
        yield return roomState.AdjustCapacity(Team.Type.Monsters, isCapacityAdjusted ? -adjustAmount : adjustAmount, true);
        NotifyRoomRelicTriggered(coreGameManagers);
        yield return CoreUtil.WaitForSecondsOrBreak(coreGameManagers.GetSaveManager().GetActiveTiming().CharacterTriggerPostFire);
        roomUI.EnableScrolling();

        NotifyRoomRelicTriggered(coreGameManagers);
        // The flag flips only after the full sequence, so the early exit for a missing room leaves
        // it unchanged.
        isCapacityAdjusted = !isCapacityAdjusted;
    }
}
