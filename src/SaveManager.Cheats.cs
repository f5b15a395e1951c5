/*
 * Gathers run-state queries, test-scenario switches and a large set of debug cheat entry points on
 * the save manager. The True Final Boss criteria check reads account unlock state, run type, run
 * mode, titan trials won and story progress in a fixed order, and the story-event queueing calls
 * it again as a last gate. Most unit cheats look up a character through combatManager and report
 * the lookup result through an out parameter. They then defer the actual effect through
 * Cheat_StartCombatEffectCoroutine until the combat phase is MonsterTurn. The editor save-game
 * launch coroutine loads a run or a replay, then branches to endless, solo aggregate, duet replay,
 * scenario or plain continue paths, and replay verification can quit the application with an exit
 * code.
 */
using UnityEngine;

using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;

using System.IO; 
using System.Diagnostics.Contracts;
using LansaLix;
using LansaLix.Loading;
using LansaLix.Logging;
using UnityEngine.SceneManagement;

public sealed partial class SaveManager : MonoBehaviour, IProvider, IClient
{
    /// <summary>
    /// Returns true only when every gate passes in order: cheat override, account unlock, allowed
    /// run type, not endless, not region, enough titan trials won, then the story-event rule. Each
    /// gate after the account check logs its reason before returning false. ignoreStoryEvent skips
    /// only the final story-event gate.
    /// </summary>
    public bool DoesMeetCriteriaForFacingTrueFinalBoss(bool hasThisBattleTitanTrialBeenOffered = true, bool ignoreStoryEvent = false)
    {
        // Check cheat first, so onward logging doesnt occur because of the cheat
        if (Cheats.ForceTFBUnlocked)
        {
            return true;
        }

        // check account unlocked TFB. (perhaps only mark within ActiveSaveData? Check is done a lot)
        bool accountUnlocked = ActiveSaveData?.IsTrueFinalBossUnlocked() ?? false;
        if (!accountUnlocked) //Purely accounts that do not yet meet the criteria to unlock TFB
        {
            return false;
        }
        
        // only class runs for now
        if (!RunTypeUtil.AllowTrueFinalBoss(GetRunType()))
        {
            Log.TraceHere(LogGroups.TrueFinalBoss, $"RunType doesnt allow TFB {GetRunType()}");
            return false;
        }

        if(IsEndlessRun)
        {
            Log.TraceHere(LogGroups.TrueFinalBoss, "EndlessRun, no TFB.");
            return false;
        }

        // no region runs
        if (IsRegionRun)
        {
            Log.TraceHere(LogGroups.TrueFinalBoss, "Region Run, no TFB");
            return false;
        }

        int currentDistance = GetCurrentDistance();
        // The trial requirement is looked up one distance earlier when this battle's trial has not
        // been offered yet. Example: currentDistance 3 with the flag false asks the balance data
        // how many trials are required at distance 2.
        int profileTrialDataDistance = hasThisBattleTitanTrialBeenOffered ? currentDistance : currentDistance - 1;
        int trialsRequiredQualifier = GetBalanceData().GetNumTrueFinalBossTitanTrialsRequired(profileTrialDataDistance);
        int trialsWon = GetNumTitanTrialsWon();
        // Strictly fewer wins than required fails. Equal passes: 2 won with 2 required moves on to
        // the story-event check.
        if(trialsWon < trialsRequiredQualifier)
        {
            Log.TraceHere(LogGroups.TrueFinalBoss, $"RunData didnt meet criteria - Trials won: {trialsWon}. Trials required qualifier: {trialsRequiredQualifier}");
            return false;
        }
        
        // OR be later than the set distance of the story event
        // AND have followed the unlock story event
        bool completedTfbEvent = ActiveSaveData?.GetRunState().HasChosenToFightTfb() ?? false;
        // The story-event rule applies only when the trial has been offered, the run has reached
        // or passed the story event's distance, and the player has not chosen to fight. Before
        // that distance the criteria pass without the event. A null ActiveSaveData makes
        // completedTfbEvent false.
        if (!ignoreStoryEvent && hasThisBattleTitanTrialBeenOffered && currentDistance >= GetBalanceData().GetDistanceOfTrueFinalBossStoryEvent() && !completedTfbEvent)
        {
            Log.TraceHere(LogGroups.TrueFinalBoss, $"RunData didnt meet criteria - Distance: {currentDistance}. Story event distance {GetBalanceData().GetDistanceOfTrueFinalBossStoryEvent()}. Completed event {completedTfbEvent}");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Records the choice on the current run state; does nothing when there is no active save.
    /// </summary>
    public void SetChosenToFightTfb()
    {
        ActiveSaveData?.GetRunState().SetChosenToFightTfb();
    }
    
    /// <summary>
    /// Adds the True Final Boss story event as a followup on the active save. This happens only
    /// when the balance data has unlock info with a story event for the current distance and the
    /// run still qualifies. The criteria check is called with ignoreStoryEvent true, because
    /// otherwise its story rule would reject a run that has not yet chosen to fight, which is the
    /// choice this event offers.
    /// </summary>
    private void QueueTrueFinalBossStoryEvent()
    {
        var balanceData = GetBalanceData();
        int currentDistance = GetCurrentDistance();

        var tfbData = balanceData.GetTrueFinalBossUnlockInfo(currentDistance);
        if (tfbData == null)
        {
            return;
        }

        var tfbEvent = tfbData.StoryEvent;
        if (tfbEvent == null)
        {
            return;
        }

        // Just in the case of some edge case above we will want to do final check before TFB event, we dont have flexibility of repeat checking behaviour for StoryEvents.
        if (!DoesMeetCriteriaForFacingTrueFinalBoss(true, true))
        {
            // This gets called a lot, like when a battle is won, so avoid spamming error logs.
            return;
        }

        // The followup has no conditions and is flagged to show after a victory. Its state records
        // the distance at which it was queued.
        var eventData = new FollowupEventData(tfbEvent, setCanShowAfterVictory: true, Array.Empty<FollowupConditionData>());
        var eventState = new FollowupEventState(eventData, currentDistance);
        ActiveSaveData.AddFollowupEvent(eventState);
    }

    /// <summary>
    /// Computes tower HP lost since the last entry in the HP history, treating that entry as the
    /// battle's starting HP. Example: a history ending at 50 with current HP 38 gives 12. With no
    /// active save, or a missing or empty history, the start equals the current value and the
    /// result is 0.
    /// </summary>
    int GetTowerHPLostInBattleSoFar()
    {
        int LastTowerHP = ActiveSaveData?.GetTowerHP() ?? 0;
        List<int> towerHPOverTime = ActiveSaveData?.GetTowerHPOverTime();
        int startBattleTowerHP = towerHPOverTime != null && towerHPOverTime.Count > 0 ? towerHPOverTime[towerHPOverTime.Count - 1] : LastTowerHP;
        return startBattleTowerHP - LastTowerHP;
    }

    /// <summary>
    /// Resets relic counters and re-dispatches RelicAdded for every owned relic on the Monsters
    /// team, passing the full relic list with each dispatch. Nothing happens when there is no relic
    /// manager.
    /// </summary>
    private void RegisterRelics()
    {
        if (relicManager != null)
        {            
            relicManager.ResetRelicCounters();
            List<RelicState> relics = GetAllRelics();
            foreach (RelicState relicState in relics)
            {
                RelicManager.RelicAdded.Dispatch(relics, relicState, Team.Type.Monsters, false);
            }
        }
    }    

    #region Testing Scenarios

    /// <summary>
    /// Puts the manager into test-scenario mode for a Class run with an empty sharecode and stores
    /// the scenario. It then re-dispatches every relic in the same way as RegisterRelics.
    /// </summary>
    public void EnableTestScenario(ScenarioData testScenario, bool infiniteScenario)
    {
        activeRunType = RunType.Class;
        activeSharecode = string.Empty;

        InTestScenario = true;
        IsInfiniteScenario = infiniteScenario;
        this.testScenario = testScenario;

        relicManager.ResetRelicCounters();
        foreach (RelicState relicState in GetAllRelics())
        {
            RelicManager.RelicAdded.Dispatch(GetAllRelics(), relicState, Team.Type.Monsters, false);
        }
    }

    /// <summary>
    /// Same as EnableTestScenario, but keeps the given run type and sharecode. The scenario branch
    /// of the editor save-game launch calls this.
    /// </summary>
    public void EnableEditorSaveGameLaunchTestScenario(RunType runType, string sharecode, ScenarioData testScenario, bool infiniteScenario)
    {
        activeRunType = runType;
        activeSharecode = sharecode;

        InTestScenario = true;
        IsInfiniteScenario = infiniteScenario;
        this.testScenario = testScenario;

        relicManager.ResetRelicCounters();
        foreach (RelicState relicState in GetAllRelics())
        {
            RelicManager.RelicAdded.Dispatch(GetAllRelics(), relicState, Team.Type.Monsters, false);
        }
    }

    /// <summary>
    /// Set only by the two enable methods above; nothing in this file clears them.
    /// </summary>
    public bool InTestScenario { get; private set; }
    public bool IsInfiniteScenario { get; private set; }

    #endregion

    #region Cheats

    /// <summary>
    /// True only when a combat manager exists and a battle is in progress. The null check
    /// short-circuits before IsInBattle is called.
    /// </summary>
    private bool Cheat_IsInBattle()
    {
        return combatManager != null && IsInBattle();
    }

    /// <summary>
    /// Flips the combat manager's unit info display and returns its new state.
    /// </summary>
    public bool Cheat_ToggleUnitInfo()
    {
        combatManager.Cheat_ToggleUnitInfo();
        return combatManager.CheatUnitInfoEnabled;
    }

    /// <summary>
    /// Like the other unit cheats, looks up the unit by id and returns the lookup code when it is
    /// not Pass. Otherwise result is Pass right away, while the effect runs later. The kill builds
    /// a sacrifice card effect from the unit's own character data and team, targets that character,
    /// and queues it with doneCallback handed to the combat manager.
    /// </summary>
    public void Cheat_KillUnit(string unitId, Action doneCallback, out CheatManager.CheatTestResult result)
    {
        result = combatManager.Cheat_TryGetCharacterById(unitId, out CharacterState unitState);
        if (result != CheatManager.CheatTestResult.Pass)
        {
            return;
        }

        StartCoroutine(Cheat_StartCombatEffectCoroutine(() =>
        {
            var cardEffect = new CardEffectData("CardEffectSacrifice", unitState.GetSourceCharacterData(), unitState.GetTeamType(), null);
            cardEffect.Cheat_SetTargetMode(TargetMode.DropTargetCharacter);
            CardEffectState cardEffectState = new CardEffectState();
            cardEffectState.Setup(cardEffect, unitState.GetTeamType(), this);
            combatManager.Cheat_QueueEffectOnCharacter(cardEffectState, unitState, doneCallback);
        }));
        result = CheatManager.CheatTestResult.Pass;
    }

    /// <summary>
    /// Activates the unit's ability through the card manager once the phase gate opens, then calls
    /// doneCallback itself.
    /// </summary>
    public void Cheat_UnitActivateAbility(string unitId, Action doneCallback, out CheatManager.CheatTestResult result)
    {
        result = combatManager.Cheat_TryGetCharacterById(unitId, out CharacterState unitState);
        if (result != CheatManager.CheatTestResult.Pass)
        {
            return;
        }

        StartCoroutine(Cheat_StartCombatEffectCoroutine(() =>
        {
            unitState.ActivateUnitAbility(cardManager);
            doneCallback?.Invoke();
        }));
        result = CheatManager.CheatTestResult.Pass;
    }

    /// <summary>
    /// The ability change and doneCallback are both passed to the combat manager once the phase
    /// gate opens.
    /// </summary>
    public void Cheat_SetUnitAbility(string unitId, CardData cardData, Action doneCallback, out CheatManager.CheatTestResult result)
    {
        result = combatManager.Cheat_TryGetCharacterById(unitId, out CharacterState unitState);
        if (result != CheatManager.CheatTestResult.Pass)
        {
            return;
        }

        StartCoroutine(Cheat_StartCombatEffectCoroutine(() =>
        {
            combatManager.Cheat_SetUnitAbility(unitState, cardData, doneCallback);
        }));
        result = CheatManager.CheatTestResult.Pass;
    }

    /// <summary>
    /// Removes the ability card after the phase gate, then calls doneCallback directly.
    /// </summary>
    public void Cheat_RemoveUnitAbility(string unitId, Action doneCallback, out CheatManager.CheatTestResult result)
    {
        result = combatManager.Cheat_TryGetCharacterById(unitId, out CharacterState unitState);
        if (result != CheatManager.CheatTestResult.Pass)
        {
            return;
        }

        StartCoroutine(Cheat_StartCombatEffectCoroutine(() =>
        {
            unitState.RemoveAbilityCard();
            doneCallback?.Invoke();
        }));
        result = CheatManager.CheatTestResult.Pass;
    }

    /// <summary>
    /// Applied immediately rather than through the phase-gated coroutine. For the Pyre Heart, maxHp
    /// is written to the save as max tower HP and hp goes through SetTowerHP. Any other unit gets
    /// both values and a UI refresh. The combat preview is refreshed in both cases.
    /// </summary>
    public void Cheat_UnitSetHp(string unitId, int hp, int maxHp, out CheatManager.CheatTestResult result)
    {
        result = combatManager.Cheat_TryGetCharacterById(unitId, out CharacterState unitState);
        if (result != CheatManager.CheatTestResult.Pass)
        {
            return;
        }

        if (unitState.IsPyreHeart())
        {
            ActiveSaveData.SetMaxTowerHP(maxHp);
            SetTowerHP(hp);
        }
        else
        {
            unitState.SetHealth(hp, maxHp);
            unitState.UpdateCharacterStateUI();
        }
        
        combatManager.ToggleCombatPreviewFromExternalSource();
        
        result = CheatManager.CheatTestResult.Pass;
    }

    /// <summary>
    /// Pass when the unit's current attack damage equals attack, Fail otherwise. A failed lookup
    /// keeps its own result code.
    /// </summary>
    public void Cheat_UnitValidateAttack(string unitId, int attack, out CheatManager.CheatTestResult result)
    {
        result = combatManager.Cheat_TryGetCharacterById(unitId, out CharacterState unitState);
        if (result != CheatManager.CheatTestResult.Pass)
        {
            return;
        }

        if (unitState.GetAttackDamage() == attack)
        {
            result = CheatManager.CheatTestResult.Pass;
            return;
        }
        
        result = CheatManager.CheatTestResult.Fail;
    }

    /// <summary>
    /// Same pattern as the attack check, comparing GetHP with hp.
    /// </summary>
    public void Cheat_UnitValidateHp(string unitId, int hp, out CheatManager.CheatTestResult result)
    {
        result = combatManager.Cheat_TryGetCharacterById(unitId, out CharacterState unitState);
        if (result != CheatManager.CheatTestResult.Pass)
        {
            return;
        }

        if (unitState.GetHP() == hp)
        {
            result = CheatManager.CheatTestResult.Pass;
            return;
        }

        result = CheatManager.CheatTestResult.Fail;
    }

    public void Cheat_RoomValidateEmpty(Team.Type teamType, int roomIndex, out CheatManager.CheatTestResult result)
    {
        combatManager.Cheat_RoomValidateEmpty(teamType, roomIndex, out result);
    }

    /// <summary>
    /// Passes only when both the room index and the unit's spawn-point index within that room
    /// match.
    /// </summary>
    public void Cheat_ValidatePosition(string unitId, int roomIndex, int position, out CheatManager.CheatTestResult result)
    {
        result = combatManager.Cheat_TryGetCharacterById(unitId, out CharacterState unitState);
        if (result != CheatManager.CheatTestResult.Pass)
        {
            return;
        }

        if (roomIndex == unitState.GetCurrentRoomIndex() && position == unitState.GetSpawnPoint(false).GetIndexInRoom())
        {
            result = CheatManager.CheatTestResult.Pass;
            return;
        }

        result = CheatManager.CheatTestResult.Fail;
    }

    /// <summary>
    /// Sets attack directly without waiting for the combat phase, then refreshes the unit UI and
    /// the combat preview.
    /// </summary>
    public void Cheat_UnitSetAttack(string unitId, int attack, out CheatManager.CheatTestResult result)
    {
        result = combatManager.Cheat_TryGetCharacterById(unitId, out CharacterState unitState);
        if (result != CheatManager.CheatTestResult.Pass)
        {
            return;
        }

        unitState.SetAttackDamage(attack);
        unitState.UpdateCharacterStateUI();
        combatManager.ToggleCombatPreviewFromExternalSource();
        
        result = CheatManager.CheatTestResult.Pass;
    }

    /// <summary>
    /// The status id is checked before the unit lookup, so an unknown status reports
    /// StatusEffectNotFound even when the unit id is also wrong. The id passed on is the one read
    /// back from the found status data. A negative stacks value removes that many stacks; zero or a
    /// positive value adds them.
    /// </summary>
    public void Cheat_UnitSetStatus(string unitId, string statusId, int stacks, Action doneCallback, out CheatManager.CheatTestResult result)
    {
        StatusEffectData statusEffectData = StatusEffectManager.Instance.GetStatusEffectDataById(statusId, false);
        if (statusEffectData == null)
        {
            result = CheatManager.CheatTestResult.StatusEffectNotFound;
            return;
        }

        result = combatManager.Cheat_TryGetCharacterById(unitId, out CharacterState unitState);
        if (result != CheatManager.CheatTestResult.Pass)
        {
            return;
        }

        Cheat_UnitSetStatusImpl(unitState, statusEffectData.GetStatusId(), stacks, doneCallback);
        result = CheatManager.CheatTestResult.Pass;
    }

    /// <summary>
    /// Clears a status from every character by asking for -999 stacks, which
    /// Cheat_UnitSetStatusImpl turns into a remove effect of 999 stacks on each unit. The
    /// characters are first copied into a new list. A shared counter calls doneCallback once the
    /// per-unit callbacks reach the list's count, and with no characters the callback is called
    /// directly instead.
    /// </summary>
    public void Cheat_AllUnitsClearStatus(string statusId, Action doneCallback, out CheatManager.CheatTestResult result)
    {
        if (StatusEffectManager.Instance.GetStatusEffectDataById(statusId, false) == null)
        {
            result = CheatManager.CheatTestResult.StatusEffectNotFound;
            return;
        }

        int unitsClearedCount = 0;
        var unitsToClear = new List<CharacterState>(combatManager.Cheat_GetAllCharacters());
        foreach (var unitState in unitsToClear)
        {
            Cheat_UnitSetStatusImpl(unitState, statusId, -999, () =>
            {
                unitsClearedCount++;
                if (unitsClearedCount >= unitsToClear.Count)
                {
                    doneCallback?.Invoke();
                }
            });
        }

        result = CheatManager.CheatTestResult.Pass;
        if (unitsToClear.IsNullOrEmpty())
        {
            doneCallback.Invoke();
        }
    }

    /// <summary>
    /// Builds an add or remove status card effect from the sign of stacks, using the absolute value
    /// as the count: 3 adds three stacks, -2 removes two. The effect has no source character data
    /// and targets the given character on its own team. It is queued only after the phase gate
    /// opens.
    /// </summary>
    private void Cheat_UnitSetStatusImpl(CharacterState character, string statusId, int stacks, Action doneCallback)
    {
        StartCoroutine(Cheat_StartCombatEffectCoroutine(() =>
        {
            var statusEffect = new StatusEffectStackData
            {
                statusId = statusId,
                count = Math.Abs(stacks),
            };
            CardEffectData cardEffectData = new CardEffectData(stacks >= 0
                ? "CardEffectAddStatusEffect"
                : "CardEffectRemoveStatusEffect", null, character.GetTeamType(), statusEffect);
            cardEffectData.Cheat_SetTargetMode(TargetMode.DropTargetCharacter);
            CardEffectState cardEffectState = new CardEffectState();
            cardEffectState.Setup(cardEffectData, character.GetTeamType(), this);
            combatManager.Cheat_QueueEffectOnCharacter(cardEffectState, character, doneCallback);
        }));
    }

    /// <summary>
    /// Loads the monster's assets through a loading-screen spinner task first. Only in that task's
    /// completion callback does it wait for the combat phase and queue a Monsters spawn effect in
    /// the given room. The effect state is set to ignore the drop location.
    /// </summary>
    public void Cheat_SpawnMonster(CharacterData characterData, int room, Action doneCallback)
    {
        LoadingScreen.AddTask(new LoadAdditionalCharacters(characterData, LoadingScreen.DisplayStyle.Spinner, () =>
        {
            StartCoroutine(Cheat_StartCombatEffectCoroutine(() =>
            {
                CardEffectData cardEffectData = new CardEffectData("CardEffectSpawnMonster", characterData, Team.Type.Monsters, null);
                CardEffectState cardEffectState = new CardEffectState();
                cardEffectState.Setup(cardEffectData, Team.Type.Monsters, this);
                cardEffectState.SetIgnoreDropLocation();
                combatManager.Cheat_QueueEffectInRoom(cardEffectState, room, doneCallback);
            }));
        }), true);
    }

    /// <summary>
    /// Same sequence as Cheat_SpawnMonster but for the Heroes team, and without the
    /// ignore-drop-location call.
    /// </summary>
    public void Cheat_SpawnHero(CharacterData characterData, int room, Action doneCallback)
    {
        LoadingScreen.AddTask(new LoadAdditionalCharacters(characterData, LoadingScreen.DisplayStyle.Spinner, () =>
        {
            StartCoroutine(Cheat_StartCombatEffectCoroutine(() =>
            {
                CardEffectData cardEffectData = new CardEffectData("CardEffectSpawnHero", characterData, Team.Type.Heroes, null);
                CardEffectState cardEffectState = new CardEffectState();
                cardEffectState.Setup(cardEffectData, Team.Type.Heroes, this);
                combatManager.Cheat_QueueEffectInRoom(cardEffectState, room, doneCallback);
            }));
        }), true);
    }

    public void Cheat_AddSin(SinsData sinData)
    {
        allGameManagers.GetHeroManager().AddHeroBlessing(sinData);
    }

    /// <summary>
    /// Waits until a Class save exists, the main menu is the active screen and the loading screen
    /// is idle, then continues that run through ContinueRunWithReplay.
    /// </summary>
    public IEnumerator Cheat_ContinueRun(Action onRunLoaded)
    {
        yield return new WaitUntil(() => HasRun(RunType.Class, "", false) && screenManager.GetScreenActive(ScreenName.MainMenu) && !LoadingScreen.IsWorking(true));
        ContinueRunWithReplay(RunType.Class, "", onRunLoaded, false);
    }

    public void Cheat_NewRun(Action onRunLoaded)
    {
        gameStateManager.StartNewRun(RunType.Class, string.Empty, onRunLoaded, true);
    }

    /// <summary>
    /// Registers a share-run save slot under the sharecode's filename unless one already exists.
    /// Null or empty sharecodes are ignored, and repeat calls add nothing.
    /// </summary>
    public void Cheat_AddSharecode(string sharecode)
    {
        if (string.IsNullOrEmpty(sharecode))
        {
            return;
        }
        if (GetSaveRunTypeDataImpl(RunType.Share, sharecode) == null)
        {
            sharecodeSaves.Add(new SaveRunTypeData(GetShareRunFilename(sharecode)));
        }
    }

    /// <summary>
    /// Ignored when there is no preferences manager; the same holds for scroll sensitivity below.
    /// </summary>
    public void Cheat_SetGameSpeed(GameSpeed gameSpeed)
    {
        if (preferencesManager != null)
        {
            preferencesManager.GameSpeedMode = gameSpeed;
        }
    }

    public void Cheat_SetScrollSensitivity(int sensitivity)
    {
        if (preferencesManager != null)
        {
            preferencesManager.ScrollSensitivity = sensitivity;
        }
    }

    /// <summary>
    /// Ends the monster turn, then waits until combat reports the MonsterTurn phase before calling
    /// doneCallback.
    /// </summary>
    public IEnumerator Cheat_EndTurn(Action doneCallback)
    {
        combatManager.EndMonsterTurn(null);
        yield return new WaitUntil(() => combatManager != null && combatManager.GetCombatPhase() == CombatManager.Phase.MonsterTurn);
        doneCallback?.Invoke();
    }

    /// <summary>
    /// Runs the combat manager's capacity coroutine to completion before signalling done. The
    /// corruption cheat below follows the same pattern, and its null values are passed on
    /// unchanged.
    /// </summary>
    public IEnumerator Cheat_SetCapacity(int capacity, int roomIndex, Action doneCallback)
    {
        yield return combatManager.Cheat_SetCapacity(capacity, roomIndex);
        doneCallback?.Invoke();
    }

    public IEnumerator Cheat_SetCorruption(int? corruption, int? corruptionMax, int roomIndex, Action doneCallback)
    {
        yield return combatManager.Cheat_SetCorruption(corruption, corruptionMax, roomIndex);
        doneCallback?.Invoke();
    }

    /// <summary>
    /// An index past the end of the hand is ignored. Otherwise the card at that hand position is
    /// discarded, and the coroutine waits for the discard to finish.
    /// </summary>
    public IEnumerator Cheat_Discard(int cardIndex)
    {
        if (cardIndex < cardManager.GetHand(false).Count)
        {
            CardState cardState = cardManager.GetHandCard(cardIndex);
            yield return cardManager.DiscardCard(new CardManager.DiscardCardParams { discardCard = cardState }, false);
        }
    }

    public IEnumerator Cheat_DiscardAll(Action doneCallback)
    {
        yield return cardManager.DiscardHand();
        doneCallback.Invoke();
    }

    /// <summary>
    /// Only stores the seed in forceSeed; nothing in this file applies it.
    /// </summary>
    public void Cheat_ForceSeed(int seed)
    {
        forceSeed = seed;
    }

    /// <summary>
    /// Clears the platform's active multiplayer run type before leaving the game and returning to
    /// the main menu.
    /// </summary>
    public void Cheat_ReturnToMainMenu()
    {
        AppManager.PlatformServices.MultiplayerActivity.ClearActiveRunType();
        gameStateManager.LeaveGame();
        screenManager.ReturnToMainMenu();
    }

    /// <summary>
    /// Phase gate shared by the unit, status and spawn cheats. It polls each frame until a combat
    /// manager exists and its phase is MonsterTurn, then runs the action once. If that phase never
    /// comes, the action never runs and any doneCallback inside it never fires.
    /// </summary>
    IEnumerator Cheat_StartCombatEffectCoroutine(Action effect)
    {
        // Wait for the player turn to start to ensure the combat events etc
        // are not active.
        yield return new WaitUntil(() => combatManager != null && combatManager.GetCombatPhase() == CombatManager.Phase.MonsterTurn);
        effect?.Invoke();
    }

    /// <summary>
    /// Returns Vector3.zero when there is no combat manager.
    /// </summary>
    public Vector3 Cheat_GetCameraPosition()
    {
        return combatManager?.Cheat_GetCameraPosition() ?? Vector3.zero;
    }

    public void Cheat_ShakeCamera()
    {
        combatManager?.Cheat_ShakeCamera();
    }

    /// <summary>
    /// Returns whether a combat manager was present for the preview refresh.
    /// </summary>
    public bool Cheat_DirtyBattleState()
    {
        combatManager?.ToggleCombatPreviewFromExternalSource();
        return combatManager != null;
    }

    /// <summary>
    /// Takes a one-based distance and decrements it first. Passing 3 records distance index 2 as a
    /// completed battle, using the difficulty of the first scenario at that index and zero for the
    /// three numeric arguments.
    /// </summary>
    public void Cheat_SetDistance(int distance)
    {
        distance--;
        var scenarios = new List<ScenarioData>();
        GetRunData().GetDistanceData(distance).GetAllScenarioDatas(scenarios);
        ActiveSaveData.RecordBattleComplete(GetRunState().GetLoopIndex(), distance, 0, 0, 0, scenarios[0].GetDifficulty(), allGameData);
    }

    /// <summary>
    /// Records each distance index as a completed battle, from 0 up to the run length, stopping one
    /// short in a region run. Each record uses the first scenario's difficulty. Example: run length
    /// 8 records indices 0 to 7, or 0 to 6 in a region run. The run distance is then set to the
    /// last index, and when endGame is true the deck state is cached and the game ends as a
    /// victory. Nothing happens unless both run state and run data exist.
    /// </summary>
    public void Cheat_WinRun(bool endGame = true)
    {   // A bit sloppy, but this is intended for testing purposes.
        if (GetRunState() != null && GetRunData() != null)
        {
            int regionDistanceAdjustment = GetRunData().RegionRunData.IsRegionRun ? 1 : 0;

            List<ScenarioData> scenarios = new List<ScenarioData>();
            for (int distanceIndex = 0; distanceIndex < GetRunLength() - regionDistanceAdjustment; ++distanceIndex)
            {
                scenarios.Clear();
                GetRunData().GetDistanceData(distanceIndex).GetAllScenarioDatas(scenarios);
                ScenarioData scenarioData = scenarios[0];
                
                ActiveSaveData.RecordBattleComplete(GetRunState().GetLoopIndex(), distanceIndex, 0, 0, 0, scenarioData.GetDifficulty(), allGameData);
            }

            int destinationIndex = GetRunLength() - 1;
            GetRunState().SetDistance(destinationIndex);
            if (endGame)
            {
                CacheDeckState();
                gameStateManager.EndGame(GameStateManager.EndGameReason.Victory);
            }
        }
    }

    public void Cheat_DrawCards(int count)
    {
        cardManager.DrawCards(count, null, CardType.Invalid, -1);
    }

    public void Cheat_SetTowerHP(int amount)
    {
        SetTowerHP(amount);
    }

    /// <summary>
    /// Lowers current HP to the new max first when HP is above it, then stores the max and
    /// dispatches a pyre HP change. Example: HP 40 with a new max of 30 sets HP to 30 and reports
    /// newHP 30 with prevHP 40. HP 20 with a max of 30 reports newHP 20.
    /// </summary>
    public void Cheat_SetTowerMaxHP(int amount)
    {
        int prevHP = GetTowerHP();
        int cheatHeldHP = prevHP;
        if (amount < prevHP)
        {
            SetTowerHP(amount);
            cheatHeldHP = amount;
        }
        ActiveSaveData.SetMaxTowerHP(amount);
        pyreHPChangedSignal?.Dispatch(new PyreHPChangedSignalData{ newHP = cheatHeldHP, totalHP = GetMaxTowerHP(), prevHP = prevHP });
    }

    public void Cheat_ResetStory()
    {
        storyManager.ResetRun();
    }
    
    public void Cheat_GameOver()
    {
        gameStateManager.EndGame(GameStateManager.EndGameReason.Defeat);
    }

    public void Cheat_DeleteLocalRunHistory()
    {
        runHistoryManager.Cheat_DeleteLocalRunHistory();
    }

    public void Cheat_BundledAssetsReport()
    {
        allGameManagers.GetAssetLoadingManager().Dump();
    }

    /// <summary>
    /// Waits for the hero manager's end-battle coroutine to finish before calling doneCallback.
    /// </summary>
    public IEnumerator Cheat_EndBattle(Action doneCallback)
    {
        yield return allGameManagers.GetHeroManager().Cheat_EndBattle();
        doneCallback.Invoke();
    }
    
    /// <summary>
    /// Reads replay data from the in-memory save for the run type with an empty sharecode; returns
    /// null when there is no such save.
    /// </summary>
    public ReplayData Cheat_GetReplayData(RunType runType)
    {
        return GetActiveSaveDataImpl(runType, "")?.GetReplayData();
    }

    /// <summary>
    /// Reads a save file from disk and returns only its embedded replay, deserialised with
    /// JsonUtility. Returns null for an empty path, a missing file, or when replay extraction
    /// fails.
    /// </summary>
    private ReplayData Cheat_ExtractReplayDataFromSaveFile(SaveDataType saveDataType, RunType runType, string sharecode)
    {
        string saveDataPath = Cheat_GetSaveFilePath(saveDataType, runType, sharecode);
        if (string.IsNullOrEmpty(saveDataPath) || !File.Exists(saveDataPath))
        {
            return null;
        }

        if (ReplayData.TryExtractReplayFromJson(File.ReadAllText(saveDataPath), out string replayDataString))
        {
            return JsonUtility.FromJson<ReplayData>(replayDataString);
        }

        return null;
    }

    /// <summary>
    /// Starts the launch coroutine on this MonoBehaviour and returns at once.
    /// </summary>
    public void Cheat_LaunchEditorSaveGame(EditorSaveGameLaunchParameters launchParams)
    {
        StartCoroutine(Cheat_LaunchEditorSaveGameCoroutine(launchParams));
    }

    /// <summary>
    /// Loads replay data first when either playReplay or replayLastBattle is set, and substitutes
    /// an empty ReplayData with a warning when none can be read. A non-replay launch loads the save
    /// through StartLoad and shows the main menu on failure; a replay launch waits on an instant
    /// loading task instead. Then exactly one path runs, checked in this order: endless, run
    /// aggregate file, duet replay, named scenario, last-battle replay, or a plain continue.
    /// </summary>
    public IEnumerator Cheat_LaunchEditorSaveGameCoroutine(EditorSaveGameLaunchParameters launchParams)
    {
        bool isReplay = launchParams.playReplay || launchParams.replayOptions.replayLastBattle;
        ReplayData replayDataFull = isReplay ? Cheat_ExtractReplayDataFromSaveFile(
            launchParams.saveDataType,
            launchParams.runTypeLaunch,
            launchParams.sharecodeLaunch) : null;
        if (isReplay && replayDataFull == null)
        {
            Log.Warning(LogGroups.Tools, "Failed to load replay data from the editor save game file.", LogOptions.None);
            replayDataFull = new ReplayData();
        }

        if (!launchParams.playReplay)
        {
            Cheat_AddSharecode(launchParams.sharecodeLaunch);

            // The callback sets both flags. The coroutine polls loadingDone each frame and reads
            // the outcome only after it is set.
            bool loadingDone = false;
            bool loadingSuccessful = false;
            StartLoad(launchParams.runTypeLaunch, launchParams.sharecodeLaunch, (bool wasSuccessful) =>
            {
                loadingDone = true;
                loadingSuccessful = wasSuccessful;
            });
            yield return new WaitUntil(() => loadingDone);
            if (!loadingSuccessful)
            {
                screenManager.ShowScreen(ScreenName.MainMenu, null);
                yield break;
            }
        }
        else
        {
            bool loadingDone = false;
            LoadingScreen.AddTask(new LoadInstantly(LoadingScreen.DisplayStyle.Spinner, () =>
            {
                loadingDone = true;
            }, false), true);
            yield return new WaitUntil(() => loadingDone);
        }

        if (launchParams.launchAsEndless)
        {
            Cheat_ContinueAsEndless(launchParams.runTypeLaunch, launchParams.sharecodeLaunch);
        }
        else if (launchParams.saveDataType == SaveDataType.RunAggregateData)
        {
            // Solo
            string runAggregateSavePath = Cheat_GetSaveFilePath(SaveDataType.RunAggregateData, launchParams.runTypeLaunch, launchParams.sharecodeLaunch);
            // The aggregate file is read synchronously and overlaid onto a fresh RunAggregateData.
            // Its starting conditions and the replay then drive the start.
            string soloRunAggregateDataJson = File.ReadAllText(runAggregateSavePath);
            var runAggregateData = new RunAggregateData();
            JsonUtility.FromJsonOverwrite(soloRunAggregateDataJson, runAggregateData);
            var replayStartParams = launchParams.replayOptions.ToStartParams(replayDataFull);
            Cheat_PlayFromStartingConditions(launchParams.runTypeLaunch, launchParams.sharecodeLaunch, runAggregateData.GetStartingConditionsCopy(), replayDataFull, replayStartParams);
        }
        else if (launchParams.playReplay)
        {
            // Duet
            SaveData saveData = GetActiveSaveDataImpl(launchParams.runTypeLaunch, launchParams.sharecodeLaunch);
            var replayStartParams = launchParams.replayOptions.ToStartParams(replayDataFull);
            Cheat_PlayFromStartingConditions(launchParams.runTypeLaunch, launchParams.sharecodeLaunch, saveData.GetStartingConditionsCopy(), replayDataFull, replayStartParams);
        }
        else
        {
            // Scenario.
            ScenarioData scenarioData = GetAllGameData().FindScenarioDataByName(launchParams.scenarioName);
            // A scenario found by name takes priority over replayLastBattle. The run is put into
            // test-scenario mode and its sequence set to BattleIntro before continuing.
            if (scenarioData != null)
            {
                EnableEditorSaveGameLaunchTestScenario(launchParams.runTypeLaunch, launchParams.sharecodeLaunch, scenarioData, false);
                SetGameSequence(SaveData.GameSequence.BattleIntro, true);
                gameStateManager.ContinueRun(launchParams.runTypeLaunch, launchParams.sharecodeLaunch, null);
            }
            else if (launchParams.replayOptions.replayLastBattle)
            {
               var replayStartParams = launchParams.replayOptions.ToStartParams(replayDataFull);
               // Skipping the entries recorded before the last battle makes playback begin at that
               // battle.
               replayStartParams.numEntriesToSkip = replayDataFull.GetNumEntriesUpUntilBattle();
               allGameManagers.GetReplayManager().StartPlayback(replayDataFull.GetReplayEntries(), replayStartParams);
               gameStateManager.ContinueRun(launchParams.runTypeLaunch, launchParams.sharecodeLaunch, null);
            }
            else
            {
                ContinueRunWithReplay(
                    launchParams.runTypeLaunch,
                    launchParams.sharecodeLaunch,
                    null,
                    false);
            }
        }
    }

    /// <summary>
    /// Sorts archived save files by last write time, newest first. numMostRecentToSkip is clamped,
    /// so a value past the end picks the oldest: 5 with three files picks index 2. The chosen file
    /// overwrites the editor launch save, which is then launched as endless.
    /// </summary>
    public void Cheat_LaunchRecentRunAsEndless(int numMostRecentToSkip = 0)
    {
        if (!TryGetArchivedRunsDir(out string archiveDir))
        {
            return;
        }

        var archivedRuns = new DirectoryInfo(archiveDir)
            .EnumerateFiles()
            .OrderByDescending(fi => fi.LastWriteTime)
            .ToList();

        if (archivedRuns.Count == 0)
        {
            return;
        }

        int archiveIndex = Math.Min(numMostRecentToSkip, archivedRuns.Count - 1);
        var recentRun = archivedRuns[archiveIndex];
        if (recentRun == null)
        {
            return;
        }

        string debugSavePath = GetGameSavePath(editorLaunchSave.Filename);
        File.Copy(recentRun.FullName, debugSavePath, true);

        Cheat_LaunchEditorSaveGame(new EditorSaveGameLaunchParameters{ launchAsEndless = true });
    }

    /// <summary>
    /// Returns false without changes when no run exists. A save at GameOver is moved to
    /// DestinationReached before the game starts. Once started, a run that is not already endless
    /// is marked won without ending the game, reset, turned into an endless run and looped. A run
    /// that is already endless is simply started.
    /// </summary>
    public bool Cheat_ContinueAsEndless(RunType runType, string sharecode)
    {
        if (!HasRun(runType, sharecode, false))
        {
            return false;
        }
        
        var saveData = GetActiveSaveDataImpl(runType, sharecode);
        if (saveData.GetGameSequence() == SaveData.GameSequence.GameOver)
        {
            // Auto-continue from game over.
            saveData.SetGameSequence(SaveData.GameSequence.DestinationReached);
        }
        gameStateManager.StartGame(runType, sharecode, () =>
        {
            if (!IsEndlessRun)
            {
                Cheat_WinRun(false);
                ResetSave(runType, sharecode, true, true);
                CreateEndlessRunFromPotential();
                gameStateManager.LoopEndlessRun();
            }
        });
        return true;
    }

    /// <summary>
    /// Bundles starting conditions, replay, raw save file text, build version, run type and
    /// sharecode from the active save. With no active save it falls back to defaults, an empty
    /// replay, empty text, Class and an empty sharecode.
    /// </summary>
    public CheatManager.StartingConditionsDebugFile Cheat_CreateStartingConditionsDebugFile()
    {
        return new CheatManager.StartingConditionsDebugFile
        {
            startingConditions = ActiveSaveData?.GetStartingConditionsCopy() ?? default,
            replay = ActiveSaveData?.GetReplayData() ?? new ReplayData(),
            fullSaveData = ActiveSaveData != null ? File.ReadAllText(ActiveSavePath) : "",
            buildVersion = ActiveSaveData?.GetBuildVersion()?.Copy(),
            runType = ActiveSaveData?.GetRunTypeEnum() ?? RunType.Class,
            sharecode = ActiveSaveData?.GetShareCode() ?? ""
        };
    }

    /// <summary>
    /// Maps a save data type to a file path. SaveData uses the registered filename for the run type
    /// and sharecode, and RunAggregateData uses a fixed name. An unknown slot, or any other type,
    /// yields an empty string instead of a path.
    /// </summary>
    public string Cheat_GetSaveFilePath(SaveDataType saveDataType, RunType runType, string sharecode)
    {
        string filename = string.Empty;
        if (saveDataType == SaveDataType.SaveData)
        {
            var saveRunTypeData = GetSaveRunTypeDataImpl(runType, sharecode);
            filename = saveRunTypeData != null ? saveRunTypeData.Filename : string.Empty;
        }
        else if (saveDataType == SaveDataType.RunAggregateData)
        {
            filename = "runAggregateData";
        }

        if (string.IsNullOrEmpty(filename))
        {
            return string.Empty;
        }

        return GetGameSavePath(filename);
    }

    /// <summary>
    /// Resets the save for the run, stamps the sharecode into a share save's initiator data, and
    /// loads the given starting conditions. It then starts replay playback when a replay is given,
    /// and starts the game. allowExit is stored in a static field, because the static
    /// HandleReplayVerificationResult reads it.
    /// </summary>
    public void Cheat_PlayFromStartingConditions(RunType runType, string sharecode, StartingConditions startingConditions, ReplayData replay, ReplayManager.ReplayStartParams replayStartParams, bool allowExit = false)
    {
        isApplicationExitAllowedAfterReplay = allowExit;
        Cheat_AddSharecode(sharecode);
        ResetSave(runType, sharecode, false, false);

        if (runType == RunType.Share)
        {
            var shareSaveData = GetSaveRunTypeDataImpl(runType, sharecode);
            if (shareSaveData != null)
            {
                var initiatorData = shareSaveData.SaveData.GetInitiatorData();
                initiatorData.SetShareCode(sharecode);
                shareSaveData.SaveData.SetInitiatorData(initiatorData);
            }
        }

        LoadMultiplayerStartingConditions(startingConditions, true);

        if (replay != null)
        {
            // When verifying with no callback supplied, a failure result file is written up front
            // and the built-in handler is installed. The handler overwrites that file with the
            // real outcome only when exit is allowed, so an early exit leaves the failure text in
            // place.
            if (replayStartParams.verificationMode == ReplayManager.VerificationMode.Verify && replayStartParams.verificationCallback == null)
            {
                File.WriteAllText(Path.Combine(Application.persistentDataPath, "ReplayVerificationResult.txt"), $"{false}\n{"Client exited early"}");
                replayStartParams.verificationCallback = HandleReplayVerificationResult;
            }

            allGameManagers.GetReplayManager().StartPlayback(replay.GetReplayEntries(), replayStartParams);
        }

        allGameManagers.GetGameStateManager().StartGame(runType, sharecode, null);
    }

    /// <summary>
    /// Logs the verification outcome. When exit is allowed, it writes success and description on
    /// two lines to the result file and quits with code 0 on success or 1 on failure.
    /// </summary>
    private static void HandleReplayVerificationResult(bool success, string description)
    {
        if (success)
        {
            Log.Info(LogGroups.Engine, "Replay verification success");
        }
        else
        {
            Log.Error(LogGroups.Engine, "Replay verification failure: " + description);
        }

        if (isApplicationExitAllowedAfterReplay)
        {
            File.WriteAllText(Path.Combine(Application.persistentDataPath, "ReplayVerificationResult.txt"), $"{success}\n{description}");
            int returnCode = success ? 0 : 1;
            Log.Info(LogGroups.Engine, $"Replay complete - exiting application with code {returnCode}");
            Application.Quit(returnCode);
        }
    }
    #endregion Cheats
}
