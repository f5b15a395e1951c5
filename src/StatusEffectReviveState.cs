/*
 * When triggered, shows the localized revive notification on the attacked character and spawns a
 * new monster from its source data at its own spawn point. The spawn uses the SelectedSlot mode
 * and the room of the spawn point's owner. The coroutine waits for the monster manager to finish
 * creating the monster.
 */
using System.Collections;
using LansaLix;
using LansaLix.Loading;

public sealed class StatusEffectReviveState : StatusEffectState
{
    public const string StatusId = "revive";
    
    protected override IEnumerator OnTriggered(InputTriggerParams inputTriggerParams,
        OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
    {
        var attacked = inputTriggerParams.attacked;
        var sourceData = attacked.GetSourceCharacterData();
        var sourceSpawnPoint = attacked.GetSpawnPoint();
        // Falls back to -1 when no room owner is found.
        var roomIndex = GameObjectUtil.OrNull(sourceSpawnPoint.GetRoomOwner())?.GetRoomIndex() ?? -1;
        var spawnMode = SpawnMode.SelectedSlot;
        attacked.ShowNotification(StatusEffectManager.GetLocalizedName(StatusId), PopupNotificationUI.Source.General);
        yield return coreGameManagers.GetMonsterManager().CreateMonsterState(sourceData, null, roomIndex, null, spawnMode, sourceSpawnPoint);
    }
}
