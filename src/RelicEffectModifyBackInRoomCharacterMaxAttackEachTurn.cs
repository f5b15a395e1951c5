/*
 * At end of turn, buffs the attack of one monster in the turn's room, and it can also run in
 * preview mode. CollectTargets fills a reused list with that room's Monsters-team characters,
 * minus the pyre heart. The test passes when the list is non-empty. The apply step rebuilds the
 * list, takes its last entry, selects that unit's room in the UI, then buffs and notifies between
 * the pre-fire and post-fire timing yields.
 */
using System.Collections;
using System.Collections.Generic;
using I2.Loc;

public sealed class RelicEffectModifyBackInRoomCharacterMaxAttackEachTurn : RelicEffectBase, ITurnPhaseEndOfTurnRelicEffect, IRelicEffect
{
    /// <summary>
    /// Shared between the test and the apply step, and cleared at the start of each collection.
    /// </summary>
    private List<CharacterState> roomCharacters = new List<CharacterState>();

    private int attackAmount;

    public override bool CanApplyInPreviewMode => true;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Attack Modifier")
        };
    }

    private void CollectTargets(EndOfTurnRelicEffectParams relicEffectParams)
    {
        roomCharacters.Clear();
        relicEffectParams.roomState.AddCharactersToList(roomCharacters, Team.Type.Monsters);
        // The loop walks backwards so that RemoveAt does not shift entries that have not been
        // checked yet.
        for (int num = roomCharacters.Count - 1; num >= 0; num--)
        {
            if (roomCharacters[num].IsPyreHeart())
            {
                roomCharacters.RemoveAt(num);
            }
        }
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        attackAmount = relicEffectData.GetParamInt();
    }

    public bool TestEffectEndOfTurn(EndOfTurnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        CollectTargets(relicEffectParams);
        return roomCharacters.Count > 0;
    }

    public IEnumerator ApplyEffectEndOfTurn(EndOfTurnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        SaveManager saveManager = coreGameManagers.GetSaveManager();
        RelicManager relicManager = coreGameManagers.GetRelicManager();
        RoomManager roomManager = coreGameManagers.GetRoomManager();
        // The list is rebuilt rather than reusing the one from the test, so it reflects the room
        // as it is when the effect applies.
        CollectTargets(relicEffectParams);
        // Relies on the test having found at least one target; an empty list would make this index
        // -1.
        CharacterState characterState = roomCharacters[roomCharacters.Count - 1];
        // The room is selected first so the buff and its timing play on the room the player is
        // viewing.
        yield return roomManager.GetRoomUI().SetSelectedRoom(characterState.GetCurrentRoomIndex(), fromPlayerInput: false);
        yield return TimingYieldIfNonCovenant(RelicEffectBase.TimingContext.PreFire, saveManager);
        // The buff lands between the two timing yields, so the pre-fire pause comes before the
        // stat change and the post-fire pause after the notification.
        characterState.BuffDamage(attackAmount, _srcRelicState);
        NotifyRelicTriggered(relicManager, characterState);
        yield return TimingYieldIfNonCovenant(RelicEffectBase.TimingContext.PostFire, saveManager);
    }

    public override string GetActivatedDescription()
    {
        return string.Format(_srcRelicState.GetRelicActivatedKey().Localize(), attackAmount);
    }
}
