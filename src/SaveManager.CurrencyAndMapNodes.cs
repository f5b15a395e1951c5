/*
 * Answers run-state questions for a partial SaveManager and changes run state: class and champion
 * unlocks, the game-sequence state machine, battle win/loss bookkeeping, the Dragons Hoard, forge
 * points, gold, game speed, and reward/map-node generation. Most members read or write
 * ActiveSaveData, the save of the current run, and many fall back to a neutral value when no save
 * is loaded. Changes to hoard, forge, gold and sequence dispatch signals so listeners can refresh.
 * SetupNodes builds every distance of the map in one pass. BattleComplete and AdvanceToNextNode
 * move the run forward one node at a time and generate rewards only for the new distance.
 */
using LansaLix;
using LansaLix.Audio;
using LansaLix.Logging;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using Log = LansaLix.Logging.Log;

public sealed partial class SaveManager : MonoBehaviour, IProvider, IClient
{
    /// <summary>
    /// Passing skipClassUnlockedCheck returns true even for a null class. Otherwise the class must
    /// be non-null and unlocked in the active run's save, and the result is false when no run save
    /// is loaded.
    /// </summary>
    public bool IsClassUnlockedInRun(ClassData classData, bool skipClassUnlockedCheck = false)
    {
        if (!skipClassUnlockedCheck)
        {
            if (classData != null)
            {
                return ActiveSaveData?.IsClassUnlocked(classData.GetID()) ?? false;
            }

            return false;
        }

        return true;
    }
    
    /// <summary>
    /// Same shape as IsClassUnlockedInRun, but it asks the persistent metagame save rather than the
    /// run save. That save also receives this manager.
    /// </summary>
    public bool IsClassUnlockedInMetagame(ClassData classData, bool skipClassUnlockedCheck = false)
    {
        if (!skipClassUnlockedCheck)
        {
            return classData != null && metagameSaveData.IsClassUnlocked(classData, this);
        }

        return true;
    }

    /// <summary>
    /// A class can be offered at run start only when all three checks pass. The checks
    /// short-circuit left to right, so the metagame lookup never sees a null class.
    /// </summary>
    public bool IsUnlockedAndAvailableWhenStartingRun(ClassData classData)
    {
        return classData != null &&
            IsClassUnlockedInMetagame(classData) &&
            IsDlcAvailableWhenStartingRun(classData.GetRequiredDlc());
    }

    /// <summary>
    /// When the run treats all clans as unlocked, and the caller has not asked to ignore that, only
    /// the class's clan era decides. That branch comes before the null check, so classData must be
    /// non-null there. Otherwise index 0 is the default champion and is available as soon as the
    /// class is. Any other index also needs the metagame class level to reach the balance
    /// threshold: with a threshold of 5, level 4 gives false and level 5 gives true.
    /// </summary>
    public bool IsChampionUnlockedWhenStartingRun(ClassData classData, int championIndex, bool shouldIgnoreActiveRunType = false)
    {
        if (!shouldIgnoreActiveRunType && DoesRunConsiderAllClansUnlocked())
        {
            return classData.IsClanEra(GetRunClanEras());
        }

        if (classData == null || !IsUnlockedAndAvailableWhenStartingRun(classData))
        {
            return false;
        }

        return championIndex == 0 || GetClassLevelInMetagame(classData.GetID()) >= GetBalanceData().GetAlternateChampionUnlockLevel();
    }

