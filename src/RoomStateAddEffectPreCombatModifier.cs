/*
 * Room modifier that, before combat, plays its triggered VFX and then applies the configured card
 * effects in its room. Initialize turns each card effect in the RoomModifierData into a
 * CardEffectState once, and PreCombat reuses that list each time. It reports that it cannot apply
 * in preview mode.
 */
using System.Collections;
using System.Collections.Generic;

public sealed class RoomStateAddEffectPreCombatModifier : RoomStateModifierBase, IRoomStatePreCombatModifier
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

    public IEnumerator PreCombat(RoomState room, ICoreGameManagers coreGameManagers)
    {
        var combatManager = coreGameManagers.GetCombatManager();
        // Yielding the VFX first keeps the visual ahead of the effects it announces.
        yield return ShowTriggeredVFX(room, coreGameManagers);
        yield return combatManager.ApplyEffects(_effects, room.GetRoomIndex(), null);
    }
}
