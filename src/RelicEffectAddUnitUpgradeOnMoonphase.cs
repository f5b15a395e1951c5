/*
 * Keeps a card upgrade on matching units while the current moon phase is one of a configured set,
 * and takes it off again when the phase leaves that set. Units that enter play during an active
 * phase are upgraded in OnCharacterAdded. Units already on the board are handled in
 * ApplyEffectMoonPhase on each phase change. The two paths share upgradeActive, which records
 * whether the phase matched at the last check; ApplyEffectMoonPhase uses it to add the upgrade
 * only when entering an active phase and to remove it only when leaving one. Matching units are
 * those of the target team and subtype, with equipment when that is required.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public sealed class RelicEffectAddUnitUpgradeOnMoonPhase : RelicEffectBase, IMoonPhaseRelicEffect
{
    /// <summary>
    /// Default of both teams; Initialize applies the same fallback when the setting is None.
    /// </summary>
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
    /// <summary>
    /// Bit mask of moon phases passed to CurrentMoonPhaseMatches.
    /// </summary>
    private int upgradeActivePhasesMask;

    // Internal state tracking.
    private bool upgradeActive = false;
    
    bool didAddUpgrade => upgradeActive;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {            
        var paramList = new PropDescriptions();
        paramList[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam)] = new PropDescription("Target Team");
        paramList[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacterSubtype)] = new PropDescription("Required Subtype");
        paramList[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardUpgradeData)] = new PropDescription("Upgrade to Apply");
        // The enum type lets the editor present this integer as a choice of moon phases.
        paramList[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2)] = new PropDescription("Active Moon Phases", "Phases when upgrade is applied.", typeof(PlayerManager.MoonPhase));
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
        upgradeActivePhasesMask = relicEffectData.GetParamInt2();
        cardUpgradeData = relicEffectData.GetParamCardUpgradeData();
        // Set up once; the same upgrade state is both applied and removed.
        upgradeState.Setup(cardUpgradeData);
    }
    
    public override IEnumerator OnCharacterAdded(CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers)
    {
        // Units entering play during an active phase get the upgrade at once, and mark it as
        // added so a later phase change does not apply it again.
        if (coreGameManagers.GetPlayerManager().CurrentMoonPhaseMatches(upgradeActivePhasesMask, PlayerManager.MoonPhaseModifierMode.Ignore, -1, coreGameManagers))
        {
            // Set even when this unit does not qualify, so ApplyEffectMoonPhase later treats the
            // upgrade as already given.
            upgradeActive = true;
            if (targetTeam.HasFlag(character.GetTeamType())
                && character.GetHasSubtype(characterSubtype)
                && (!requireEquipment || character.GetHasEquipment()))
            {
                // Waits for the upgrade to finish applying before the coroutine ends.
                yield return character.ApplyCardUpgrade(upgradeState);
            }
        }
    }
    
    public bool TestEffectMoonPhase(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        return true;
    }
    
    public IEnumerator ApplyEffectMoonPhase(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        RoomManager roomManager = coreGameManagers.GetRoomManager();
        RelicManager relicManager = coreGameManagers.GetRelicManager();
        SaveManager saveManager = coreGameManagers.GetSaveManager();
        
        targets.Clear();
        // Collects living units of the target team and subtype, skipping the pyre and, when
        // required, units without equipment.
        TargetHelper.CollectTargets(new TargetHelper.CollectTargetsData(){ targetTeamType = targetTeam, targetMode = TargetMode.Tower, targetSubtype = characterSubtype, targetModeHealthFilter = CardEffectData.HealthFilter.Both, ignorePyre = true, ignoreDead = true, mustHaveEquipment = requireEquipment }, coreGameManagers, ref targets);

        // Snapshot taken before the loop, so every unit in this pass gets the same add-or-skip
        // decision.
        bool alreadyAdded = didAddUpgrade;
        foreach (CharacterState character in targets)
        {
            if (coreGameManagers.GetPlayerManager().CurrentMoonPhaseMatches(upgradeActivePhasesMask, PlayerManager.MoonPhaseModifierMode.Ignore, -1, coreGameManagers))
            {
                // Entering an active phase adds the upgrade; a later change to another active
                // phase finds the flag set and adds nothing more.
                if (!alreadyAdded)
                {
                    if (!doNotAnimateCamera)
                    {
                        var roomIndex = character.GetCurrentRoomIndex();
                        yield return roomManager.GetRoomUI().SetSelectedRoom(roomIndex);
                    }

                    yield return character.ApplyCardUpgrade(upgradeState); 
                    
                    if (!doNotAnimateCamera)
                    {
                        NotifyRelicTriggered(relicManager, character);
                        yield return CoreUtil.WaitForSecondsOrBreak(saveManager.GetActiveTiming().RelicEffectPostFire);
                    }
                }
            }
            else
            {
                // Cleanup if we went out of range.
                
                // Remove an upgrade if we add one extra earlier.
                if (alreadyAdded) 
                {
                    // Leaving the active set takes the upgrade off each unit only if it was marked
                    // as given.
                    yield return character.RemoveCardUpgrade(upgradeState);   
                }
            }
        }

        // The flag follows the phase: while it lasts it prevents duplicates, and once out of range
        // it allows adding an upgrade again. It is tracked even when no matching unit is on the
        // board.
        upgradeActive = coreGameManagers.GetPlayerManager().CurrentMoonPhaseMatches(upgradeActivePhasesMask, PlayerManager.MoonPhaseModifierMode.Ignore, -1, coreGameManagers);
    }
    
    /// <summary>
    /// Reused for each phase change and cleared before collecting.
    /// </summary>
    private List<CharacterState> targets = new List<CharacterState>();
}
