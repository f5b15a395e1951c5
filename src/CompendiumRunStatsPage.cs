/*
 * Builds the sectioned list of lifetime run statistics for one compendium page. Initialize stores
 * the save manager and two mode flags, and each Open re-reads the metagame save, groups the
 * ordered stats into sections and passes them to PopulateViewList, which fills one
 * RunStatRowSection per section. The sections list that supplies the default selectable is only
 * assigned by a refresh after Initialize.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class CompendiumRunStatsPage : CompendiumPage {
  [SerializeField]
  private RunStatDisplayData runStatDisplayData;
  [SerializeField]
  private LayoutGroup runStatsLayout;

  private SaveManager saveManager;
  private bool isEndlessStats;
  private bool isRunTypesStats;

  private List<RunStatRowSection> sections;

  public override LansaLix.IGameUIComponent GetDefaultGameUISelectable() {
    // Returns the first section's default selectable, or null when there is no first section to
    // ask.
    return this.sections.GetValueOrDefault(0)?.GetDefaultGameUISelectable();
  }

  public void Initialize(SaveManager saveManager, bool isEndlessStats, bool isRunTypesStats) {
    this.saveManager = saveManager;
    this.isEndlessStats = isEndlessStats;
    this.isRunTypesStats = isRunTypesStats;
  }

  public override void Open() {
    base.Open();

    this.RefreshStats();
  }

  private void RefreshStats() {
    // Without Initialize there is no save to read, so the page keeps whatever rows it already
    // shows.
    if (this.saveManager == null) {
      return;
    }

    // Clan-specific stats are requested only once every clan era is unlocked in the metagame.
    bool showClanedStats = this.saveManager.GetClanErasUnlockedInMetagame() == ClassData.ClanEra.All;

    RunStats runStats = this.saveManager.GetMetagameSave().GetLifetimeRunStats(this.isEndlessStats);

    List<List<RunStat>> runStatSections = new List<List<RunStat>>();

    List<RunStat> topOrderedRunStats = this.runStatDisplayData.GetOrderedRunStats(runStats, showClanedStats, this.isRunTypesStats, this.isEndlessStats);
    runStatSections.Add(topOrderedRunStats);

    List<RunStat> statusEffectRunStats = this.runStatDisplayData.GetOrderedStatusEffectRunStats(runStats, this.isRunTypesStats);
    List<RunStat> triggerRunStats = this.runStatDisplayData.GetOrderedTriggerRunStats(runStats, this.isRunTypesStats);
    // If both lists have at most two entries they share one section. For example, 2 status-effect
    // stats and 1 trigger stat become a single section of 3. AddRange changes statusEffectRunStats
    // in place.
    if (statusEffectRunStats.Count <= 2 && triggerRunStats.Count <= 2) {
      statusEffectRunStats.AddRange(triggerRunStats);
      runStatSections.Add(statusEffectRunStats);
    } else {
      runStatSections.Add(statusEffectRunStats);
      runStatSections.Add(triggerRunStats);
    }

    // Streak stats are overwritten with values from the metagame save. A win-streak stat changes
    // only when exactly one best streak is returned; otherwise it keeps the value read from the
    // lifetime stats.
    if (this.isRunTypesStats) {
      MetagameSaveData metagameSave = this.saveManager.GetMetagameSave();
      List<WinStreak> cleanWinStreaks = metagameSave.GetBestMaxAscensionTrueFinalBossWinStreaks(isClean: true);
      List<WinStreak> winStreaks = metagameSave.GetBestMaxAscensionTrueFinalBossWinStreaks(isClean: false);
      DailyChallengeRunStreak dailyChallengeRunStreak = metagameSave.GetCurrentDailyChallengeRunStreak();

      foreach (var section in runStatSections) {
        foreach (var runStat in section) {
          if (runStat.GetStatType() == RunStat.StatType.Covenant10RandomTrueFinalBossCleanWinStreak && cleanWinStreaks.Count == 1) {
            runStat.SetStat(cleanWinStreaks[0].length);
          } else if (runStat.GetStatType() == RunStat.StatType.Covenant10RandomTrueFinalBossWinStreak && winStreaks.Count == 1) {
            runStat.SetStat(winStreaks[0].length);
          } else if (runStat.GetStatType() == RunStat.StatType.DailyChallengePlayedStreak) {
            runStat.SetStat(dailyChallengeRunStreak.bestLength);
          }
        }
      }
    }

    // destroyUnusedChildren removes section views left over from an earlier refresh that had more
    // sections.
    this.sections = GameObjectUtil.PopulateViewList<List<RunStat>, RunStatRowSection>(
      this.runStatsLayout,
      runStatSections,
      destroyUnusedChildren: true
    );
  }
}
