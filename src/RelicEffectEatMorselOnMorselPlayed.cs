/*
 * Relic effect that, whenever a character is added, runs the combat manager's feeder rules for the
 * monster team in that character's room, passing this relic's state and waiting for them to
 * finish.
 */
using System.Collections;
using System.Collections.Generic;

[RelicEffectAttribute(typeof(RelicEffectEatMorselOnMorselPlayed))]
public sealed class RelicEffectEatMorselOnMorselPlayed : RelicEffectBase
{
    /// <summary>
    /// Lets this effect also run in preview mode.
    /// </summary>
    public override bool CanApplyInPreviewMode
    {
        get { return true; }
    }

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }

    public override IEnumerator OnCharacterAdded(CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers)
    {
        RoomState roomState = coreGameManagers.GetRoomManager().GetRoom(character.GetCurrentRoomIndex());
        yield return coreGameManagers.GetCombatManager().DoFeederRules(roomState, Team.Type.Monsters, _srcRelicState);
    }
}
