/*
 * Turns battle events into persistent tracked counters and turns those counters into unlocks of
 * classes, pyre hearts, room cosmetics, mastery frames and souls. The IncrementTrackedValue*
 * methods bump counters through IncrementTrackedValueForUnlocks. CheckForNewUnlocks then walks
 * each unlockable kind and tests its UnlockCriteria with IsUnlockCriteriaMet, which takes its
 * target from trackedValueTargets (filled by RefreshTrackedValueTargets) when one exists and from
 * the criteria's own parameter otherwise. A new unlock is written to metagameSaveData, queued as a
 * pending unlock, reported to analytics and, for most kinds, dispatched on a signal. At run start,
 * SetUnlockProgressAtStartOfRun stores a progress snapshot of the game-over screen's items on the
 * active save data, and GetUnlockProgressAtStartOfRun reads it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using LansaLix.Loading;
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;

public sealed partial class SaveManager : MonoBehaviour, IProvider, IClient
{
 public bool SelectedRoomFromUserInput { get; set; }

    /// <summary>
    /// Counts a unit death toward kill-based unlocks, but only when the victim is dead and on
    /// Team.Type.Heroes; any other death changes nothing and skips the unlock check. The victim is
    /// used on the first line without a null check, so callers must pass one. damageSourceCard and
    /// attacker may be null, and their checks are then skipped.
    /// </summary>
    public void IncrementTrackedValueUnitDeath(CardState damageSourceCard, CharacterState attacker, CharacterState victim)
    {
        bool num = victim.IsDead && victim.GetTeamType() == Team.Type.Heroes;
        if (num)
        {
            // A spell kill needs a Spell-type card that is not any ability; both spell counters go
            // up together on the same kill.
            if (damageSourceCard != null && damageSourceCard.GetCardType() == CardType.Spell &&
                !damageSourceCard.IsAnyAbility())
            {
                IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.EnemiesDefeatedWithSpells);
                IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue
                    .SoulEnemyUnitsKilledWithSpells);
            }

            // The pyre-heart and champion checks are independent, so an attacker matching both
            // would raise both counters.
            if ((attacker != null))
            {
                if (attacker.IsPyreHeart())
                {
                    IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.SoulEnemyUnitsKilledWithPyre);
                }

                if (attacker.IsChampion())
                {
                    IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.SoulEnemyUnitsKilledWithChampion);
                }
            }

            // These checks look only at the victim, so they count whatever killed it, including a
            // null attacker.
            if (victim.IsTreasureCollector())
            {
                IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.SoulTreasureCollectorsKilled);
            }

            // "hivemind" is the status effect id looked up on the victim; any victim carrying it
            // counts as infested.
            if (victim.HasStatusEffect("hivemind"))
            {
                IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.SoulEnemyUnitsWithInfestedKilled);
            }

            // Boss and clan counters exist only for region runs. Both classes are fetched once
            // here and shared by the boss block and the per-kill clan block below.
            if (IsRegionRun)
            {
                ClassData mainClass = GetMainClass();
                ClassData subClass = GetSubClass();
                // Every boss kill raises SoulKillAnyBoss; the subtype chain after it is an
                // else-if, so at most one region or Lifemother counter is added, the first
                // matching subtype winning in the order listed.
                if (victim != null && victim.IsAnyBoss())
                    {
                        IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.SoulKillAnyBoss);
                        if (victim.GetHasSubtype(SubtypeManager.GetSubtypeData(
                            "SubtypesData_SoulSavior_Region1_FlyingBoss")))
                        {
                            IncrementTrackedValueForUnlocks(
                                MetagameSaveData.TrackedValue.SoulKillRegion1Boss);
                        }
                        else if (victim.GetHasSubtype(SubtypeManager.GetSubtypeData(
                            "SubtypesData_SoulSavior_Region2_FlyingBoss")))
                        {
                            IncrementTrackedValueForUnlocks(
                                MetagameSaveData.TrackedValue.SoulKillRegion2Boss);
                        }
                        else if (victim.GetHasSubtype(SubtypeManager.GetSubtypeData(
                            "SubtypesData_SoulSavior_Region3_FlyingBoss")))
                        {
                            IncrementTrackedValueForUnlocks(
                                MetagameSaveData.TrackedValue.SoulKillRegion3Boss);
                        }
                        else if (victim.GetHasSubtype(SubtypeManager.GetSubtypeData(
                            "SubtypesData_SoulSavior_Region4_FlyingBoss")))
                        {
                            IncrementTrackedValueForUnlocks(
                                MetagameSaveData.TrackedValue.SoulKillRegion4Boss);
                        }
                        else if (victim.GetHasSubtype(SubtypeManager.GetSubtypeData(
                            "SubtypesData_SoulSavior_LifeMother")))
                        {
                            // Lifemother kills add a base counter, a per-tier counter and the clan
                            // counters below, all on the same kill.
                            IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.KillLifemother);
                            // only for the lifemother battle
                            if (RegionRunDifficultyTier() == 1)
                            {
                                IncrementTrackedValueForUnlocks(
                                    MetagameSaveData.TrackedValue.KillLifemotherTier1);
                            }
                            else if (RegionRunDifficultyTier() == 2)
                            {
                                IncrementTrackedValueForUnlocks(
                                    MetagameSaveData.TrackedValue.KillLifemotherTier2);
                            }
                            else if (RegionRunDifficultyTier() == 3)
                            {
                                IncrementTrackedValueForUnlocks(
                                    MetagameSaveData.TrackedValue.KillLifemotherTier3);
                            }

                            // Clan counters need both classes present. Each clan is tested with OR
                            // across main and sub class, so a Stygian main with an Umbra sub
                            // raises both the Stygian and the Umbra counter, while the same clan
                            // on both sides raises its counter once.
                            if (mainClass != null && subClass != null)
                            {
                                if (mainClass.IsCardStyle(ClassCardStyle.Stygian) ||
                                    subClass.IsCardStyle(ClassCardStyle.Stygian))
                                {
                                    IncrementTrackedValueForUnlocks(
                                        MetagameSaveData.TrackedValue.SoulKillLifemotherUsingStygian);
                                }

                                if (mainClass.IsCardStyle(ClassCardStyle.Banished) ||
                                    subClass.IsCardStyle(ClassCardStyle.Banished))
                                {
                                    IncrementTrackedValueForUnlocks(
                                        MetagameSaveData.TrackedValue.SoulKillLifemotherUsingBanished);
                                }

                                if (mainClass.IsCardStyle(ClassCardStyle.Pyreborne) ||
                                    subClass.IsCardStyle(ClassCardStyle.Pyreborne))
                                {
                                    IncrementTrackedValueForUnlocks(
                                        MetagameSaveData.TrackedValue.SoulKillLifemotherUsingPyreborne);
                                }

                                if (mainClass.IsCardStyle(ClassCardStyle.Umbra) ||
                                    subClass.IsCardStyle(ClassCardStyle.Umbra))
                                {
                                    IncrementTrackedValueForUnlocks(
                                        MetagameSaveData.TrackedValue.SoulKillLifemotherUsingUmbra);
                                }

                                if (mainClass.IsCardStyle(ClassCardStyle.Underlegion) ||
                                    subClass.IsCardStyle(ClassCardStyle.Underlegion))
                                {
                                    IncrementTrackedValueForUnlocks(
                                        MetagameSaveData.TrackedValue.SoulKillLifemotherUsingUnderlegion);
                                }

                                if (mainClass.IsCardStyle(ClassCardStyle.LunaCoven) ||
                                    subClass.IsCardStyle(ClassCardStyle.LunaCoven))
                                {
                                    IncrementTrackedValueForUnlocks(
                                        MetagameSaveData.TrackedValue.SoulKillLifemotherUsingLunaCoven);
                                }

                                if (mainClass.IsCardStyle(ClassCardStyle.Railforged) ||
                                    subClass.IsCardStyle(ClassCardStyle.Railforged))
                                {
                                    IncrementTrackedValueForUnlocks(
                                        MetagameSaveData.TrackedValue.SoulKillLifemotherUsingRailforged);
                                }

                                if (mainClass.IsCardStyle(ClassCardStyle.Wurmkin) ||
                                    subClass.IsCardStyle(ClassCardStyle.Wurmkin))
                                {
                                    IncrementTrackedValueForUnlocks(
                                        MetagameSaveData.TrackedValue.SoulKillLifemotherUsingWurmkin);
                                }

                                if (mainClass.IsCardStyle(ClassCardStyle.Remnant) ||
                                    subClass.IsCardStyle(ClassCardStyle.Remnant))
                                {
                                    IncrementTrackedValueForUnlocks(
                                        MetagameSaveData.TrackedValue.SoulKillLifemotherUsingRemnant);
                                }

                                if (mainClass.IsCardStyle(ClassCardStyle.LazarusLeague) ||
                                    subClass.IsCardStyle(ClassCardStyle.LazarusLeague))
                                {
                                    IncrementTrackedValueForUnlocks(
                                        MetagameSaveData.TrackedValue.SoulKillLifemotherUsingLazarusLeague);
                                }

                                if (mainClass.IsCardStyle(ClassCardStyle.Hellhorned) ||
                                    subClass.IsCardStyle(ClassCardStyle.Hellhorned))
                                {
                                    IncrementTrackedValueForUnlocks(
                                        MetagameSaveData.TrackedValue.SoulKillLifemotherUsingHellhorned);
                                }

                                if (mainClass.IsCardStyle(ClassCardStyle.Awoken) ||
                                    subClass.IsCardStyle(ClassCardStyle.Awoken))
                                {
                                    IncrementTrackedValueForUnlocks(
                                        MetagameSaveData.TrackedValue.SoulKillLifemotherUsingAwoken);
                                }
                            }
                        }
                    }

                // Runs for every qualifying kill in a region run, boss or not, with the same
                // main-or-sub rule: two different clans give two increments per kill, one shared
                // clan gives one.
                if (mainClass != null && subClass != null)
                {
                    if (mainClass.IsCardStyle(ClassCardStyle.Awoken) || subClass.IsCardStyle(ClassCardStyle.Awoken))
                    {
                        IncrementTrackedValueForUnlocks(MetagameSaveData
                            .TrackedValue.SoulEnemyUnitsKilledUsingAwoken);
                    }

                    if (mainClass.IsCardStyle(ClassCardStyle.Banished) ||
                        subClass.IsCardStyle(ClassCardStyle.Banished))
                    {
                        IncrementTrackedValueForUnlocks(MetagameSaveData
                            .TrackedValue.SoulEnemyUnitsKilledUsingBanished);
                    }

                    if (mainClass.IsCardStyle(ClassCardStyle.Hellhorned) ||
                        subClass.IsCardStyle(ClassCardStyle.Hellhorned))
                    {
                        IncrementTrackedValueForUnlocks(MetagameSaveData
                            .TrackedValue.SoulEnemyUnitsKilledUsingHellhorned);
                    }

                    if (mainClass.IsCardStyle(ClassCardStyle.LazarusLeague) ||
                        subClass.IsCardStyle(ClassCardStyle.LazarusLeague))
                    {
                        IncrementTrackedValueForUnlocks(MetagameSaveData
                            .TrackedValue.SoulEnemyUnitsKilledUsingLazarus);
                    }

                    if (mainClass.IsCardStyle(ClassCardStyle.LunaCoven) ||
                        subClass.IsCardStyle(ClassCardStyle.LunaCoven))
                    {
                        IncrementTrackedValueForUnlocks(MetagameSaveData
                            .TrackedValue.SoulEnemyUnitsKilledUsingLunaCoven);
                    }

                    if (mainClass.IsCardStyle(ClassCardStyle.Pyreborne) ||
                        subClass.IsCardStyle(ClassCardStyle.Pyreborne))
                    {
                        IncrementTrackedValueForUnlocks(MetagameSaveData
                            .TrackedValue.SoulEnemyUnitsKilledUsingPyreborne);
                    }

                    if (mainClass.IsCardStyle(ClassCardStyle.Railforged) ||
                        subClass.IsCardStyle(ClassCardStyle.Railforged))
                    {
                        IncrementTrackedValueForUnlocks(MetagameSaveData
                            .TrackedValue.SoulEnemyUnitsKilledUsingRailforged);
                    }

                    if (mainClass.IsCardStyle(ClassCardStyle.Remnant) || subClass.IsCardStyle(ClassCardStyle.Remnant))
                    {
                        IncrementTrackedValueForUnlocks(MetagameSaveData
                            .TrackedValue.SoulEnemyUnitsKilledUsingRemnant);
                    }

                    if (mainClass.IsCardStyle(ClassCardStyle.Stygian) || subClass.IsCardStyle(ClassCardStyle.Stygian))
                    {
                        IncrementTrackedValueForUnlocks(MetagameSaveData
                            .TrackedValue.SoulEnemyUnitsKilledUsingStygian);
                    }

                    if (mainClass.IsCardStyle(ClassCardStyle.Umbra) || subClass.IsCardStyle(ClassCardStyle.Umbra))
                    {
                        IncrementTrackedValueForUnlocks(MetagameSaveData
                            .TrackedValue.SoulEnemyUnitsKilledUsingUmbra);
                    }

                    if (mainClass.IsCardStyle(ClassCardStyle.Underlegion) ||
                        subClass.IsCardStyle(ClassCardStyle.Underlegion))
                    {
                        IncrementTrackedValueForUnlocks(MetagameSaveData
                            .TrackedValue.SoulEnemyUnitsKilledUsingUnderlegion);
                    }

                    if (mainClass.IsCardStyle(ClassCardStyle.Wurmkin) || subClass.IsCardStyle(ClassCardStyle.Wurmkin))
                    {
                        IncrementTrackedValueForUnlocks(MetagameSaveData
                            .TrackedValue.SoulEnemyUnitsKilledUsingWurm);
                    }
                }
            }

            // The unlock check runs once per qualifying death, after every counter for that death
            // has been raised, so criteria see all of them together.
            CheckForNewUnlocks();
        }
    }

    /// <summary>
    /// Adds the full damage amount to DamageDoneByTrainStewards when the attacker's source
    /// character data equals one of trainStewards. The break counts it once even if that data
    /// appears more than once in the list. attacker must be non-null, and an empty list adds
    /// nothing.
    /// </summary>
    public void IncrementTrackedValueDamageDone(CharacterState attacker, int damage)
    {
        foreach (CharacterData trainSteward in trainStewards)
        {
            if (attacker.GetSourceCharacterData() == trainSteward)
            {
                IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.DamageDoneByTrainStewards, damage);
                break;
            }
        }
    }

    /// <summary>
    /// Acts only on a won battle at the last distance before the true final boss, that is distance
    /// equal to run length minus one, with a scenario present. It records which scenario was
    /// beaten, then brings the two seraph counters up to the number of distinct scenarios won.
    /// </summary>
    public void IncrementTrackedValueBattleFinished(bool combatWon)
    {
        ScenarioData currentScenarioData = GetCurrentScenarioData();
        int num = GetRunLengthWithoutTrueFinalBoss() - 1;
        if (combatWon && GetCurrentDistance() == num && currentScenarioData != null)
        {
            metagameSaveData.SetTrackedWonWithValue(GetRunType(),
                MetagameSaveData.TrackedWonWithType.WhichSeraphsDefeated, currentScenarioData.GetID(),
                GetAscensionLevel());
            int trackedValue = metagameSaveData.GetTrackedValue(MetagameSaveData.TrackedValue
                .DefeatedAllSeraphVariants);
            int defeatedSeraphCount =
                metagameSaveData.GetNumTrackedWonWith(
                    MetagameSaveData.TrackedWonWithType.WhichSeraphsDefeated,
                    mustHaveWonAtMaxCovenant: false);
            // The counter is raised by the difference so that it ends equal to the computed count.
            // Example: tracked 2 and count 3 gives an increment of 1; equal values skip the call.
            if (defeatedSeraphCount != trackedValue)
            {
                IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue
                    .DefeatedAllSeraphVariants, defeatedSeraphCount - trackedValue);
            }

            trackedValue = metagameSaveData.GetTrackedValue(MetagameSaveData.TrackedValue
                .DefeatedAllSeraphVariantsAtMaxCovenant);
            defeatedSeraphCount =
                metagameSaveData.GetNumTrackedWonWith(
                    MetagameSaveData.TrackedWonWithType.WhichSeraphsDefeated,
                    mustHaveWonAtMaxCovenant: true);
            // Same sync for wins that must have been at max covenant; this count can be lower than
            // the unrestricted one above.
            if (defeatedSeraphCount != trackedValue)
            {
                IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue
                    .DefeatedAllSeraphVariantsAtMaxCovenant, defeatedSeraphCount - trackedValue);
            }
        }
    }

    /// <summary>
    /// Fills trackedValueTargets for counters whose goal depends on game data rather than on a
    /// fixed criteria parameter. These entries override UnlockCriteria.GetParamInt in
    /// IsUnlockCriteriaMet and TryGetUnlockCriteriaProgress.
    /// </summary>
    private void RefreshTrackedValueTargets()
    {
        // The seraph goal is the number of scenario datas at the last distance before the true
        // final boss, the same distance IncrementTrackedValueBattleFinished checks.
        int numScenarioDatas = GetBalanceData().GetRunData()
            .GetDistanceData(GetRunLengthWithoutTrueFinalBoss(false, false, false, GetBalanceData()) - 1).GetNumScenarioDatas();
        this.trackedValueTargets[MetagameSaveData.TrackedValue.DefeatedAllSeraphVariants] = numScenarioDatas;
        this.trackedValueTargets[MetagameSaveData.TrackedValue.DefeatedAllSeraphVariantsAtMaxCovenant] =
            numScenarioDatas;
        // Until the Crew feature is unlocked, only Young-era classes count toward the class
        // targets, so the targets grow once Crew is unlocked and this is called again.
        ClassData.ClanEra maxClassEra = ((!metagameSaveData.IsFeatureUnlocked(MetagameSaveData.UnlockedFeature.Crew))
            ? ClassData.ClanEra.Young
            : ClassData.ClanEra.All);
        int numClasses = GetBalanceData().GetNumClasses(maxClassEra, true);
        // With n classes the combo goal is n * 2 * (n - 1). Example: 5 classes give 5 * 2 * 4 = 40
        // and 4 classes give 24. The three combo counters share this goal.
        int classComboTarget = numClasses * 2 * (numClasses - 1);
        this.trackedValueTargets[MetagameSaveData.TrackedValue.WinWithAllClassCombos] = classComboTarget;
        this.trackedValueTargets[MetagameSaveData.TrackedValue.WinWithAllClassCombosAtMaxCovenant] = classComboTarget;
        this.trackedValueTargets[MetagameSaveData.TrackedValue.DefeatTfbWithAllClassCombosAtMaxCovenant] =
            classComboTarget;
        // Per-class goals are simply the class count, e.g. 5.
        this.trackedValueTargets[MetagameSaveData.TrackedValue.AllClassesAtMaxLevel] = numClasses;
        this.trackedValueTargets[MetagameSaveData.TrackedValue.WinWithAllClassesAtMaxCovenant] = numClasses;
    }

    /// <summary>
    /// Returns noneValue when the criteria has no condition. Otherwise it compares the tracked
    /// value at the criteria's tier level with the target, using &gt;= so reaching the target
    /// exactly counts. Example: target 10 and tracked 10 gives true. Class, pyre heart and room
    /// checks pass false so criteria-free items never unlock here; the soul check keeps the default
    /// of true.
    /// </summary>
    public bool IsUnlockCriteriaMet(UnlockCriteria unlockCriteria, bool noneValue = true)
    {
        MetagameSaveData.TrackedValue unlockCondition = unlockCriteria.GetUnlockCondition();
        if (unlockCondition == MetagameSaveData.TrackedValue.None)
        {
            return noneValue;
        }

        int targetValue = (trackedValueTargets.ContainsKey(unlockCondition)
            ? trackedValueTargets[unlockCondition]
            : unlockCriteria.GetParamInt());
        return metagameSaveData.GetTrackedValue(unlockCondition, unlockCriteria.TierLevel) >= targetValue;
    }

    /// <summary>
    /// Reports progress only for conditions that MetagameSaveDataTrackedValue says should display
    /// it, using the same target rule as IsUnlockCriteriaMet so shown bars match the real unlock
    /// test. Otherwise both outputs are 0 and it returns false.
    /// </summary>
    public bool TryGetUnlockCriteriaProgress(UnlockCriteria unlockCriteria, out int currentValue,
        out int unlockValue)
    {
        MetagameSaveData.TrackedValue unlockCondition = unlockCriteria.GetUnlockCondition();
        if (MetagameSaveDataTrackedValue.ShouldDisplayProgress(unlockCondition))
        {
            currentValue =
                metagameSaveData.GetTrackedValue(unlockCondition, unlockCriteria.TierLevel);
            unlockValue = (trackedValueTargets.ContainsKey(unlockCondition)
                ? trackedValueTargets[unlockCondition]
                : unlockCriteria.GetParamInt());
            return true;
        }

        currentValue = 0;
        unlockValue = 0;
        return false;
    }

    /// <summary>
    /// Mastery criteria are updated before the other checks. Souls are checked here only for
    /// starter souls, which have no condition; criteria-based souls unlock only when
    /// CheckForNewlyUnlockedSouls is called with its default.
    /// </summary>
    public void CheckForNewUnlocks()
    {
        UpdateUnlockedMasteryCriteria();
        CheckForNewlyUnlockedClasses();
        CheckForNewlyUnlockedPyreHearts();
        CheckForNewlyUnlockedRooms();
        CheckForNewlyUnlockedMasteryFrames();
        this.CheckForNewlyUnlockedSouls(starterSoulsOnly: true);
    }

    /// <summary>
    /// A class unlocks only if its DLC is installed, Crew classes also need the Crew feature, and
    /// its criteria is met. The &amp;&amp; means UnlockClass is called only after the criteria
    /// passes, and analytics, the pending entry and the signal follow only when UnlockClass returns
    /// true.
    /// </summary>
    private void CheckForNewlyUnlockedClasses()
    {
        foreach (ClassData classData in GetBalanceData().GetClassDatas())
        {
            if (IsDlcInstalled(classData.GetRequiredDlc()))
            {
                if (!classData.IsCrew() || metagameSaveData.IsFeatureUnlocked(MetagameSaveData.UnlockedFeature.Crew))
                {
                    if (IsUnlockCriteriaMet(classData.GetUnlockCriteria(), noneValue: false) &&
                        metagameSaveData.UnlockClass(classData))
                    {
                        AnalyticsTrackClassUnlock(classData.GetID());
                        AddPendingUnlock(MetagameSaveData.UnlockedFeature.Class, classData.GetID());
                        unlockClassSignal?.Dispatch(classData);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Demo builds never unlock pyre hearts.
    /// </summary>
    private void CheckForNewlyUnlockedPyreHearts()
    {
        if (CoreUtil.IsPaxDemoBuild())
        {
            return;
        }

        foreach (CharacterData pyreHeartCharacterData in GetBalanceData().GetPyreHeartCharacterDatas())
        {
            // If any non-default pyreheart has been unlocked, the PyreHeart feature is unlocked
            if (!metagameSaveData.IsFeatureUnlocked(MetagameSaveData.UnlockedFeature.PyreHeart) &&
                pyreHeartCharacterData.GetID() != GetDefaultPyreCharacterData().GetID() &&
                metagameSaveData.HasUnlockedPyreHeart(pyreHeartCharacterData.GetID()))
            {
                // Within one pass the feature check for a heart runs before that heart's own
                // unlock below, so a heart unlocked now sets the feature on a later pass or at a
                // later heart in this loop.
                metagameSaveData.UnlockFeature(MetagameSaveData.UnlockedFeature.PyreHeart);
            }

            // UnlockPyreHeart is called whenever the criteria holds; it adds pending entries only
            // when the save reports a new unlock, so repeated passes do not queue duplicates.
            if (IsUnlockCriteriaMet(pyreHeartCharacterData.GetPyreHeartData().GetUnlockData(),
                    noneValue: false))
            {
                UnlockPyreHeart(pyreHeartCharacterData.GetID());
            }
        }
    }

    /// <summary>
    /// Every room whose criteria is met is passed to UnlockRoomCosmetic, which queues a pending
    /// entry only when the save reports it as new.
    /// </summary>
    private void CheckForNewlyUnlockedRooms()
    {
        foreach (RoomData roomData in allGameData.GetAllRoomData())
        {
            if (IsUnlockCriteriaMet(roomData.GetUnlockCriteria(), noneValue: false))
            {
                UnlockRoomCosmetic(roomData.GetID());
            }
        }
    }

  /// <summary>
  /// Demo builds and installs without the Railforged DLC unlock no souls, and hidden souls are
  /// skipped. With starterSoulsOnly, only souls with no unlock condition are unlocked, and with no
  /// pending entry. Otherwise criteria are tested with noneValue left at true, so condition-free
  /// souls also unlock, this time with a pending entry.
  /// </summary>
  public void CheckForNewlyUnlockedSouls(bool starterSoulsOnly = false)
    {
        if (CoreUtil.IsPaxDemoBuild())
        {
            return;
        }
        
        if (!IsDlcInstalled(LansaLix.DLC.Railforged))
        {
            return;
        }
        
        foreach (SoulData soulData in GetAllGameData().GetAllSoulDatas())
        {
            if (soulData.IsHidden)
            {
                continue;
            }
            
            // If any soul has been unlocked, the Soul feature is unlocked
            if (!metagameSaveData.IsFeatureUnlocked(MetagameSaveData.UnlockedFeature.Soul)
                && metagameSaveData.HasUnlockedSoul(soulData.GetID()))
            {
                // As with pyre hearts, a soul unlocked later in this pass sets the feature only on
                // a later pass or at a later soul.
                metagameSaveData.UnlockFeature(MetagameSaveData.UnlockedFeature.Soul);
            }

            // Unlock souls starting at tier level 1 that do not need unlock criteria
            if (starterSoulsOnly)
            {
                if (!soulData.HasUnlockCondition())
                {
                    UnlockSoul(soulData.GetID(), false);
                }
            }
            else if (IsUnlockCriteriaMet(soulData.GetUnlockCriteria()))
            {
                UnlockSoul(soulData.GetID());
            }
        }
    }

    
/// <summary>
/// Returns what metagameSaveData.UnlockSoul returns; analytics and the signal fire only when that
/// is true, whether or not a pending entry is queued.
/// </summary>
public bool UnlockSoul(string soulDataId, bool addToPending = true)
{
    bool isSoulNotYetUnlocked = metagameSaveData.UnlockSoul(soulDataId);
    if (isSoulNotYetUnlocked)
    {
        if (addToPending)
        {
            AddPendingUnlock(MetagameSaveData.UnlockedFeature.Soul, soulDataId);    
        }

        AnalyticsTrackSoulUnlock(soulDataId);
        unlockSoulSignal?.Dispatch();
    }

    return isSoulNotYetUnlocked;
}

    /// <summary>
    /// Returns whether the save reported a new unlock. The signal carries the matching
    /// CharacterData found by id; an id absent from the balance data still gets the pending entry
    /// and analytics but no signal.
    /// </summary>
    public bool UnlockPyreHeart(string characterDataId)
    {
        bool num = metagameSaveData.UnlockPyreHeart(characterDataId);
        if (num)
        {
            AddPendingUnlock(MetagameSaveData.UnlockedFeature.PyreHeart, characterDataId);
            AnalyticsTrackPyreHeartUnlock(characterDataId);
            foreach (CharacterData pyreHeartCharacterData in GetBalanceData().GetPyreHeartCharacterDatas())
            {
                if (pyreHeartCharacterData.GetID() == characterDataId)
                {
                    unlockPyreHeartSignal?.Dispatch(pyreHeartCharacterData);
                    break;
                }
            }
        }

        return num;
    }

    /// <summary>
    /// True when some unlocked room cosmetic other than the default room matches a known room whose
    /// DLC requirement is None or installed. Ids with no matching room data are ignored.
    /// </summary>
    public bool HasPlayerUnlockedAnyRoomCosmetics()
    {
        foreach (string unlockedRoomCosmeticId in metagameSaveData.GetUnlockedRoomCosmeticIds())
        {
            if (unlockedRoomCosmeticId != GetDefaultRoomData().GetID())
            {
                foreach (RoomData allRoomData in allGameData.GetAllRoomData())
                {
                    if (unlockedRoomCosmeticId == allRoomData.GetID())
                    {
                        if ((allRoomData.GetRequiredDLC() == DLC.None || platformServices.IsDlcInstalled(allRoomData.GetRequiredDLC()))) {
                            return true;
                        }
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Lists the rooms that need no unlock, excluding pyre rooms, as a new list each call.
    /// </summary>
    public List<string> GetInitiallyUnlockedRoomCosmetics()
    {
        List<string> list = new List<string>();
        foreach (RoomData allRoomData in allGameData.GetAllRoomData())
        {
            if (!allRoomData.GetIsPyreRoom() &&
                allRoomData.GetUnlockCriteria().GetUnlockCondition() == MetagameSaveData.TrackedValue.None)
            {
                list.Add(allRoomData.GetID());
            }
        }

        return list;
    }

    /// <summary>
    /// Returns whether the save reported the room as newly unlocked; only then is a pending entry
    /// added.
    /// </summary>
    public bool UnlockRoomCosmetic(string roomDataId)
    {
        bool num = metagameSaveData.UnlockRoomCosmetic(roomDataId);
        if (num)
        {
            AddPendingUnlock(MetagameSaveData.UnlockedFeature.Room, roomDataId);
        }

        return num;
    }

    /// <summary>
    /// Pending unlocks live in metagameSaveData, so they persist with it until fetched or cleared
    /// through these methods.
    /// </summary>
    public void AddPendingUnlock(MetagameSaveData.UnlockedFeature feature, string id = null, int index = 0)
    {
        metagameSaveData.AddPendingUnlock(feature, id, index);
    }

    public bool HasPendingUnlocks()
    {
        return metagameSaveData.HasPendingUnlocks();
    }

    /// <summary>
    /// shouldGetUnlockFn may be null; it is passed on to metagameSaveData unchanged.
    /// </summary>
    public List<MetagameSaveData.UnlockedFeatureData> GetAndClearPendingUnlocks(
        Func<MetagameSaveData.UnlockedFeatureData, bool> shouldGetUnlockFn = null)
    {
        return metagameSaveData.GetAndClearPendingUnlocks(shouldGetUnlockFn);
    }

    public void ClearPendingUnlocksOfType(MetagameSaveData.UnlockedFeature unlockedFeature)
    {
        metagameSaveData.ClearPendingUnlocksOfType(unlockedFeature);
    }

    /// <summary>
    /// Clears and refills the list with every pyre heart, every class whose DLC is installed (Crew
    /// classes only once Crew is unlocked) and every room, in that order, whether or not each is
    /// already unlocked. If save or game data is missing it returns before clearing, so the list
    /// keeps its old contents.
    /// </summary>
    public void CollectUnlocksShownInGameOverScreen(
        List<(MetagameSaveData.UnlockedFeature unlockedFeature, IHasUnlockCriteria unlock)> unlocksShown)
    {
        if (metagameSaveData == null || allGameData == null)
        {
            return;
        }

        unlocksShown.Clear();
        foreach (CharacterData pyreHeartCharacterData in GetBalanceData().GetPyreHeartCharacterDatas())
        {
            unlocksShown.Add((MetagameSaveData.UnlockedFeature.PyreHeart, pyreHeartCharacterData));
        }

        foreach (ClassData classData in GetBalanceData().GetClassDatas()
                     .Where(t => IsDlcInstalled(t.GetRequiredDlc())))
        {
            if (!classData.IsCrew() || metagameSaveData.IsFeatureUnlocked(MetagameSaveData.UnlockedFeature.Crew))
            {
                unlocksShown.Add((MetagameSaveData.UnlockedFeature.Class, classData));
            }
        }

        foreach (RoomData allRoomDatum in allGameData.GetAllRoomData())
        {
            unlocksShown.Add((MetagameSaveData.UnlockedFeature.Room, allRoomDatum));
        }
    }

    /// <summary>
    /// Lists every MasteryFrameType value not yet unlocked, paired with its current criteria from
    /// the save; unlocked types are left out. With no save data the list is left untouched.
    /// </summary>
    public void CollectMasteryFrameUnlocksShownInGameOverScreen(
        List<(MasteryFrameType unlock, IUnlockedMasteryCriteria currentCriteria)> unlocksShown)
    {
        if (metagameSaveData == null)
        {
            return;
        }

        unlocksShown.Clear();
        var masteryFramesTypes = Enum.GetValues(typeof(MasteryFrameType));
        foreach (MasteryFrameType masteryFramesType in masteryFramesTypes)
        {
            if (!metagameSaveData.HasUnlockedMasteryFrameType(masteryFramesType))
            {
                unlocksShown.Add((masteryFramesType,
                    metagameSaveData.GetCriteriaForMasteryFrameType(masteryFramesType)));
            }
        }
    }

    /// <summary>
    /// Each displayable soul is paired with its next tier, which can be null because GetNextTier is
    /// null-checked in SetUnlockProgressAtStartOfRun.
    /// </summary>
    public void CollectSoulUnlocksShownInGameOverScreen(
        List<(MetagameSaveData.UnlockedFeature unlockedFeature, IHasUnlockCriteria unlock, IHasUnlockCriteria
            overrideUnlock)> unlocksShown)
    {
        if (metagameSaveData == null)
        {
            return;
        }

        unlocksShown.Clear();

        List<SoulData> soulList = new List<SoulData>();
        SoulHelper.GetDisplayableSouls(this, soulList, true);
        foreach (SoulData soulData in soulList)
        {
            unlocksShown.Add((MetagameSaveData.UnlockedFeature.Soul, soulData, soulData.GetNextTier()));
        }
    }

    /// <summary>
    /// Returns a new empty list when there is no active save data.
    /// </summary>
    public IReadOnlyList<SaveData.UnlockProgress> GetUnlockProgressAtStartOfRun()
    {
        return ActiveSaveData?.GetUnlockProgressAtStartOfRun() ?? new List<SaveData.UnlockProgress>();
    }

    /// <summary>
    /// Should be called at the start of combat, after Save Data is set.
    /// </summary>
    void SetUnlockProgressAtStartOfRun()
    {
        using (GenericPools.GetList(out List<(MetagameSaveData.UnlockedFeature unlockedFeature, IHasUnlockCriteria unlock)>
                   unlocksToShowInGameOver))
        {
            CollectUnlocksShownInGameOverScreen(unlocksToShowInGameOver);

            using (GenericPools.GetList(out List<SaveData.UnlockProgress> unlockProgress))
            {
                
                // The return value of TryGetUnlockCriteriaProgress is not checked, so items whose
                // progress is not displayed are stored with a value of 0.
                foreach (var (unlockedFeature, unlock) in unlocksToShowInGameOver)
                {
                    TryGetUnlockCriteriaProgress(unlock.GetUnlockCriteria(), out var currentValue,
                        out var unlockValue);
                    unlockProgress.Add(new SaveData.UnlockProgress(unlock.GetID(), currentValue,
                        unlockedFeature));
                }

                List<(MasteryFrameType unlock, IUnlockedMasteryCriteria currentCriteria)>
                    unlockedMasteryFramesToShowInGameOver;
                using (GenericPools.GetList(out unlockedMasteryFramesToShowInGameOver))
                {
                    CollectMasteryFrameUnlocksShownInGameOverScreen(unlockedMasteryFramesToShowInGameOver);
                    foreach (var (unlock, currentCriteria) in unlockedMasteryFramesToShowInGameOver)
                    {
                        // Mastery frames are keyed by the enum value's name and store the
                        // criteria's current count rather than a tracked value.
                        unlockProgress.Add(new SaveData.UnlockProgress(unlock.ToString(),
                            currentCriteria.GetCurrentCount(),
                            MetagameSaveData.UnlockedFeature.MasteryCardFrame));
                    }
                }

                // Soul progress is recorded only in region runs. A tier-1 soul not yet unlocked
                // stores its own progress; otherwise the next tier's progress is stored, and a
                // soul with no next tier stores nothing.
                if (IsRegionRun)
                {
                    var souls = new List<SoulData>();
                    SoulHelper.GetDisplayableSouls(this, souls, true);

                    foreach (SoulData unlock in souls)
                    {
                        if (unlock.GetTierLevel() == 1 && !SoulHelper.HasUnlockedSoul(unlock, this))
                        {
                            TryGetUnlockCriteriaProgress(unlock.GetUnlockCriteria(), out var currentValue,
                                out var unlockValue);
                            unlockProgress.Add(new SaveData.UnlockProgress(unlock.GetID(), currentValue,
                                MetagameSaveData.UnlockedFeature.Soul));
                        }
                        else if (unlock.GetNextTier() != null)
                        {
                            TryGetUnlockCriteriaProgress(unlock.GetNextTier().GetUnlockCriteria(), out var currentValue,
                                out var unlockValue);
                            unlockProgress.Add(new SaveData.UnlockProgress(unlock.GetNextTier().GetID(),
                                currentValue, MetagameSaveData.UnlockedFeature.Soul));
                        }
                    }
                }

                // Without active save data, the collected progress is dropped.
                ActiveSaveData?.SetUnlockProgressAtStartOfRun(unlockProgress);
            }
        }
    }
    
    
    /// <summary>
    /// These three calls only forward discovery marks to metagameSaveData.
    /// </summary>
    public void MarkChampionUpgradeDiscovered(CardUpgradeData cardUpgradeData)
    {
        metagameSaveData.MarkChampionUpgradeDiscovered(cardUpgradeData);
    }

    public void MarkCardDiscovered(CardData cardData)
    {
        metagameSaveData.MarkCardDiscovered(cardData);
    }

    public void MarkRelicDiscovered(RelicData relicData)
    {
        metagameSaveData.MarkRelicDiscovered(relicData);
    }

    /// <summary>
    /// DLC.None always counts as installed; any other DLC needs platformServices, and a null
    /// platformServices reports false.
    /// </summary>
    public bool IsDlcInstalled(DLC dlc)
    {
        if (dlc == DLC.None)
        {
            return true;
        }

        return platformServices?.IsDlcInstalled(dlc) == true;
    }

    public bool IsDlcAvailableWhenStartingRun(DLC dlc)
    {
        return metagameSaveData.IsDlcInstalledAndEnabled(dlc);
    }

    /// <summary>
    /// A DLC counts for the run only if it is installed and listed in the active save's starting
    /// conditions; with no active save this is false for anything but DLC.None.
    /// </summary>
    public bool IsDlcEnabledForCurrentRun(DLC dlc)
    {
        if (dlc == DLC.None)
        {
            return true;
        }

        return IsDlcInstalled(dlc) && ActiveSaveData?.GetStartingConditions().GetEnabledDlcs().Contains(dlc) == true;
    }

    /// <summary>
    /// Keeps the DLCs enabled in metagame save data that are also installed, as a new list each
    /// call.
    /// </summary>
    public IReadOnlyList<DLC> GetInstalledAndMetagameEnabledDLCs()
    {
        return metagameSaveData.GetEnabledDlcs().Where(dlc => IsDlcInstalled(dlc)).ToList();
    }

    /// <summary>
    /// The signal is dispatched without a null check, so enabledDlcChangedSignal must be set before
    /// this is called.
    /// </summary>
    public void SetDLCEnabled(DLC dlc, bool enable)
    {
        metagameSaveData.SetDLCEnabled(dlc, enable);
        enabledDlcChangedSignal.Dispatch();
    }
}
