/*
 * Validates and lists character targets for a card being played into a room. GetTargetsFromRoom
 * asks the combat manager for targetable characters and keeps those standing in the given room
 * that are not the pyre heart. It wraps them and sorts them left to right by world x.
 * GetKeyboardDefaultTargetIndex relies on that order, with non-hero targets before heroes, to pick
 * the default keyboard target. IsValidTarget repeats the same character query for a pointed spawn
 * point, and the highlight methods turn on outlines for targets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public sealed class CharacterTargetValidator : TargetValidator
{
    /// <summary>
    /// Reused scratch list refilled by each query; results from one call are cleared at the start
    /// of the next.
    /// </summary>
    private List<CharacterState> characters = new List<CharacterState>();

    public CharacterTargetValidator(CommonSelectionBehavior selectionBehaviour) : base(selectionBehaviour)
    {
    }

    public override void GetTargetsFromRoom(List<TargetWrapper> targets, RoomState room, CombatManager combatManager, HeroManager heroManager, MonsterManager monsterManager, RoomTargetingUI targetingUI)
    {
        targets.Clear();

        // Targets are cleared first, so an early return leaves an empty list.
        if (activeCard == null || room == null || !IsValidTargetRoom(room.GetRoomIndex()))
            return;

        characters.Clear();
        combatManager.GetTargetCharacters(characters, activeCard, room, characterCastingAbility);

        // Walks backward so RemoveAt does not shift entries still to be checked.
        for (int i = characters.Count - 1; i >= 0; --i)
        {
            if (characters[i].GetCurrentRoom() != room || characters[i].IsPyreHeart())
                characters.RemoveAt(i);
        }

        foreach (CharacterState character in characters)
        {
            TargetWrapper wrapper = new TargetWrapper();
            wrapper.SetParamCharacterState(character);
            targets.Add(wrapper);
        }

        // sort by horizontal position
        targets.Sort((targetA, targetB) => targetA.GetTargetWorldPosition().x.CompareTo(targetB.GetTargetWorldPosition().x));
    }

    public override int GetKeyboardDefaultTargetIndex(List<TargetWrapper> targets)
    {
        // Counts the non-hero targets before the first hero. For example, [monster, monster, hero]
        // gives 2, so FrontFriendly returns 1, FrontEnemy 2, BackFriendly 0 and BackEnemy 2.
        int firstHeroIndex = 0;
        foreach (var target in targets)
        {
            if (target.GetParamCharacterState().GetTeamType() == Team.Type.Heroes)
                break;
            ++firstHeroIndex;
        }
        bool heroesAreTargeted = firstHeroIndex > 0;
        bool monstersAreTargeted = firstHeroIndex < targets.Count;

        // Reachable only with an empty list.
        if (!heroesAreTargeted && !monstersAreTargeted)
        {
            return -1; // invalid, should never happen
        }

        CardInitialKeyboardTarget initialTarget = activeCard.GetInitialKeyboardTarget();
        switch (initialTarget)
        {
            // Unknown values fall back to the front-friendly choice.
            default:
            case CardInitialKeyboardTarget.FrontFriendly:
                return heroesAreTargeted ? firstHeroIndex - 1 : firstHeroIndex;
            case CardInitialKeyboardTarget.FrontEnemy:
                return monstersAreTargeted ? heroesAreTargeted ? firstHeroIndex : 0 : firstHeroIndex - 1;
            case CardInitialKeyboardTarget.BackFriendly:
                return heroesAreTargeted ? 0 : firstHeroIndex;
            case CardInitialKeyboardTarget.BackEnemy:
                return monstersAreTargeted ? targets.Count - 1 : firstHeroIndex - 1;
        }
    }

    public override void HighlightDropTarget(RoomTargetingUI targetingUI, SelectionStyle highlightColor, SpawnPointUI spawnPointUITarget, RoomState selectedRoom)
    {
        if (spawnPointUITarget != null && spawnPointUITarget.GetParentSpawnPoint() != null)
        {
            CharacterState characterState = spawnPointUITarget.GetParentSpawnPoint().GetCharacterState();
            if (characterState != null)
            {
                CharacterUI characterUI = characterState.GetCharacterUI();
                if (characterUI != null)
                {
                    characterUI.SetHighlightVisible(true, highlightColor);
                }
            }
        }
    }

    public override void HighlightPossibleTargets(RoomTargetingUI targetingUI, SelectionStyle highlightColor, List<TargetWrapper> spawnPointTargets, RoomState selectedRoom)
    {
        if (spawnPointTargets == null || selectedRoom == null)
            return;

        foreach (TargetWrapper targetWrapper in spawnPointTargets)
        {
            CharacterState characterState = targetWrapper.GetParamCharacterState();
            if (characterState != null && characterState.GetCharacterUI() != null)
            {
                characterState.GetCharacterUI().SetHighlightVisible(true, highlightColor);
            }
        }
    }

    public override bool IsValidTarget(CombatManager combatManager, MonsterManager monsterManager, RelicManager relicManager, RoomState selectedRoom, SpawnPointUI selectedSpawnPointUI, bool roomInFocus, Func<CharacterState, bool> characterValidator = null)
    {
        if (activeCard == null || selectedSpawnPointUI == null || selectedRoom == null || !selectedRoom.IsRoomEnabled())
            return false;

        SpawnPoint selectedSpawnPoint = selectedSpawnPointUI.GetParentSpawnPoint();
        if (selectedSpawnPoint == null)
            return false;

        CardState card = activeCard;

        Team.Type targetedTeam = card.GetTargetedTeamType();

        // Checks the card's targeted-team flags against the side of the room the spawn point
        // belongs to.
        bool teamIsValid = ((targetedTeam & Team.Type.Heroes) != 0 && selectedRoom.IsHeroPoint(selectedSpawnPoint)) ||
            ((targetedTeam & Team.Type.Monsters) != 0 && selectedRoom.IsMonsterPoint(selectedSpawnPoint));

        bool isSpawnerCard = IsSpawnerCard();

        characters.Clear();
        combatManager.GetTargetCharacters(characters, card, selectedRoom, characterCastingAbility);
        CharacterState foundCharacter = selectedSpawnPoint.GetCharacterState();
        // The character on the spot must be in the card's target set and must not be the pyre
        // heart; an empty spot fails.
        bool targetableCharacterOnSpawnPoint = foundCharacter != null && characters.Contains(foundCharacter) && !foundCharacter.IsPyreHeart();

        bool targetedByRoomTargeting = IsValidTargetRoom(selectedRoom.GetRoomIndex());

        // A missing custom validator counts as passing.
        bool characterCustomValidator = characterValidator?.Invoke(foundCharacter) ?? true;

        // Spawner cards are never valid targets for character targeting here.
        return !isSpawnerCard
            && teamIsValid
            && targetableCharacterOnSpawnPoint
            && targetedByRoomTargeting
            && characterCustomValidator;
    }
}
