/*
 * On each moon phase change, applies an upgrade to every matching unit on the board and counts how
 * many it gave each unit; at the end of combat, it removes that many again from each matching unit
 * and clears the counts. The counts in countAddedPerCharacter let repeated phase changes stack
 * copies that are all later undone. After each pass, the selected room's modifiers are refreshed.
 * Both test hooks refuse to run when no upgrade data is set. Units that enter play get nothing
 * until the next phase change.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public sealed class RelicEffectAddUnitUpgradeTillEndCombatOnMooncycle : RelicEffectBase, IMoonPhaseRelicEffect, ITurnPhaseEndOfCombatRelicEffect
{
    private Team.Type targetTeam = Team.Type.Heroes | Team.Type.Monsters;
    private SubtypeData characterSubtype = SubtypeData.None;
    private CardUpgradeData cardUpgradeData;
    private CardUpgradeState upgradeState = new CardUpgradeState();
    /// <summary>
    /// Never changed in this class, so the room-selection and notification branches in
    /// ApplyEffectMoonPhase are skipped.
    /// </summary>
    private bool doNotAnimateCamera = true;
    private bool requireEquipment;
    
    // Internal state tracking.
    private Dictionary<CharacterState, int> countAddedPerCharacter = new Dictionary<CharacterState, int>();

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {            
        var paramList = new PropDescriptions();
        paramList[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam)] = new PropDescription("Target Team");
        paramList[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacterSubtype)] = new PropDescription("Required Subtype");
        paramList[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardUpgradeData)] = new PropDescription("Upgrade to Apply");
        paramList[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool)] = new PropDescription("Require Equipment?");

        return paramList;
    }
    
    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        
        // A None team setting falls back to both teams.
        targetTeam = relicEffectData.GetParamSourceTeam() != Team.Type.None
            ? relicEffectData.GetParamSourceTeam()
            : Team.Type.Heroes | Team.Type.Monsters;
        characterSubtype = relicEffectData.GetParamCharacterSubtype();
        requireEquipment = relicEffectData.GetParamBool();
        cardUpgradeData = relicEffectData.GetParamCardUpgradeData();
        // Set up once; the same upgrade state is applied at each phase change and removed at the
        // end of combat.
        upgradeState.Setup(cardUpgradeData);
    }
    
    public override IEnumerator OnCharacterAdded(CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers)
    {
        // Nothing is added on entry; a new unit is upgraded only at a later phase change.
        return base.OnCharacterAdded(character, fromCard, coreGameManagers);
    }

    public bool TestEffectMoonPhase(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Without upgrade data, the phase effect does not run.
        if (cardUpgradeData == null) return false;
        
        return true;
    }
    
    public IEnumerator ApplyEffectMoonPhase(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        RoomManager roomManager = coreGameManagers.GetRoomManager();
        RelicManager relicManager = coreGameManagers.GetRelicManager();
        SaveManager saveManager = coreGameManagers.GetSaveManager();
        
        targets.Clear();
        // Unlike the end-of-combat query, this one does not set ignoreDead.
        TargetHelper.CollectTargets(new TargetHelper.CollectTargetsData(){ targetTeamType = targetTeam, targetMode = TargetMode.Tower, targetSubtype = characterSubtype, targetModeHealthFilter = CardEffectData.HealthFilter.Both, mustHaveEquipment = requireEquipment, ignorePyre = true }, coreGameManagers, ref targets);

        foreach (CharacterState character in targets)
        {
            if (!doNotAnimateCamera)
            {
                var roomIndex = character.GetCurrentRoomIndex();
                yield return roomManager.GetRoomUI().SetSelectedRoom(roomIndex);
            }

            // Counted for each unit, so a unit upgraded at 2 phase changes has 2 copies removed
            // at the end of combat.
            int addedSoFar;
            // A unit not yet in the map reads 0, so its first upgrade is recorded as 1.
            countAddedPerCharacter.TryGetValue(character, out addedSoFar);
            // The count is raised before the upgrade is applied.
            countAddedPerCharacter[character] = addedSoFar + 1;
            yield return character.ApplyCardUpgrade(upgradeState);

            if (!doNotAnimateCamera)
            {
                NotifyRelicTriggered(relicManager, character);
                yield return CoreUtil.WaitForSecondsOrBreak(saveManager.GetActiveTiming().RelicEffectPostFire);
            }
        }

        // Update room modifications
        RoomState roomState = roomManager.GetRoom(roomManager.GetSelectedRoom());
        // Selected-room modifiers are refreshed after all units are upgraded; a null room is
        // skipped.
        if (roomState != null)
        {
            roomState.UpdateRoomSelectedRoomStateModifiers(true, coreGameManagers);
        }
    }
    
    public bool TestEffectEndOfCombat(EndOfTurnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Without upgrade data, there is nothing to remove at the end of combat.
        if (cardUpgradeData == null) return false;
        
        return true;
    }
    
    /// <summary>
    /// Every matching unit has removed only the copies it received.
    /// </summary>
    public IEnumerator ApplyEffectEndOfCombat(EndOfTurnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        RoomManager roomManager = coreGameManagers.GetRoomManager();
        
        targets.Clear();
        // Same filters as the phase-change query, plus ignoreDead.
        TargetHelper.CollectTargets(new TargetHelper.CollectTargetsData(){ targetTeamType = targetTeam, targetMode = TargetMode.Tower, targetSubtype = characterSubtype, targetModeHealthFilter = CardEffectData.HealthFilter.Both, mustHaveEquipment = requireEquipment, ignorePyre = true, ignoreDead = true }, coreGameManagers, ref targets);

        foreach (CharacterState character in targets)
        {
            int addedToCharacter;
            // A unit with no recorded count reads 0, so nothing is removed from it.
            countAddedPerCharacter.TryGetValue(character, out addedToCharacter);
            // A count of 2 removes two copies, one await each.
            for (int i = 0; i < addedToCharacter; ++i)
            {
                yield return character.RemoveCardUpgrade(upgradeState);
            }
        }
        
        // Update room modifications
        RoomState roomState = roomManager.GetRoom(roomManager.GetSelectedRoom());
        if (roomState != null)
        {
            // Refreshes the selected room's modifiers once all removals are done.
            roomState.UpdateRoomSelectedRoomStateModifiers(true, coreGameManagers);
        }
        
        // Cleared after the removals, so the next combat's counts start from zero.
        countAddedPerCharacter.Clear();
    }

    private List<CharacterState> targets = new List<CharacterState>();
}
