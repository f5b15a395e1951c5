/*
 * Room modifier that, after combat, plays its triggered VFX and then applies the configured card
 * effects in its room. The effect states are built once in Initialize from the RoomModifierData
 * card effects and reused on every call. It reports that it cannot apply in preview mode.
 */
using System.Collections;
using System.Collections.Generic;

public sealed class RoomStateAddEffectPostCombatModifier : RoomStateModifierBase, IRoomStatePostCombatModifier
{
    List<CardEffectState> _effects = new List<CardEffectState>();
    
    public override void Initialize(RoomModifierData roomModifierData, SaveManager saveManager)
    {
        base.Initialize(roomModifierData, saveManager);
        
        var effectsForThisData = roomModifierData.GetParamCardEffectData();
        foreach (var effectData in effectsForThisData)
        {
            var cardEffectState = new CardEffectState();
            cardEffectState.Setup(effectData, null);
            _effects.Add(cardEffectState);
        }
    }

    public bool CanApplyInPreviewMode => false;

    public IEnumerator PostCombat(RoomState room, ICoreGameManagers coreGameManagers)
    {
        var combatManager = coreGameManagers.GetCombatManager();
        // The VFX coroutine is yielded first, so the effects only start once it has finished.
        yield return ShowTriggeredVFX(room, coreGameManagers);
        yield return combatManager.ApplyEffects(_effects, room.GetRoomIndex(), null);
    }
}
