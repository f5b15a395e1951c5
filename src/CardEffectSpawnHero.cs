/*
 * Spawns a hero into the selected room. The hero is drawn at random from a pool when one is
 * configured, otherwise taken from the single character parameter. TestEffect requires that one of
 * the two is set and that the room has an empty hero point. ApplyEffect spawns the hero and then
 * tells the room manager that unit order may have changed.
 */
using UnityEngine;

[SearchWindowPath("Units")]
public sealed class CardEffectSpawnHero : CardEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCharacterData), new PropDescription("Hero To Spawn", "") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCharacterDataPool), new PropDescription("Hero To Spawn Pool", "") }
        };
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        var pool = cardEffectState.GetParamCharacterDataPool();
        // Fails when the pool is null or empty and no single hero is set.
        if ((pool?.Count ?? 0) == 0 && cardEffectState.GetParamCharacterData() == null)
        {
            return false;
        }

        var room = cardEffectParams.GetSelectedRoom(coreGameManagers.GetRoomManager());
        return room != null && room.GetFirstEmptyHeroPoint() != null;
    }

    public override System.Collections.IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        var pool = cardEffectState.GetParamCharacterDataPool();
        // A non-empty pool always wins over the single hero. The pick uses the Battle RNG even in
        // preview.
        var characterData = (pool?.Count ?? 0) > 0 ? pool.RandomElement(RngId.Battle) : cardEffectState.GetParamCharacterData();

        if (characterData == null)
        {
            yield break;
        }

        CharacterState summonedCharacterState = null;
        // The preview flag makes the spawned unit a preview-state unit. The spawned state is
        // captured through the callback.
        yield return coreGameManagers.GetHeroManager().SpawnHeroInRoom(characterData, cardEffectParams.selectedRoom, onCharacterSpawned: spawned => summonedCharacterState = spawned, createInPreviewState: coreGameManagers.GetSaveManager().PreviewMode);
        // Runs only after the spawn coroutine finishes.
        yield return coreGameManagers.GetRoomManager().HandleRoomUnitOrderPossiblyChanged();
    }
}