    /// <summary>
    /// Scans every upgrade of every tree for the champion and stops at the first one the metagame
    /// save marks as discovered. A missing tree is logged as an error and treated as "nothing
    /// discovered".
    /// </summary>
    public bool HasAnyDiscoveredUpgrades(ClassData classData, int championIndex)
    {
        CardUpgradeTreeData upgradeTree = classData.GetUpgradeTree(championIndex);
        if (upgradeTree == null)
        {
            Log.Error(LogGroups.Engine, $"[ChampionOptionButton] ClassData missing expected champion upgrade tree data for {classData.name}");
            return false;
        }

        foreach (CardUpgradeTreeData.UpgradeTree tree in upgradeTree.GetUpgradeTrees())
        {
            foreach (CardUpgradeData upgrade in tree.GetCardUpgrades())
            {
                if (GetMetagameSave().HasDiscoveredChampionUpgrade(upgrade))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Crew is the only feature gate: without it only the Young era is unlocked, and with it every
    /// era is.
    /// </summary>
    public ClassData.ClanEra GetClanErasUnlockedInMetagame()
    {
        if (!metagameSaveData.IsFeatureUnlocked(MetagameSaveData.UnlockedFeature.Crew))
        {
            return ClassData.ClanEra.Young;
        }

        return ClassData.ClanEra.All;
    }

    /// <summary>
    /// ClanEra is combined with a bitwise OR, so the result holds every era allowed either by the
    /// run type or by metagame progress.
    /// </summary>
    public ClassData.ClanEra GetRunClanEras()
    {
        ClassData.ClanEra runEras = RunTypeUtil.GetClansThatCanBeDescribed(GetRunType());
        ClassData.ClanEra metagameEras = GetClanErasUnlockedInMetagame();

        return runEras | metagameEras;
    }

    /// <summary>
    /// Classes that need any DLC are skipped, so the answer depends only on base-game classes. An
    /// empty class list gives true.
    /// </summary>
    public bool HasUnlockedAllNonDlcClassesInMetagame()
    {
        foreach (ClassData classData in GetBalanceData().GetClassDatas())
        {
            if (classData.GetRequiredDlc() != LansaLix.DLC.None)
            {
                continue;
            }

            if (!IsClassUnlockedInMetagame(classData))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Builds a new list on each call, filtered by whether each class's required DLC is installed.
    /// </summary>
    public IReadOnlyList<ClassData> GetClassDatasWithDlcInstalled()
    {
        return GetBalanceData().GetClassDatas().Where((cd) => IsDlcInstalled(cd.GetRequiredDlc())).ToList();
    }

    /// <summary>
    /// Like GetClassDatasWithDlcInstalled, but filters by whether the DLC may be used when a run
    /// starts, which can differ from whether it is installed.
    /// </summary>
    public IReadOnlyList<ClassData> GetClassDatasWithDlcAvailableWhenStartingRun()
    {
        return GetBalanceData().GetClassDatas().Where((cd) => IsDlcAvailableWhenStartingRun(cd.GetRequiredDlc())).ToList();
    }

    public int GetTrackedValue(MetagameSaveData.TrackedValue value)
    {
        return metagameSaveData.GetTrackedValue(value);
    }

    /// <summary>
    /// With RunType.None the currently active run type and sharecode are used. Otherwise the save
    /// for the given type and sharecode is looked up. A run counts only if its save exists and is
    /// set up, and its sequence has moved past Initial unless allowInitialGameSequence is set.
    /// </summary>
    public bool HasRun(RunType runType = RunType.None, string sharecode = "", bool allowInitialGameSequence = false)
    {
        var saveData = runType != RunType.None ? GetActiveSaveDataImpl(runType, sharecode) : GetActiveSaveDataImpl(activeRunType, activeSharecode);

        return saveData != null &&
            ((saveData.GetGameSequence() != SaveData.GameSequence.Initial) || allowInitialGameSequence) &&
            saveData.IsSetUp();
    }

    /// <summary>
    /// With no active save the sequence reads as Initial, so this returns true even outside a run.
    /// </summary>
    public bool IsAlive()
    {
        return (GetGameSequence() != SaveData.GameSequence.GameOver);
    }

    /// <summary>
    /// The post-combat reward step still counts as being in battle.
    /// </summary>
    public bool IsInBattle()
    {
        return GetGameSequence() == SaveData.GameSequence.InBattle || GetGameSequence() == SaveData.GameSequence.BattlePostCombatRewards;
    }

    public bool IsInBattleIntro()
    {
        return GetGameSequence() == SaveData.GameSequence.BattleIntro;
    }

    /// <summary>
    /// False both before a run starts (Initial, including when no save is loaded) and after it ends
    /// (GameOver).
    /// </summary>
    public bool IsInActiveGameplay()
    {
        return GetGameSequence() != SaveData.GameSequence.GameOver && GetGameSequence() != SaveData.GameSequence.Initial;
    }

    /// <summary>
    /// Initial is the fallback when no run save is loaded, so callers never get a null sequence.
    /// </summary>
    public SaveData.GameSequence GetGameSequence()
    {
        if (ActiveSaveData == null)
        {
            return SaveData.GameSequence.Initial;
        }
        return ActiveSaveData.GetGameSequence();
    }

    /// <summary>
    /// Setting the sequence it already has does nothing: no log, no signal, no save. Any real
    /// change needs a loaded ActiveSaveData, because it is dereferenced without a null check.
    /// Entering BattleIntro or BattlePostCombatRewards also records the HP/gold checkpoint. The
    /// signal carries the previous sequence, and listeners can read the new one through
    /// GetGameSequence.
    /// </summary>
    public void SetGameSequence(SaveData.GameSequence setGameSequence, bool writeToFile = true)
    {
        SaveData.GameSequence currGameSequence = GetGameSequence();

        if (currGameSequence != setGameSequence)
        {
            Log.Info(LogGroups.Gameflow, $"Changing GameSequence from {currGameSequence} to {setGameSequence}.", LogOptions.Summary);
            
            ActiveSaveData.SetGameSequence(setGameSequence);

            // Recording the checkpoint after the new sequence is stored and before the signal and
            // save lets the checkpoint be written in the same save.
            if (setGameSequence == SaveData.GameSequence.BattleIntro 
                || setGameSequence == SaveData.GameSequence.BattlePostCombatRewards)
            {
                SetHPGoldCheckpoint();
            }

            gameSequenceChangedSignal?.Dispatch(currGameSequence);

            // writeToFile is passed through, so callers such as BattleComplete can defer the disk
            // write and save once at the end.
            Save(writeToFile);
        }
    }

    /// <summary>
    /// Stores max tower HP, current tower HP and gold together, read at the moment of the call.
    /// </summary>
    void SetHPGoldCheckpoint()
    {
        ActiveSaveData.SetHPGoldCheckpoint(GetMaxTowerHP(), GetTowerHP(), GetGold());
    }

    /// <summary>
    /// Marks the post-combat step without writing to disk, because a full Save(true) follows at the
    /// end. In a test scenario it returns right after the sequence change and skips recording, node
    /// advance and relic effects.
    /// </summary>
    public void BattleComplete()
    {
        SetGameSequence(SaveData.GameSequence.BattlePostCombatRewards, false);

        if (InTestScenario)
        {
            return;
        }

        // The scenario data is read before AdvanceToNextNode moves the distance, so the relic
        // effects below get the battle that just ended.
        ScenarioData scenarioData = GetCurrentScenarioData();
        if (HasCurrentScenario())
        {
            int currentRunDistance = GetCurrentDistance();
            // The distance and scenario index are read before the advance, so the record describes
            // the battle that was just won.
            int scenarioIndex = GetRunState().GetScenarioIndex(currentRunDistance);

            ActiveSaveData.RecordBattleComplete(GetRunState().GetLoopIndex(), currentRunDistance, scenarioIndex, turnsLasted, totalWaves, scenarioData.GetDifficulty(), GetAllGameData());

            if (GetTrialEnabled())
            {
                IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.BattlesWonWithTrial, 1);
            }

            QueueTrueFinalBossStoryEvent();
        }
        
        // The distance mutators and trial generation run after this advance, so they work from the
        // updated distance.
        AdvanceToNextNode();
        
        RegionRunSetupHelper.AddRunDistanceMutators(this);
        RegionRunSetupHelper.GenerateTrialBasedOnRunDistance(this);
        
        relicManager.ApplyEndOfBattleRelicEffects(scenarioData);

        Save(true);
    }

    /// <summary>
    /// Records a loss only when there is a current scenario and a combat manager. The stored value
    /// is the first out value divided by the second, for example 100 / 25 = 4.0. When the second
    /// value is 0, both are forced to 1, giving 1.0 instead of a division by zero.
    /// </summary>
    public void BattleLost()
    {
        if (HasCurrentScenario() && combatManager != null)
        {
            combatManager.GetBossHPAtGameLoss(out var maxHp, out var loseHp);
            if (loseHp == 0)
            {
                maxHp = 1;
                loseHp = 1;
            }
            float bossHpAtGameLoss = maxHp / (float)loseHp;
            int currentRunDistance = GetCurrentDistance();
            ActiveSaveData.RecordBattleLost(GetRunState().GetLoopIndex(), currentRunDistance, GetRunState().GetScenarioIndex(currentRunDistance), turnsLasted, totalWaves, bossHpAtGameLoss, GetCurrentScenarioData().GetDifficulty(), GetAllGameData());
        }
    }

    /// <summary>
    /// Every ability-disable member below does nothing, or returns false, when no run save is
    /// loaded.
    /// </summary>
    public bool HasAbilityBeenPermanentlyDisabled(string abilityId)
    {
        return ActiveSaveData?.HasAbilityBeenPermanentlyDisabled(abilityId) ?? false;
    }

    public void SetAbilityPermanentlyDisabled(string abilityId)
    {
        ActiveSaveData?.SetAbilityPermanentlyDisabled(abilityId);
    }

    public void ResetPermanentlyDisabledAbilities()
    {
        ActiveSaveData?.ResetPermanentlyDisabledAbilities();
    }

    /// <summary>
    /// Restores the cap to the balance default and then empties the amount. Each step dispatches
    /// its own signals.
    /// </summary>
    public void ResetDragonsHoard()
    {
        ResetDragonsHoardCap();
        ResetDragonsHoardAmount();
    }

    public void ResetDragonsHoardCap()
    {
        SetDragonsHoardCap(GetBalanceData().GetInitialDragonsHoardCap());
    }

    public void ResetDragonsHoardAmount()
    {
        SetDragonsHoardAmount(0);
    }

    public int GetDragonsHoardCap()
    {
        return ActiveSaveData?.GetDragonsHoardCap() ?? 0;
    }

    /// <summary>
    /// Stores the cap without clamping it. AdjustDragonsHoardCap does the clamping. It also does
    /// not shrink an amount that is above the new cap.
    /// </summary>
    public void SetDragonsHoardCap(int cap)
    {
        int prevCap = GetDragonsHoardCap();
        
        Log.Info(LogGroups.Gameplay, $"Setting Dragons Hoard cap {prevCap} => {cap}");
        ActiveSaveData?.SetDragonsHoardCap(cap);
        // Both hoard signals fire even when the cap stays the same, so listeners always refresh
        // after this call.
        dragonsHoardAmountChangedSignal.Dispatch(GetDragonsHoardAmount());
        dragonsHoardChangedSignal.Dispatch(new DragonsHoardChangedSignalData
        {
            newAmount = GetDragonsHoardAmount(),
            cap = cap,
            prevAmount = GetDragonsHoardAmount(),
        });
    }

    /// <summary>
    /// Keeps the new cap between 0 and the balance maximum. For example, cap 40 + 30 with a maximum
    /// of 60 becomes 60, and cap 10 - 20 becomes 0.
    /// </summary>
    public void AdjustDragonsHoardCap(int amount)
    {
        int adjustedCap = Mathf.Clamp(GetDragonsHoardCap() + amount, 0, GetBalanceData().GetMaxDragonsHoard());
        SetDragonsHoardCap(adjustedCap);
    }

    public int GetDragonsHoardAmount()
    {
        return ActiveSaveData?.GetDragonsHoardAmount() ?? 0;
    }

    /// <summary>
    /// Unlike the Adjust methods, this stores the value unclamped and signals even if nothing
    /// changed. The previous amount is read first so the change signal can carry both values.
    /// </summary>
    public void SetDragonsHoardAmount(int amount)
    {
        int prevAmount = GetDragonsHoardAmount();

        Log.Info(LogGroups.Gameplay, $"Setting Dragons Hoard amount {prevAmount} => {amount}");
        ActiveSaveData?.SetDragonsHoardAmount(amount);
        dragonsHoardAmountChangedSignal.Dispatch(amount);
        dragonsHoardChangedSignal.Dispatch(new DragonsHoardChangedSignalData
        {
            newAmount = amount,
            cap = GetDragonsHoardCap(),
            prevAmount = prevAmount,
        });
    }

    /// <summary>
    /// Coroutine form used during combat. Preview mode changes nothing. The amount is clamped to
    /// between 0 and the current cap: with cap 50, amount 30 and +40, the result is 50. An
    /// unchanged result skips the signals and the manager callbacks.
    /// </summary>
    public IEnumerator AdjustDragonsHoard(int amount, ICoreGameManagers coreGameManagers)
    {
        if (PreviewMode)
        {
            yield break;
        }

        int prevAmount = GetDragonsHoardAmount();
        int adjustedAmount = Mathf.Clamp(prevAmount + amount, 0, GetDragonsHoardCap());

        if (adjustedAmount != prevAmount)
        {
            ActiveSaveData?.SetDragonsHoardAmount(adjustedAmount);
            // The amount is stored directly, so each signal below is dispatched once.
            dragonsHoardAmountChangedSignal.Dispatch(adjustedAmount);
            dragonsHoardChangedSignal.Dispatch(new DragonsHoardChangedSignalData
            {
                newAmount = adjustedAmount,
                cap = GetDragonsHoardCap(),
                prevAmount = prevAmount,
            });

            // The card manager's reaction finishes before the monster manager's starts, because
            // each is yielded in turn.
            yield return coreGameManagers.GetCardManager().OnDragonsHoardChanged();
            yield return coreGameManagers.GetMonsterManager().OnDragonsHoardChanged();
        }
    }

    /// <summary>
    /// Don't call this from within combat. Combat will save/load its GameState and could cause an inconsistency.
    /// </summary>
    public void AdjustDragonsHoardOutOfCombat(int amount)
    {
        // Same clamping and signalling as AdjustDragonsHoard, but synchronous. It does not check
        // preview mode and does not notify the card or monster managers.
        int prevAmount = GetDragonsHoardAmount();
        int adjustedAmount = Mathf.Clamp(prevAmount + amount, 0, GetDragonsHoardCap());

        if (adjustedAmount != prevAmount)
        {
            ActiveSaveData?.SetDragonsHoardAmount(adjustedAmount);
            dragonsHoardAmountChangedSignal.Dispatch(adjustedAmount);
            dragonsHoardChangedSignal.Dispatch(new DragonsHoardChangedSignalData
            {
                newAmount = adjustedAmount,
                cap = GetDragonsHoardCap(),
                prevAmount = prevAmount,
            });
        }
    }

    public bool IsForgeToggleActive()
    {
        return ActiveSaveData?.IsForgeToggleActive() ?? false;
    }

    public void ToggleForgeActive()
    {
        SetForgeToggleActive(!IsForgeToggleActive());
    }

    /// <summary>
    /// Writes only on a real change, so the log line appears once per toggle. A change needs an
    /// active run save.
    /// </summary>
    public void SetForgeToggleActive(bool isActive)
    {
        if (IsForgeToggleActive() != isActive)
        {
            ActiveSaveData.SetForgeToggleActive(isActive);

            Log.Info(LogGroups.Gameplay, $"Set 'Forge Active': {IsForgeToggleActive()}");
        }
    }

    public void ResetForgePoints()
    {
        SetForgePoints(0);
    }

    public int GetForgePoints()
    {
        return ActiveSaveData?.GetForgePoints() ?? 0;
    }

    /// <summary>
    /// Does nothing when the value is unchanged. Only increases add to the ForgePointsGained run
    /// stat and play the increase sound. The stored value is never below 0. The signal passes the
    /// new value first and the old value second.
    /// </summary>
    public void SetForgePoints(int setPoints)
    {
        int prevPoints = GetForgePoints();

        if (prevPoints != setPoints)
        {
            int amountChange = setPoints - prevPoints;

            if (amountChange > 0)
            {
                // Only track increases
                IncrementRunStat(RunStat.StatType.ForgePointsGained, amountChange);

                allGameManagers.GetSoundManager().PlaySfx("UI_ForgePoints_Increase", AudioSfxPriority.Normal);
            }

            ActiveSaveData.SetForgePoints(Mathf.Max(0, setPoints));

            Log.Info(LogGroups.Gameplay, $"Change Forge Points: {prevPoints} => {setPoints}");

            forgePointsChangedSignal.Dispatch(setPoints, prevPoints);
        }
    }

    /// <summary>
    /// A played card adds its own forge bonus on top of amount, and the total goes through
    /// SetForgePoints, which floors it at 0.
    /// </summary>
    public void AdjustForgePoints(int amount, CardState cardStatePlayed = null)
    {
        int newAmount = GetForgePoints() + amount;

        if (cardStatePlayed != null)
        {
            newAmount += cardStatePlayed.GetAdditionalForgeAmount(cardStatistics);
        }

        SetForgePoints(newAmount);
    }

    public int GetGold()
    {
        return ActiveSaveData?.GetGold() ?? 0;
    }

    /// <summary>
    /// Needs an active run save, because the previous gold is read without a null check. Stored
    /// gold never goes below 0. In preview mode the value is stored but no stat, log or signal is
    /// produced. A total reset is never counted as earned gold.
    /// </summary>
    public void SetGold(int setGold, bool isTotalReset = false)
    {
        int prevGold = ActiveSaveData.GetGold();
        ActiveSaveData.SetGold(Mathf.Max(0, setGold));

        if (!PreviewMode)
        {
            // Only count positive changes to gold.
            if (!isTotalReset && setGold > prevGold)
            {
                IncrementRunStat(RunStat.StatType.GoldEarned, setGold - prevGold);
            }

            Log.Info(LogGroups.Gameplay, $"Adjusting gold by {prevGold} => {setGold}");

            goldChangedSignal.Dispatch(new GoldChangedSignalData()
            {
                prevGold = prevGold,
                newGold = setGold,
                IsTotalReset = isTotalReset
            });

            // Gold changes also refresh the pyre attack display, since the displayed attack is
            // read again here.
            pyreAttackChangedSignal.Dispatch(GetDisplayedPyreAttack(), GetDisplayedPyreNumAttacks());
        }
    }

    /// <summary>
    /// Only rewards with a positive amount are changed. Costs and negative amounts pass through
    /// unchanged. A reward is scaled by the GoldRewardMultiplier rule (default 1) and floored. It
    /// can then be changed by each relic effect that modifies trial gold rewards, and is finally
    /// rounded to a multiple of roundIncrement with a minimum of one increment. For example, 12 at
    /// 1.5 gives 18, which rounds to 20, while 2 rounds to 0 and is raised to 5.
    /// </summary>
    public int GetAdjustedGoldAmount(int amount, bool isReward = false, bool applyTrialDataModifiers = false, int roundIncrement = 5)
    {
        if (isReward && amount > 0)
        {
            float goldMultiplier = mutableRules.GetRule(MutableRules.Condition.GoldRewardMultiplier, 1.0f);
            amount = Mathf.FloorToInt(amount * goldMultiplier);

            if (applyTrialDataModifiers)
            {
                // The list comes from a pool and is returned when the using scope ends, so it must
                // not be kept past this block.
                using var usingList = GenericPools.GetList<IRelicEffectModifyTrialGoldRewards>(out var relicEffects);
                foreach (var goldReward in relicManager.GetRelicEffects(relicEffects))
                {
                    amount = goldReward.GetModifiedGoldAmount(amount);
                }
            }

            // Round to the nearest increment. If value < increment, select increment as value
            amount = (int)System.Math.Round(amount / (float)roundIncrement) * roundIncrement;
            if (amount < roundIncrement)
            {
                amount = roundIncrement;
            }
        }

        return amount;
    }
    
    /// <summary>
    /// Returns the delta after reward adjustment, not the resulting balance. Negative deltas add to
    /// coins spent and to the relic's gold-spent total. Positive deltas add to coins earned.
    /// </summary>
    public int AdjustGold(int amount, bool isReward = false, bool applyTrialDataModifiers = false)
    {
        amount = GetAdjustedGoldAmount(amount, isReward, applyTrialDataModifiers);
        if (amount != 0)
        {
            int newGoldAmount = GetGold() + amount;
            SetGold(newGoldAmount, false);

            if (amount < 0)
            {
                IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.CoinsSpents, -amount);

                RelicPersistentState relicPersistentState = GetRelicPersistentState();
                relicPersistentState.SetGoldSpent(relicPersistentState.GetGoldSpent() + (-amount));
            }
            else
            {
                IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.SoulCoinsEarned, amount);
            }
        }
        
        // Runs even when the adjusted amount is 0.
        CheckForNewUnlocks();

        return amount;
    }

    public bool CanAfford(int cost)
    {
        return GetGold() >= cost;
    }

    /// <summary>
    /// Every message counts as already seen in multiplayer runs, test scenarios and demo builds, so
    /// none of them is shown there. Only in other cases is the metagame save asked.
    /// </summary>
    public bool HasSeenOneTimeMessage(OneTimeMessage message)
    {
        if (IsMultiplayerRun())
        {
            return true;
        }

        if (InTestScenario)
        {
            return true;
        }

        if (CoreUtil.IsPaxDemoBuild())
        {
            return true;
        }

        return metagameSaveData.HasSeenOneTimeMessage(message);
    }

    /// <summary>
    /// Writes to the metagame save with no multiplayer or test check, unlike HasSeenOneTimeMessage.
    /// </summary>
    public void MarkOneTimeMessageComplete(OneTimeMessage message)
    {
        metagameSaveData.MarkOneTimeMessageComplete(message);
    }

    public int GetNumBattlesWon()
    {
        return ActiveSaveData?.GetNumBattlesWon() ?? 0;
    }

    /// <summary>
    /// Unlike the getters that fall back on null, this group of score and record accessors expects
    /// a loaded run save.
    /// </summary>
    public int GetScore()
    {
        return ActiveSaveData.GetScore(allGameData.GetBalanceData(), IsEndlessRun);
    }

    public List<CompletedBattleRecord> GetBattleRecords()
    {
        return ActiveSaveData.GetBattleRecords();
    }

    public CompletedBattleRecord GetBattleRecord(int battleIndex)
    {
        return ActiveSaveData.GetBattleRecord(battleIndex);
    }

    public bool IsVictorious()
    {
        return GetVictorySectionState() == VictorySectionState.Victory;
    }

    public bool IsVictoriousAfterGameOver()
    {
        return ActiveSaveData.IsVictoriousAfterGameOver(GetBalanceData());
    }

    public VictoryType GetVictoryTypeAfterGameOver()
    {
        return ActiveSaveData.GetVictoryTypeAfterGameOver(GetBalanceData(), out _);
    }

    public int GetCombatScore()
    {
        return ActiveSaveData.GetCombatScore();
    }

    /// <summary>
    /// Adds to the stored combat score. A negative score lowers it, with no clamping.
    /// </summary>
    public void AdjustCombatScore(int score)
    {
        int currentScore = ActiveSaveData.GetCombatScore();
        ActiveSaveData.SetCombatScore(currentScore + score);
    }

    public void ResetCombatScore()
    {
        ActiveSaveData.SetCombatScore(0);
    }

    /// <summary>
    /// The signal lets listeners read the changed result of GetActiveGameSpeed.
    /// </summary>
    public void SetActiveTimingLudacrisMode(bool setActiveTimingLudacrisMode)
    {
        activeTimingLudacrisMode = setActiveTimingLudacrisMode;
        gameSpeedChangedSignal?.Dispatch();
    }

    /// <summary>
    /// The preview copy of the run save is made only when preview mode switches from off to on.
    /// Setting the same value again does not make a new copy. Turning preview mode off also turns
    /// off preview-mode logging.
    /// </summary>
    public bool PreviewMode
    {
        get
        {
            return _previewMode;
        }

        set
        {
            if (_previewMode != value)
            {
                Log.SetGameIsInPreviewMode(value);

                if (!value)
                {
                    Log.SetAllowPreviewModeLogs(false);
                }

                if (value)
                {
                    previewSaveData = ActiveSaveData.CreatePreviewCopy();
                }
            }
            _previewMode = value;
        }
    }

    public void ToggleGameSpeed()
    {
        preferencesManager.ToggleGameSpeed();
        gameSpeedChangedSignal?.Dispatch();
    }

    /// <summary>
    /// Checks in order: preview or undo mode, and fast replay playback, both force Instant. Replay
    /// verification forces SuperUltra. Otherwise the preference is used, with Normal when there is
    /// no preferences manager. Ludacris mode then shifts the speed up one step: Normal to Fast,
    /// Fast to Ultra, Ultra to SuperUltra. SuperUltra and Instant stay as they are.
    /// </summary>
    public SaveManager.GameSpeed GetActiveGameSpeed()
    {
        if (PreviewMode || IsInUndoMode)
        {
            return GameSpeed.Instant;
        }

        if (GameObjectUtil.OrNull(GameObjectUtil.OrNull(allGameManagers)?.GetReplayManager())?.IsPlayingFast() == true)
        {
            return GameSpeed.Instant;
        }

        if (GameObjectUtil.OrNull(GameObjectUtil.OrNull(allGameManagers)?.GetReplayManager())?.IsVerifying() == true)
        {
            return SaveManager.GameSpeed.SuperUltra;
        }

        SaveManager.GameSpeed retVal = GameSpeed.Normal;

        if (preferencesManager)
        {
            retVal = preferencesManager.GameSpeedMode;
        }

        // if the ludicris mode override is set, shift the speed up by one level
        if (activeTimingLudacrisMode)
        {
            switch (retVal)
            {
                case GameSpeed.Normal: return GameSpeed.Fast;
                case GameSpeed.Fast: return GameSpeed.Ultra;
                case GameSpeed.Ultra: return GameSpeed.SuperUltra;
            }
        }

        return retVal;
    }

    /// <summary>
    /// Maps the speed from GetActiveGameSpeed to the matching timing block. Normal, and any speed
    /// not listed, uses the normal timings.
    /// </summary>
    public BalanceData.TimingData GetActiveTiming()
    {
        switch (GetActiveGameSpeed())
        {
            case GameSpeed.Fast:
                return allGameData.GetBalanceData().GetFastTimingData();
            case GameSpeed.Ultra:
                return allGameData.GetBalanceData().GetUltraTimingData();
            case GameSpeed.SuperUltra:
                return allGameData.GetBalanceData().GetSuperUltraTimingData();
            case GameSpeed.Instant:
                return allGameData.GetBalanceData().GetInstantTimingData();
        }

        return allGameData.GetBalanceData().GetNormalTimingData();
    }

    public string GetPlatformUserId()
    {
        return platformServices.GetPlayerUniquePlatformID();
    }

    public string GetPlatformUserDisplayName()
    {
        return platformServices.GetPlayerDisplayName();
    }

    public IReadOnlyList<string> GetRecentSharecodes()
    {
        return metagameSaveData.GetRecentSharecodes();
    }

    public void AddRecentSharecode(string sharecode)
    {
        metagameSaveData.AddRecentSharecode(sharecode, this);
    }

    public string GetStoryState()
    {
        return ActiveSaveData?.GetStoryState() ?? string.Empty;
    }

    public void SetStoryState(string state)
    {
        ActiveSaveData.SetStoryState(state);
    }

    public void SetEventCachedCardState(CardState cardState)
    {
        ActiveSaveData.SetEventCachedCardState(cardState);
    }
    
    public CardState GetEventCachedCardState()
    {
        return ActiveSaveData?.GetEventCachedCardState();
    }
    
    /// <summary>
    /// Fills the list the caller passes in. The list is left untouched when no run save is loaded.
    /// </summary>
    public void GetEventCachedCardDuplicatesState(List<CardState> cardStates)
    {
        if (ActiveSaveData is null)
        {
            return;
        }
        
        ActiveSaveData.GetEventCachedCardDuplicatesState(cardStates);
    }

    public int GetRelicBattleCount(RelicState relicState)
    {
        if (ActiveSaveData is null)
        {
            return 0;
        }

        // The run length is passed along, so the count depends on the length of the current run.
        return ActiveSaveData.GetRelicBattleCount(relicState, GetRunLength());
    }

    public StoryRecord GetStoryRecord()
    {
        return ActiveSaveData.GetStoryRecord();
    }

    public bool IsEndlessStartRunDraftCompleted()
    {
        return ActiveSaveData?.IsEndlessStartRunDraftCompleted() ?? false;
    }

    /// <summary>
    /// Persists at once, so the draft is not offered again after a reload.
    /// </summary>
    public void SetEndlessStartRunDraftCompleted()
    {
        ActiveSaveData?.SetEndlessStartRunDraftCompleted(true);
        Save(true);
    }

    public bool AreRunOpeningRewardsCompleted()
    {
        return ActiveSaveData?.AreRunOpeningRewardsCompleted() ?? false;
    }

    /// <summary>
    /// Also saves right away, like SetEndlessStartRunDraftCompleted.
    /// </summary>
    public void SetRunOpeningRewardsCompleted()
    {
        ActiveSaveData?.SetRunOpeningRewardsCompleted(true);
        Save(true);
    }

    public RelicPersistentState GetRelicPersistentState()
    {
        return ActiveSaveData?.GetRelicPersistentState();
    }

    public ReplayData.IExternalAccess GetReplayData()
    {
        return ActiveSaveData?.GetReplayData() ?? ReplayData.Null;
    }

    public ReplayData GetReplayDataRaw()
    {
        return ActiveSaveData?.GetReplayData();
    }

    /// <summary>
    /// Looks up the post-battle reward slot at the given distance by using
    /// RewardState.POST_BATTLE_REWARD_INDEX as the location index.
    /// </summary>
    public List<RewardState> GetPostBattleRewardsAtDistance(int distance)
    {
        return ActiveSaveData.GetRewardStates(new RewardState.Location(distance, RewardState.POST_BATTLE_REWARD_INDEX));
    }

    public List<RewardState> GetRewardsAtDistance(RewardState.Location location, bool unclaimedOnly = false)
    {
        return ActiveSaveData.GetRewardStates(location, unclaimedOnly);
    }

    public List<MerchantGoodState> GetMerchantGoodsAtDistance(RewardState.Location location, bool activeOnly = false)
    {
        return ActiveSaveData.GetMerchantGoodStates(location, activeOnly);
    }

    public StoryEventState GetStoryEventAtDistance(int distance, int index)
    {
        return ActiveSaveData.GetStoryEventAtIndex(distance, index);
    }

    public bool HasStoryEventAtDistance(int distance, int index)
    {
        return ActiveSaveData.HasStoryEventAtIndex(distance, index);
    }

    public string GetActiveSaveInitialBuildNumber()
    {
        return ActiveSaveData?.GetBuildVersion().number ?? string.Empty;
    }

    /// <summary>
    /// Collectable relics whose required DLC is not enabled for the current run are silently
    /// dropped. All other relics are stored with the giver and location.
    /// </summary>
    public void AddPregeneratedRelicReward(IRewardGiver giver, RewardState.Location location, RelicRewardData relicReward, bool fromReroll = false)
    {
        RelicData relicData = relicReward.GetRelicData();

        var shouldAdd = true;

        if (relicData is CollectableRelicData collectableData)
        {
            var requiredDlc = collectableData.GetRequiredDLC();
            if (!IsDlcEnabledForCurrentRun(requiredDlc))
            {
                shouldAdd = false;
            }
        }

        if (shouldAdd)
        {
            ActiveSaveData.AddPregeneratedRelicReward(giver, location, relicReward, fromReroll);
        }
    }

    public void RemovePregeneratedRelicReward(IRewardGiver giver, RewardState.Location location)
    {
        ActiveSaveData?.RemovePregeneratedRelicReward(giver, location);
    }

    /// <summary>
    /// Same DLC filter as the RelicRewardData overload, applied to a bare RelicData.
    /// </summary>
    public void AddPregeneratedRelicReward(IRewardGiver giver, RewardState.Location location, RelicData relicData, bool fromReroll = false)
    {
        var shouldAdd = true;

        if (relicData is CollectableRelicData collectableData)
        {
            var requiredDlc = collectableData.GetRequiredDLC();
            if (!IsDlcEnabledForCurrentRun(requiredDlc))
            {
                shouldAdd = false;
            }
        }

        if (shouldAdd)
        {
            ActiveSaveData.AddPregeneratedRelicReward(giver, location, relicData, fromReroll);
        }
    }

    public List<SaveData.PregeneratedRelicReward> GetPregeneratedRelicRewards()
    {
        return ActiveSaveData.GetPregeneratedRelicRewards();
    }

    public List<SaveData.PregeneratedRelicReward> GetRerolledPregeneratedRelicRewards()
    {
        return ActiveSaveData.GetRerolledPregeneratedRelicRewards();
    }

    /// <summary>
    /// While the merchant screen exists, counts the rerolled relic rewards recorded at the current
    /// distance and branch, and returns whether that count has reached 3. When the merchant screen
    /// is absent, the result is always true.
    /// </summary>
    public bool CanRerollItems()
    {
        // if we are at a shop, check the reroll count at the current location.
        if (screenManager?.GetScreen(ScreenName.Merchant) != null)
        {
            int sum = 0;
            foreach(var item in GetRerolledPregeneratedRelicRewards())
            {
                var location = item.id.location;
                if (location.Distance == GetCurrentDistance() && location.Branch == GetCurrentBranch())
                {
                    sum++;
                }
            }
            return sum >= 3;
        }
        // if we are not at a shop, we are not restricted.
        else
        {
            return true;
        }
    }

    /// <summary>
    /// Clears the goods at the location (the second argument is true) before generating a new set,
    /// so the list passed in keeps those items out of the new goods.
    /// </summary>
    public void RerollMerchantGoodsAtCurrentDistance(RewardState.Location location, List<MerchantGoodState> excludedItems)
    {
        ActiveSaveData.ClearMerchantGoodStates(location, true);

        Log.Info(LogGroups.Gameflow, $"Reroll merchant items at {location}");
        GenerateMerchantGoodsAtDistance(location.Distance, location.Branch, location.Index, false, excludedItems, true);
    }

    /// <summary>
    /// Unclaims all rewards and merchant goods at the current distance, using the same -1 location
    /// argument that AdvanceToNextNode uses for merchant goods.
    /// </summary>
    public void ResetNode()
    {
        GetRewardsAtDistance(new RewardState.Location(GetCurrentDistance(), -1)).ForEach(r => r.UnclaimReward());
        GetMerchantGoodsAtDistance(new RewardState.Location(GetCurrentDistance(), -1)).ForEach(r => r.UnclaimReward());
    }

    /// <summary>
    /// Moves the run one node forward: distance, battles-completed count and the random manager's
    /// node step. Rewards are generated only while the new distance is still inside the run length.
    /// In a region run, a distance that needs region selection is skipped here, because its rewards
    /// are generated after the selection is made.
    /// </summary>
    public void AdvanceToNextNode()
    {
        RunState runState = GetRunState();

        runState.IncrementDistance();
        runState.IncrementNumBattlesCompleted();
        RandomManager.AdvanceToNextNode();

        // And load up rewards for the next battle
        if (runState.GetCurrentDistance() < GetRunLength())
        {
            if (IsRegionRun && RegionRunSetupHelper.IsRegionSelectionRequiredForDistance(runState.GetCurrentDistance()))
            {
                // Rewards generated after clicking the region selection
            }
            else
            {
                GenerateRewardsForCurrentDistance();

                // With this structure, we always want to reset (re-claim) items in case the player wins under the threshold for rerolling
                // after initially rushing past threshold, whether at before or after battle states.
                GetMerchantGoodsAtDistance(new RewardState.Location(GetCurrentDistance(), -1)).ForEach(r => r.UnclaimReward());
            }
        }
    }

    public void SetupNodes()
    {
        // The run length is read once. The per-distance loops below use it, while branch counts
        // are read again for each distance.
        int runLength = GetRunState().GetRunLength();

        // Every earlier pregenerated state and cache is wiped first, so calling this again
        // rebuilds the map from scratch instead of adding to it.
        ActiveSaveData.ClearAllPregeneratedRelicRewards();
        ActiveSaveData.ClearAllMerchantGoodStates();
        ActiveSaveData.ClearAllStoryEventStates();
        ActiveSaveData.ClearAllFollowupEventStates();
        ActiveSaveData.ClearAllRewardStates();
        RewardNodeData.ClearCaches();

        if (IsRegionRun)
        {
            // Trial Node data populated ahead of time for region distribution weights
            RegionRunSetupHelper.GenerateTrialBasedOnRunDistance(this);
        }
        else
        {
            GenerateTrials();
        }

        // Bosses are generated after trials in both run kinds.
        GenerateBosses();

        if (IsRegionRun)
        {
            // Region runs place their nodes through the helper before story events and relic
            // rewards are generated for each branch. Each distance then gets its region mutator
            // reward data.
            RegionRunSetupHelper.DistributeNodes(this, relicManager);

            for (int i = 0; i < runLength; i++)
            {
                // Generates across ALL branches.
                int branchCount = GetRunState().GetNumBranchesAtDistance(i);
                for (int j = 0; j < branchCount; j++)
                {
                    GenerateStoryEventsAtDistance(i, j);
                    GenerateRelicRewardsAtDistance(i, j, branchCount);
                }

                // Region mutators
                RegionRunSetupHelper.SetupRegionMutatorRewardData(this, i);
            }
        }
        else
        {
            for (int i = 0; i < runLength; i++)
            {
                // Resolve the node data ahead of time so that certain nodes (like merchants) can be distributed
                // evening on a branch aspect.
                int branchCount = GetRunState().GetNumBranchesAtDistance(i);
                // Draws one branch index per distance from the Rewards random stream. That branch
                // is passed true for the guaranteed-merchant flag, and every other branch gets
                // false.
                int branchWithGuaranteedMerchant = RandomManager.Range(0, branchCount, RngId.Rewards);
                for (int j = 0; j < branchCount; j++)
                {
                    // The nodes for each branch are resolved and stored on the run state before
                    // that branch's story events and relic rewards are generated.
                    ResolveRandomMapNodesAtDistance(i, j, out var nodes, j == branchWithGuaranteedMerchant);
                    GetRunState().AddRandomizedMapNodesToDistance(i, j, nodes);

                    GenerateStoryEventsAtDistance(i, j);
                    GenerateRelicRewardsAtDistance(i, j, branchCount);
                }
            }
        }

        // Reroll relic rewards come in a separate pass after every distance and branch has its
        // first rewards.
        for (int i = 0; i < runLength; i++)
        {
            for (int j = 0; j < GetRunState().GetNumBranchesAtDistance(i); j++)
            {
                GenerateRerollRelicRewardsAtDistance(i, j);
            }
        }

        // Only the current distance gets its full rewards now. Later distances get theirs from
        // AdvanceToNextNode as the run reaches them.
        GenerateRewardsForCurrentDistance();
    }
}
