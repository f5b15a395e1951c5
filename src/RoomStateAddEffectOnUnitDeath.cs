/*
 * Room modifier that runs a fixed list of card effects in a character's room when that character
 * dies. It can be limited to characters that pass every filter of the configured card upgrade, and
 * it never fires for the Pyre Heart. Initialize builds the effect states and filters once from the
 * RoomModifierData. ApplyCharacterTriggerModification is then called for each character trigger
 * and returns at once for any trigger other than OnDeath.
 */
using System.Collections;
using System.Collections.Generic;

public sealed class RoomStateAddEffectOnUnitDeath : RoomStateModifierBase, IRoomStateOnCharacterTriggerModifier
{
    List<CardEffectState> _effects = new List<CardEffectState>();
    CardUpgradeData upgradeData;
    /// <summary>
    /// Stays null when no upgrade is configured, which turns filtering off.
    /// </summary>
    List<CardUpgradeMaskData> filters;
    
    public override void Initialize(RoomModifierData roomModifierData, SaveManager saveManager)
    {
        base.Initialize(roomModifierData, saveManager);
        
        upgradeData = roomModifierData.GetParamCardUpgradeData();
        if (upgradeData != null)
        {
            filters = upgradeData.GetFilters();
        }
        
        var effectsForThisData = roomModifierData.GetParamCardEffectData();
        foreach (var effectData in effectsForThisData)
        {
            var cardEffectState = new CardEffectState();
            cardEffectState.Setup(effectData, null);
            _effects.Add(cardEffectState);
        }
    }
    
    public IEnumerator ApplyCharacterTriggerModification(CharacterTriggerData.Trigger trigger, CharacterState affectedCharacter, CharacterState.FireTriggersData fireTriggersData, ICoreGameManagers coreGameManagers)
    {
        // Dont trigger on Pyre Heart or if not at death
        if (affectedCharacter.IsPyreHeart())
        {
            yield break;
        }
        
        if (trigger != CharacterTriggerData.Trigger.OnDeath)
        {
            yield break;
        }

        // If we have a filter, check if the dying character passes
        if (filters != null)
        {
            var relicManager = coreGameManagers.GetRelicManager();
            // Filters act as an AND: the first one the character fails stops the effects.
            foreach (var filter in filters)
            {
                if (!filter.FilterCharacter(affectedCharacter, relicManager))
                {
                    yield break;
                }
            }
        }
        
        var combatManager = coreGameManagers.GetCombatManager();
        // The room index comes from the dying character, so the effects land in the room where it
        // died.
        var currentFrozenRoomIndex = affectedCharacter.GetCurrentRoomIndex();
        yield return combatManager.ApplyEffects(_effects, currentFrozenRoomIndex, null, false, null, affectedCharacter);
    }
}
