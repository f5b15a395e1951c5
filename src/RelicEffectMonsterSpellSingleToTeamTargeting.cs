/*
 * Makes a directly played single-target spell aimed at a monster repeat on each other monster in
 * that room. The pre-play hook copies the card and records the room's corruption before the cast.
 * The post-play hook then casts the copy at every teammate of the first targeted monster, skipping
 * untouchable ones, and clears the copy afterwards. Both hooks must run in that order for the same
 * card, because the copy and the recorded corruption are shared fields. If the pre-play hook did
 * not run, the post-play hook does nothing.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public sealed class RelicEffectMonsterSpellSingleToTeamTargeting : RelicEffectBase, IPreCardPlayedRelicEffect, IRelicEffect, ICardPlayedRelicEffect
{
    /// <summary>
    /// Placeholder effect that replaces position-changing effects in the copy. It targets monsters
    /// at the drop character, and one instance is reused for every replacement.
    /// </summary>
    private CardEffectState nullCardEffectState;
    /// <summary>
    /// Set by the pre-play hook and cleared after the repeats; null means there is nothing to
    /// repeat.
    /// </summary>
    private CardState cardStateSpellCastCopy;
    /// <summary>
    /// Corruption read before the original spell resolved, passed to AdjustCorruption before each
    /// repeated cast.
    /// </summary>
    private int roomCorruptionOnOriginalSpellCast;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }

    public override bool CanApplyInPreviewMode => true;
    public override bool CanShowNotifications => false;

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
	    base.Initialize(relicState, relicData, relicEffectData);

        nullCardEffectState = new CardEffectState();
        nullCardEffectState.Setup(new CardEffectData("CardEffectNULL", null, Team.Type.Monsters, null), null, null);
        nullCardEffectState.SetTargetMode(TargetMode.DropTargetCharacter);
        nullCardEffectState.SetTargetTeamType(Team.Type.Monsters);
    }

    public bool TestEffectOnPreCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        return IsCardOfInterest(relicEffectParams, coreGameManagers);
    }
    
    public void ApplyEffectOnPreCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        cardStateSpellCastCopy = GenerateCardStateCopy(relicEffectParams.cardState, coreGameManagers);

        // If the room is missing, the previously recorded corruption stays in the field.
        RoomState room = coreGameManagers.GetRoomManager().GetRoom(relicEffectParams.roomIndex);
        if (room != null)
        {
            roomCorruptionOnOriginalSpellCast = room.GetCurrentCorruption();
        }
    }

    public bool TestEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        return IsCardOfInterest(relicEffectParams, coreGameManagers);
    }

    public IEnumerator ApplyEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (cardStateSpellCastCopy == null)
        {
            yield break;
        }
        
        CombatManager combatManager = coreGameManagers.GetCombatManager();
        CardManager cardManager = coreGameManagers.GetCardManager();
        RelicManager relicManager = coreGameManagers.GetRelicManager();

        var roomIndex = relicEffectParams.roomIndex;
        // Read after the original cast, so the final adjustment passes the value the room had
        // before any repeats.
        var initialRoomCorruption = 0;
        
        var room = coreGameManagers.GetRoomManager().GetRoom(roomIndex);
        if (room != null)
        {
            initialRoomCorruption = room.GetCurrentCorruption();
        }
        
        using (LansaLix.GenericPools.GetList(out List<CharacterState> teammateTargets))
        {
            // Repeats happen only when the last targeted character was a monster and at least one
            // other targetable monster is in the room.
            if (TryGetTeamTargets(ref teammateTargets, relicEffectParams, coreGameManagers))
            {
                NotifyRelicTriggered(relicManager);
                foreach (CharacterState target in teammateTargets)
                {
                    if (room != null)
                    {
                        // Before every repeat, the room is handed the corruption recorded before
                        // the original cast rather than the current value.
                        yield return room.AdjustCorruption(combatManager, relicManager, roomCorruptionOnOriginalSpellCast, room.GetMaxCorruption());
                    }
                    
                    SpawnPoint point = target.GetSpawnPoint();
                    // The drop location is the teammate's spawn point. The copy's effects are
                    // tested first, and a teammate that fails the test is skipped without casting.
                    if (combatManager.TestEffects(cardStateSpellCastCopy.GetEffectStates(), roomIndex, cardStateSpellCastCopy, null, point, null, null, out CommonSelectionBehavior.SelectionError selectionError))
                    {
                        yield return combatManager.ApplyEffects(cardStateSpellCastCopy.GetEffectStates(), roomIndex, cardStateSpellCastCopy, fromPlayedCard: false, _srcRelicState, dropLocation: point);
                        // The copy's OnCast triggers fire at the same spawn point after its
                        // effects.
                        yield return combatManager.ApplyCardTriggers(CardTriggerType.OnCast, cardStateSpellCastCopy, false, -1, true, null, null, null, point, null);
                    }
                }
            }

            // Runs even when no teammates were found, passing the value read at the start of this
            // method.
            if (room != null)
            {
                yield return room.AdjustCorruption(combatManager, relicManager, initialRoomCorruption, room.GetMaxCorruption());
            }
            
            // Clears the copy and its recorded played cost so the next card starts fresh.
            ClearSpellCastParams(coreGameManagers);
        }
    }

    private bool IsCardOfInterest(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // A qualifying card is played directly, is a spell, is not an ability, and targets a team
        // that includes monsters.
        if (!relicEffectParams.fromDirectPlay)
        {
            return false;
        }
        
        CardState cardState = relicEffectParams.cardState;
        if (cardState.GetCardType() != CardType.Spell)
        {
            return false;
        }

        if (cardState.IsAnyAbility())
        {
            return false;
        }
        
        Team.Type targetedTeamType = cardState.GetTargetedTeamType();
        if (!targetedTeamType.HasFlag(Team.Type.Monsters))
        {
            return false;
        }

        // A spell whose only effects move units is rejected, because those effects become the
        // placeholder in the copy and the repeat would do nothing.
        if (cardState.HasCardEffect<ICardEffectChangesUnitPosition>())
        {
            bool hasNonPositionChangeEffect = false;
            foreach (CardEffectState effectState in cardState.GetEffectStates())
            {
                if (!(effectState.GetCardEffect() is ICardEffectChangesUnitPosition))
                {
                    hasNonPositionChangeEffect = true;
                }
            }
            
            if (!hasNonPositionChangeEffect)
            {
                return false;
            }
        }

        CardTargetMode targetMode = CardTargetMode.None;
        // Any effect that resolves to a single target qualifies the card, so a spell with one area
        // effect and one single-target effect passes.
        foreach (CardEffectState effectState in cardState.GetEffectStates())
        {
            if (effectState.GetTargetMode().GetResolvesToSingleTarget())
            {
                targetMode = CardTargetMode.SingleTarget;
            }
        }
        
        return targetMode == CardTargetMode.SingleTarget;
    }

    private CardState GenerateCardStateCopy(CardState cardState, ICoreGameManagers coreGameManagers)
    {
        SaveManager saveManager = coreGameManagers.GetSaveManager();
        AllGameData allGameData = coreGameManagers.GetAllGameData();
        CardStatistics cardStatistics = coreGameManagers.GetCardStatistics();
        CardState cardStateCopy  = CardManager.CopyCardState(cardState, saveManager, allGameData, cardStatistics);
        // Links the copy back to the played card.
        cardStateCopy.SetClonedFromParent(cardState);
        
        var effectStates = cardStateCopy.GetEffectStates();
        for (int i = 0; i < effectStates.Count; i++)
        {
            CardEffectState effectState = effectStates[i]; 
            ICardEffect cardEffect = effectState.GetCardEffect();
            // Non-random unit attacks are redirected to the drop target, which is each teammate's
            // spawn point during the repeats.
            if (cardEffect is CardEffectAttackWithUnit)
            {
                if (!effectState.GetTargetMode().GetIsRandomTargeting())
                {
                    effectState.SetTargetMode(TargetMode.DropTargetCharacter);
                }
            }
            else if (cardEffect is CardEffectSacrifice)
            {
                // A sacrifice effect with no target subtype takes its parameter subtype as the
                // target subtype.
                if (effectState.GetTargetCharacterSubtype().IsNone && !effectState.GetParamSubtype().IsNone)
                {
                    effectState.SetTargetCharacterSubtype(effectState.GetParamSubtype());
                }
            }
            else if (cardEffect is ICardEffectChangesUnitPosition)
            {
                // Position-changing effects are swapped for the placeholder rather than removed,
                // so the list length and indices stay stable during the loop.
                effectStates[i] = nullCardEffectState;
            }
        }
        
        // Remove any ICardEffectChangesUnitPosition from any upgrade states as well
        var temporaryUpgradeStates = cardStateCopy.GetTemporaryCardStateModifiers();
        var temporaryCardUpgrades = temporaryUpgradeStates.GetCardUpgrades();
        // The loop runs backwards so that removing an upgrade does not skip the one after it.
        for (int i = temporaryCardUpgrades.Count - 1; i >= 0; i--)
        {
            CardUpgradeState cardUpgradeState = temporaryCardUpgrades[i];
            if (cardUpgradeState.HasCardTriggerCardEffect<ICardEffectChangesUnitPosition>())
            {
                cardStateCopy.RemoveUpgrade(cardUpgradeState, temporaryUpgradeStates);
            }
        }
        
        var upgradeStates = cardStateCopy.GetCardStateModifiers();
        var cardUpgrades = upgradeStates.GetCardUpgrades();
        for (int i = cardUpgrades.Count - 1; i >= 0; i--)
        {
            CardUpgradeState cardUpgradeState = cardUpgrades[i];
            if (cardUpgradeState.HasCardTriggerCardEffect<ICardEffectChangesUnitPosition>())
            {
                cardStateCopy.RemoveUpgrade(cardUpgradeState, upgradeStates);
            }
        }

        // The copy's played cost is recorded as the original's unmodified played cost, and the
        // last played cost is carried over, so cost-based effects in the copy see the original's
        // cost.
        cardStatistics.UpdateCardPlayedCost(cardStateCopy, cardStatistics.GetCardPlayedCost(cardState, allowModifications: false));
        
        cardStateCopy.SetLastPlayedCost(cardState.GetLastPlayedCost());

        return cardStateCopy;
    }

    private void ClearSpellCastParams(ICoreGameManagers coreGameManagers)
    {
        if (cardStateSpellCastCopy != null)
        {
            // Removes the copy's played cost entry from card statistics.
            coreGameManagers.GetCardStatistics().ClearCardPlayedCost(cardStateSpellCastCopy);
        }
        cardStateSpellCastCopy = null;
    }

    private bool TryGetTeamTargets(ref List<CharacterState> teammateTargets, 
        CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Targets come from TargetHelper's last targeted characters, so the original cast must
        // have just set them.
        var targets = TargetHelper.LastTargetedCharacters;
        if (targets.Count == 0)
        {
            return false;
        }

        CharacterState firstTarget = targets[0];
        if (firstTarget == null)
        {
            return false;
        }

        if (firstTarget.GetTeamType() != Team.Type.Monsters)
        {
            return false;
        }

        // when an spell targets a monster, relic grabs all of its teammates
        RoomState room = coreGameManagers.GetRoomManager().GetRoom(relicEffectParams.roomIndex);
        if (room != null)
        {
            room.AddCharactersToList(teammateTargets, Team.Type.Monsters);
            // Untouchable monsters and the original target are removed. For example, a room with
            // three monsters, one of them untouchable, targeted at another monster yields a single
            // teammate.
            teammateTargets.RemoveAll((CharacterState t) => t.HasStatusEffect("untouchable"));
            
            if (firstTarget != null)
            {
                teammateTargets.Remove(firstTarget);
            }
        }

        return teammateTargets.Count > 0;
    }
}
