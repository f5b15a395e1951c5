/*
 * Handles the end-of-run and diagnostic side of the save manager. It stores a finished run in
 * local history and uploads it, caching failed uploads for retry. It builds and sends feedback
 * reports with screenshot, save, metagame and log attachments sized to fit a payload limit. It
 * fills analytics events from a shared set of run properties and writes determinism logs. It
 * restarts battles, undoes turns and continues runs through one shared coroutine slot, and
 * forwards run-stat, region, soul-assignment and deck-effect queries to the active and metagame
 * save data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using LansaLix;
using LansaLix.Analytics;
using LansaLix.Logging;
using LansaLix.Networking;

public sealed partial class SaveManager : MonoBehaviour, IProvider, IClient
{
  /// <summary>Stores the current run in the local run history and uploads it to the servers.</summary>
  public void SendToNetwork(Action<string> onSuccess = null, Action<NetworkErrorInformation, RunHistory.ErrorCode> onFailure = null)
  {
    // With no active save there is nothing to store, so the method reports success with an empty
    // string instead of failure.
    if (ActiveSaveData == null)
    {
      Log.Error(LogGroups.Network, "ActiveSaveData is null. Cannot send save.");
      onSuccess?.Invoke(string.Empty);
      return;
    }
    // The score is recomputed from balance data and stored on the save before anything else. This
    // happens even when the manager turns out to be inactive below.
    ActiveSaveData.SetScore(ActiveSaveData.GetScore(GetBalanceData(), IsEndlessRun));
    // Uploading is asynchronous and needs an active, enabled MonoBehaviour. When it is inactive
    // the run is neither stored nor uploaded, and the caller receives the same empty success as
    // the null case.
    if (!isActiveAndEnabled)
    {
      Log.Error(LogGroups.Network, "Trying to send save file asynchronously, but the SaveManager's MonoBehaviour is inactive. Cannot send save.");
      onSuccess?.Invoke(string.Empty);
    }
    else
    {
      RunAggregateData runAggregateData = CreateRunAggregateData();
      // The null checks short-circuit, so AddRun only runs when both the aggregate and the history
      // manager exist. A false result from AddRun is reported as FailedToSaveRun with default
      // network error information.
      if (runAggregateData == null || runHistoryManager == null || !runHistoryManager.AddRun(runAggregateData, false))
      {
        Log.Error(LogGroups.Engine, "Failed to save run to local database");
        onFailure?.Invoke(default, RunHistory.ErrorCode.FailedToSaveRun);
      }
      else
      {
        // Endless runs are stored in local history only; the upload is attempted just for
        // non-endless runs.
        if (!ActiveSaveData.IsEndless())
        {
          // The field holds the run while its upload is pending, and both callbacks clear it
          // before notifying the caller.
          runAggregateDataSaveInProgress = runAggregateData;
          HadesNetworkCaller.SaveRun(runAggregateData, json =>
          {
            runAggregateDataSaveInProgress = null;
            onSuccess?.Invoke(json);
          }, networkErrorInformation =>
          {
            runAggregateDataSaveInProgress = null;
            // A failed upload is cached for a later retry through ProcessSaveFileCache only when a
            // cache manager exists and the error says a retry is allowed. onFailure runs in every
            // case.
            if (fileCacheManager == null)
              Log.Warning(LogGroups.Engine, "Save upload failed - file cannot be cached because fileCacheManager is null");
            else if (networkErrorInformation.AllowSaveRetry())
              fileCacheManager.AddSaveDataToCache(runAggregateData);
            onFailure?.Invoke(networkErrorInformation, RunHistory.ErrorCode.FailedToUploadRun);
          });
        }
      }
    }
  }

  public void ProcessSaveFileCache()
  {
    // Demo builds never process cached uploads.
    if (CoreUtil.IsDemoBuild())
      return;
    fileCacheManager.ProcessSaveFiles();
  }

  public bool ProcessingSaveFileCache => fileCacheManager.ProcessingSaveFileCache;

  /// <summary>
  /// Demo builds always report no cached files to upload, even when the cache holds some.
  /// </summary>
  public bool HasCachedSaveFilesToUpload => fileCacheManager.HasSaveFilesToUpload && !CoreUtil.IsDemoBuild();

  /// <summary>
  /// This overload wraps JPEG bytes the caller already has into a completed task, using the file
  /// name part of the path as the attachment name.
  /// </summary>
  public async Task SendFeedback(string feedbackText, string screenshotFilePath, byte[] screenshotJpgData)
  {
    await SendFeedbackImpl
    (
      feedbackText: feedbackText,
      screenshotFilePath: screenshotFilePath,
      getScreenshotFormData: Task.FromResult(new FormDataFile
      {
        FileName = System.IO.Path.GetFileName(screenshotFilePath),
        Bytes = screenshotJpgData,
        Key = MultipartFormDataKey.Screenshot
      })
    );

  }

  /// <summary>
  /// This overload leaves reading the screenshot file to FormDataHelper.GetScreenshotFile, awaited
  /// later inside SendFeedbackImpl.
  /// </summary>
  public async Task SendFeedback(string feedbackText, string screenshotFilePath)
  {
    await SendFeedbackImpl
    (
      feedbackText: feedbackText,
      screenshotFilePath: screenshotFilePath,
      getScreenshotFormData: FormDataHelper.GetScreenshotFile(screenshotFilePath)
    );
  }

  private async Task SendFeedbackImpl(string feedbackText, string screenshotFilePath, Task<FormDataFile> getScreenshotFormData)
  {
    // When no run is active the report is tagged with RunType.Class.
    var runType = activeRunType != RunType.None ? this.activeRunType : RunType.Class;
    SaveData activeSaveData = ActiveSaveData;
    string filename = ActiveSavePath;
    ReplayData replayData = ActiveSaveData?.GetReplayData();

    var gameplayScreenActive = screenManager.IsGameplayScreenActive();
    var feedbackData = new FeedbackData();
    var playerUniquePlatformID = platformServices.GetPlayerUniquePlatformID();
    // Player IDs that begin with "SSGuid-" are reported with the device name instead of a platform
    // display name.
    var playerDisplayName = playerUniquePlatformID.StartsWith("SSGuid-")
      ? SystemInfo.deviceName
      : platformServices.GetPlayerDisplayName();
    feedbackData.Initialize
    (
      platformUserId: playerUniquePlatformID,
      platformUserDisplayName: playerDisplayName,
      setBuildVersion: AppManager.BuildVersion,
      isGameplayActive: gameplayScreenActive,
      saveId: activeSaveData?.GetID(),
      startingConditions: activeSaveData?.GetStartingConditionsCopy(),
      feedbackText: feedbackText,
      collectedErrorHashes: AppManager.CollectedErrorHashes
    );
    feedbackData.SetRunType(runType);

    var formDataFiles = new List<FormDataFile>();

    // All three optional attachments are gathered before the log, because the log gets whatever
    // size budget they leave.
    var formDataScreenshotFile = await getScreenshotFormData;
    var formDataSaveFile = await FormDataHelper.GetSaveFile(filename, replayData);
    var formDataMetagameSaveFile = await FormDataHelper.GetMetagameSaveFile(GetMetagameSavePath(MetagameSaveFileName));

    // The log budget is derived from the feedback text and the other attachments. A negative
    // result means the payload is already over the limit, so nothing at all is sent.
    var maxLogFileSizeBytes = FormDataHelper.GetMaxLogFileSize(feedbackText, new[] { formDataScreenshotFile, formDataSaveFile, formDataMetagameSaveFile });
    if (maxLogFileSizeBytes < 0)
    {
      Log.Warning(LogGroups.Network, "Cannot send feedback. Payload exceeded gateway limit.");
      return;
    }
    var logBytes = await Log.GetLogBytes(maxLogFileSizeBytes);
    var formDataLogFile = FormDataHelper.GetLogFile(logBytes);
    // Null attachments are left out, so a report may carry any subset of the four files. The log
    // comes first in the list.
    if (formDataLogFile != null)
      formDataFiles.Add(formDataLogFile);
    if (formDataScreenshotFile != null)
      formDataFiles.Add(formDataScreenshotFile);
    if (formDataSaveFile != null)
      formDataFiles.Add(formDataSaveFile);
    if (formDataMetagameSaveFile != null)
      formDataFiles.Add(formDataMetagameSaveFile);

    // The request is sent without callbacks, so the caller learns nothing about its success or
    // failure.
    HadesNetworkCaller.SaveFeedback(
      data: feedbackData,
      formDataFiles: formDataFiles,
      onSuccess: null,
      onFailure: null
    );
  }

  /// <summary>
  /// A new property set is built on every call. When there is no active save, the run ID, type and
  /// pyre heart stay null, while the champion indices and undo and restart counts fall back to 0.
  /// </summary>
  public AnalyticsEvent.CommonRunProperties GetCommonAnalyticsRunProperties()
  {
    var commonRunProperties = new AnalyticsEvent.CommonRunProperties();
    commonRunProperties.runId = ActiveSaveData?.GetID();
    commonRunProperties.runType = ActiveSaveData?.GetRunType();
    commonRunProperties.mainClassId = GetMainClass()?.GetID();
    commonRunProperties.subClassId = GetSubClass()?.GetID();
    commonRunProperties.mainClassLevel = GetMainClassLevelInRun();
    commonRunProperties.subClassLevel = GetSubClassLevelInRun();
    commonRunProperties.mainChampionId = ActiveSaveData?.GetMainChampionIndex() ?? 0;
    commonRunProperties.subChampionId = ActiveSaveData?.GetSubChampionIndex() ?? 0;
    commonRunProperties.battleIndex = GetNumBattlesWon();
    commonRunProperties.ascensionLevel = GetAscensionLevel();
    commonRunProperties.isEndless = IsEndlessRun;
    commonRunProperties.pyreHeartId = ActiveSaveData?.GetPyreCharacterId();
    commonRunProperties.numRestartsUsedThisRun = ActiveSaveData?.GetReplayData()?.GetNumRestartsUsedThisRun() ?? 0;
    commonRunProperties.numUndosUsedThisRun = ActiveSaveData?.GetReplayData()?.GetNumUndosUsedThisRun() ?? 0;
		commonRunProperties.soulSaviorTierLevel = RegionRunDifficultyTier();
    return commonRunProperties;
  }

  public void AnalyticsTrackBattleStart()
  {
    Analytics.Track
    (
      new AnalyticsEvent.BattleStartEvent( GetCommonAnalyticsRunProperties() )
      {
        int1 = GetTowerHP(),
        string1 = GetCurrentScenarioData()?.name ?? "None",
        string2 = GetCurrentScenarioBossCharacter()?.name ?? "None",
        string3 = GetTrialData()?.name ?? "None",
        bool1 = GetTrialEnabled() || IsTitanTrialEnabled()
      }
    );
  }

  public void AnalyticsSetBattleStartTime()
  {
    // Time.time is in seconds since startup. AnalyticsTrackBattleEnd subtracts this value to get
    // the battle length.
    this.battleStartTimeSeconds = Time.time;
  }

  public void AnalyticsTrackBattleEnd(bool victory)
  {
    Analytics.Track
    (
      new AnalyticsEvent.BattleEndEvent( GetCommonAnalyticsRunProperties() )
      {
        int1 = GetTowerHP(),
        string1 = victory ? "Won" : "Lost",
        string2 = GetCurrentScenarioData()?.name ?? "None",
        string3 = GetCurrentScenarioBossCharacter()?.name ?? "None",
        string4 = GetTrialData()?.name ?? "None",
        bool1 = GetTrialEnabled() || IsTitanTrialEnabled(),
        int2 = (int)( Time.time - battleStartTimeSeconds )
      }
    );
  }

  public void AnalyticsTrackRunEnd(bool victory, bool inBattle)
  {
    // The pooled list handle is disposed when the method returns, so its contents are copied out
    // with ToArray before then.
    using var tempList = GenericPools.GetList( out List<string> enabledDlcList );

    string[] cardIds = null;
    // Each of the three arrays stays null when the matching save list is null; otherwise it has
    // one ID per entry, in save order.
    if (ActiveSaveData.GetDeckState() != null)
    {
      cardIds = new string[ActiveSaveData.GetDeckState().Count];
      for ( int i = 0; i < ActiveSaveData.GetDeckState().Count; i++ )
      {
        cardIds[i] = ActiveSaveData.GetDeckState()[i].GetID();

        if ( ActiveSaveData.GetDeckState()[i].IsChampionCard() )
        {
	        // For each champion card, every upgrade on the card is matched against every upgrade
	        // in the main champion's upgrade trees. Each match appends the upgrade ID, so one ID
	        // appears once per matching tree entry.
	        foreach (CardUpgradeTreeData.UpgradeTree upgradeTree in GetMainChampionData().upgradeTree.GetUpgradeTrees())
	        {
		        foreach (CardUpgradeData cudata in upgradeTree.GetCardUpgrades())
		        {
			        foreach (CardUpgradeState cstate in ActiveSaveData.GetDeckState()[i].GetCardStateModifiers().GetCardUpgrades())
			        {
								if (cudata.GetID() == cstate.GetCardUpgradeDataId())
									enabledDlcList.Add(cstate.GetCardUpgradeDataId());
							}
						}
	        }
	      }
      }
    }
    string[] blessings = null;
    if (ActiveSaveData.GetBlessings() != null)
    {
      blessings = new string[ActiveSaveData.GetBlessings().Count];
      for (int i = 0; i < ActiveSaveData.GetBlessings().Count; i++)
      {
        blessings[i] = ActiveSaveData.GetBlessings()[i].GetRelicDataID();
      }
    }

    string[] souls = null;
    if (ActiveSaveData.GetSouls() != null)
    {
      souls = new string[ActiveSaveData.GetSouls().Count];
      for (int i = 0; i < ActiveSaveData.GetSouls().Count; i++)
      {
        souls[i] = ActiveSaveData.GetSouls()[i].GetRelicDataID();
      }
    }

    Analytics.Track
    (
      new AnalyticsEvent.RunEndEvent( GetCommonAnalyticsRunProperties() )
      {
        int1 = GetTowerHP(),
        int2 = GetScore(),
        string1 = victory ? "Won" : GetTowerHP() <= 0 ? "Lost" : "Abandoned",
        string2 = GetCurrentScenarioData()?.name ?? "None",
        int3 = (int)ActiveSaveData.GetRunTime().TotalSeconds,
        bool1 = inBattle,
        stringArray1 = cardIds,
        stringArray2 = blessings,
        stringArray3 = enabledDlcList.ToArray(),
        stringArray4 = souls
      }
    );
  }

  public void AnalyticsTrackCovenantUnlock(int newLevel)
  {
    // The unlock events below all attach the lifetime count of started runs from the metagame
    // save, defaulting to 0.
    Analytics.Track(new AnalyticsEvent.CovenantUnlockEvent(this.GetCommonAnalyticsRunProperties()){int1 = newLevel, int2 = GetMetagameSave().GetTrackedValue(MetagameSaveData.TrackedValue.StartedRuns, 0)});
  }

  public void AnalyticsTrackClassUnlock(string classIdUnlocked)
  {
    Analytics.Track(new AnalyticsEvent.ClassUnlockEvent(this.GetCommonAnalyticsRunProperties()){string1 = classIdUnlocked, int2 = GetMetagameSave().GetTrackedValue(MetagameSaveData.TrackedValue.StartedRuns, 0)});
  }

  public void AnalyticsTrackPyreHeartUnlock(string pyreHeartIdUnlocked)
  {
    Analytics.Track(new AnalyticsEvent.PyreHeartUnlockEvent(this.GetCommonAnalyticsRunProperties()){string1 = pyreHeartIdUnlocked, int2 = GetMetagameSave().GetTrackedValue(MetagameSaveData.TrackedValue.StartedRuns, 0)});
  }

  public void AnalyticsTrackSoulUnlock(string soulIdUnlocked)
  {
    Analytics.Track(new AnalyticsEvent.SoulUnlockEvent(this.GetCommonAnalyticsRunProperties()){string1 = soulIdUnlocked, int2 = GetMetagameSave().GetTrackedValue(MetagameSaveData.TrackedValue.StartedRuns, 0)});
  }

  public void AnalyticsTrackClassLevelUp(string classIdLeveled, int newLevel)
  {
    // Level-ups without a class ID are dropped and not tracked.
    if (string.IsNullOrEmpty(classIdLeveled))
      return;
    Analytics.Track(new AnalyticsEvent.ClassLevelUpEvent(this.GetCommonAnalyticsRunProperties()){string1 = classIdLeveled, int1 = newLevel});
  }

  public void DeterminismLogRunStart()
  {
    // Missing challenge or share IDs log as "None" and a missing build version as an empty string,
    // so the line format stays fixed.
    var challengeID = GetChallengeOrShareId() ?? "None";
    var userId = ActiveSaveData.GetPlatformUserDisplayName();
    var runId = ActiveSaveData.GetID();
    var buildVersion = ActiveSaveData.GetBuildVersion()?.number ?? string.Empty;
    var seed = ActiveSaveData.GetSeed();
    Log.Info(LogGroups.Determinism, $"Start ChallengeId [{challengeID}] UserId [{userId}] RunId [{runId}] Version [{buildVersion}] seed [{seed}]");
  }

  public void DeterminismLogSetupCards()
  {
    // Reuses the shared static builder, cleared first, so this call overwrites any text another
    // caller left in it.
    var sb = DeterminismLogSetupCards_GetCardsDesc(SaveManager.DeterminsimLog.stringBuilder, clearSb: true, GetDeckState());
    Log.Info(LogGroups.Determinism, $"SetupCards Deck [{sb}] Gold [{GetGold()}] TowerHP [{GetTowerHP()}]");
  }

  /// <summary>
  /// Appends each card's asset name followed by a space, so cards A and B give "A B " with a
  /// trailing space. With clearSb false the names are added after any existing text.
  /// </summary>
  public static System.Text.StringBuilder DeterminismLogSetupCards_GetCardsDesc(System.Text.StringBuilder sb, bool clearSb, List<CardState> cards)
  {
    if(clearSb)
      sb.Clear();
    foreach (var cardState in cards)
    {
      sb.Append(cardState.GetAssetName());
      sb.Append(" ");
    }

    return sb;
  }

  /// <summary>
  /// Calls to this method are removed at compile time unless LANSALIX_DEVELOPMENT is defined, so
  /// callers must not depend on its side effects.
  /// </summary>
  [Conditional("LANSALIX_DEVELOPMENT")]
  public void ArchiveActiveRun()
  {
    if (HasRun())
    {
      // If the platform cannot supply the directory, the run is not archived.
      if (!this.TryGetArchivedRunsDir(out string archivedRunsDir))
        return;

      if (!Directory.Exists(archivedRunsDir))
        Directory.CreateDirectory(archivedRunsDir);

      // Delete excess archived run files
      int k_MaxArchivedRunsPerUser = 40;
      // Pruning runs before the newest file is found, so the next index comes from files that
      // survive the cleanup.
      CoreUtil.DeleteExcessFilesInDir(archivedRunsDir, "*.json", k_MaxArchivedRunsPerUser);

      // Generate file name from incrementing suffix
      int newArchivedRunIdx = -1;
      // The next index follows the most recently written file, not the highest number on disk.
      var timeSortedFiles = new DirectoryInfo(archivedRunsDir).GetFiles("*.json").OrderByDescending( fi => fi.LastWriteTime);
      var mostRecentlyAddedFile = timeSortedFiles.FirstOrDefault();
      // A name like "old07-…" yields 7 and the new file gets 08. The index stays at -1 when there
      // are no files, the name is too short or characters 3–4 are not a number, and then becomes
      // 00.
      if (mostRecentlyAddedFile != null && mostRecentlyAddedFile.Name.Length >= 5)
      {
        // We expect names in the format: "old%02d-SS123456789.json".
        // Abort if the name is in an unexpected format
        if (int.TryParse( mostRecentlyAddedFile.Name.Substring(3, 2), out int idx))
          newArchivedRunIdx = idx;
      }
      // Wraps after 99 back to 0, so once the cycle comes round, new archives reuse the indices of
      // older files.
      newArchivedRunIdx = (newArchivedRunIdx+1) % 100;

      // Write to file
      string fileName = Path.Combine(archivedRunsDir,"old" + $"{newArchivedRunIdx:D2}" + "-" + Path.GetFileName(ActiveSavePath));
      // The whole active save is serialized with Unity's JsonUtility and written over any file
      // that already has this name.
      var json = JsonUtility.ToJson(ActiveSaveData);
      File.WriteAllText(fileName, json);
    }
  }

  public bool TryGetArchivedRunsDir(out string archivedRunsDir)
  {
    archivedRunsDir = "";
    try
    {
      archivedRunsDir = platformServices.SaveDir.GetArchivedRunsDirectory();
      return true;
    }
    catch
    {
      // Any exception from the platform lookup is caught, and the out value stays an empty string.
      return false;
    }
  }

  public void IncrementRunStat(RunStat.StatType statType, int value = 1, string subType = null) => ActiveSaveData.IncrementRunStat(statType, value, subType);
  /// <summary>
  /// The amount added is one more than the lifetime value for this stat; for example, a lifetime
  /// value of 4 adds 5 to the run stat.
  /// </summary>
  public void IncrementRunTypeStat(RunStat.StatType statType) => ActiveSaveData.IncrementRunStat(statType, metagameSaveData.GetLifetimeRunTypeStatValue(statType) + 1);
  public void SetRunStat(RunStat.StatType statType, int value, string subType = null) => ActiveSaveData.SetRunStat(statType, value, subType);
  public int GetRunStat(RunStat.StatType statType, string subType = null) => ActiveSaveData.GetRunStat(statType, subType);

  /// <summary>
  /// Passes null run stats when there is no active save, and the endless flag selects which
  /// lifetime set is compared.
  /// </summary>
  public List<RunStat> GetRunStatsChanging() => metagameSaveData.GetRunStatsThatAreNewOrChanging(ActiveSaveData?.GetRunStats(), this.IsEndlessRun);
  public void UpdateLifetimeRunStats() => metagameSaveData.UpdateRunStats(GetRunType(), this.GetRunStatsChanging(), IsEndlessRun);

  public IReadOnlyList<string> GetObtainedUniqueEndlessRewards() => ActiveSaveData.GetObtainedUniqueEndlessRewards();
  public void MarkEndlessRewardAsObtained(string rewardId) => ActiveSaveData.MarkEndlessRewardAsObtained(rewardId);

  public List<IStatComparisonResult> GetStatsForComparison() => metagameSaveData.GetStatsForComparison(ActiveSaveData?.GetRunStats(), this.IsEndlessRun);

  public MetagameSaveData.LastStatHighlight GetLastStatHighlight() => metagameSaveData.GetLastStatHighlight(IsEndlessRun);
  public void SetLastStatHighlight(MetagameSaveData.LastStatHighlight statHighlight) => metagameSaveData.SetLastStatHighlight(statHighlight, IsEndlessRun);

  public void SetDailyChallengeLastSeen() => metagameSaveData.SetDailyChallengeLastSeen();

  public void SetCustomChallengesLastSeen() => metagameSaveData.SetCustomChallengesLastSeen();

  public void UpdateUnlockedMasteryCriteria()
  {
    // Criteria are updated from a freshly built run aggregate first, because the frame check below
    // reads their unlocked state.
    metagameSaveData.UpdateUnlockedMasteryCriteria(CreateRunAggregateData(), allGameData, this.trackedValueTargets);
    this.CheckForNewlyUnlockedMasteryFrames();
  }

  private void CheckForNewlyUnlockedMasteryFrames()
  {
    // Checks every MasteryFrameType value and skips frames already unlocked. A frame with no
    // criteria is unlocked at once but queues no pending-unlock notice; a frame whose criteria are
    // met is unlocked and queued by its enum value.
    foreach (MasteryFrameType frameType in Enum.GetValues(typeof (MasteryFrameType)))
    {
      if (!metagameSaveData.HasUnlockedMasteryFrameType(frameType))
      {
        IUnlockedMasteryCriteria masteryCriteriaForType = metagameSaveData.GetCriteriaForMasteryFrameType(frameType);
        if (masteryCriteriaForType == null || masteryCriteriaForType.IsUnlocked())
        {
          metagameSaveData.UnlockMasteryFrameType(frameType);
          if (masteryCriteriaForType != null)
            AddPendingUnlock(MetagameSaveData.UnlockedFeature.MasteryCardFrame, index: (int)frameType);
        }
      }
    }
  }

  /// <summary>Returns dlc save data. Note this will throw if save data is null.</summary>
  public T GetDlcSaveData<T>(DLC dlc) where T : class, IDlcSaveData => ActiveSaveData.GetDlcSaveData<T>(dlc);

  public void CompleteInscryptionEvent()
  {
    if (ActiveSaveData != null)
      ActiveSaveData.CompleteInscryptionEvent();
  }

  public bool GetInscryptionEventSuccessfullyCompleted()
  {
    if (ActiveSaveData == null)
      return false;

    return ActiveSaveData.InscryptionEventSuccess;
  }

  public bool GetHasDestroyedGrosMichelRelic()
  {
    if (ActiveSaveData == null)
      return false;

    return ActiveSaveData.HasDestroyedGrosMichelRelic;
  }

  public int GetInscryptionEventPath()
  {
    if (ActiveSaveData == null)
      return -1;

    // -1 marks a path that has not been generated yet. It is generated on first request and saved
    // right away, so later calls and reloads return the same value.
    if (ActiveSaveData.InscryptionPathFilters == -1)
    {
      ActiveSaveData.GenerateInscryptionEventPath();
      this.Save(true, false);
    }

    return ActiveSaveData.InscryptionPathFilters;
  }

  private void UpdateCardTraitsOnDeckChanged()
  {
    if (ActiveSaveData == null)
      return;

    // Every trait on every card in the deck is told about the deck change, and the manager is
    // passed along for context.
    foreach (var cardState in ActiveSaveData.GetDeckState())
      foreach (var traitState in cardState.GetTraitStates())
        traitState.UpdateTraitOnDeckChanged(cardState, this);
  }

  public bool ShouldJumpToFtueRun()
  {
    // Continues only when the player has an ID or the platform does not need one to play.
    if (!(AppManager.PlatformServices.HasPlayerID() || !AppManager.PlatformServices.IsPlayerIDNeededForPlay()))
      return false;
    var playerRunData = this.GetActiveSaveDataImpl(RunType.Class, "");
    // Looks at the Class run save. A missing save or a false FTUE flag both mean no jump.
    if (!(playerRunData?.GetStartingConditions().IsFtueRun??false))
      return false;
    return true;
  }

  public void JumpToFtueRun()
  {
    // A player who has not yet seen the FTUE scenario starts a new auto-confirmed Class run.
    // Otherwise the existing Class run is continued through the replay coroutine.
    if (!this.GetHasSeenFtueScenario())
    {
      this.gameStateManager.StartNewRun(RunType.Class, string.Empty, autoConfirm: true);
    }
    else
    {
      this.ContinueRunWithReplay(RunType.Class);
    }
  }

  public int GetNumUndosPerTurn()
  {
    // Ascension level 0 gives -1 instead of the balance data's limit.
    if (this.GetAscensionLevel() == 0)
      return -1;

    return this.GetBalanceData().GetNumUndosPerTurn();
  }

  public int GetNumRestartsPerBattle()
  {
    // FTUE runs and run types that forbid restarts allow 0 restarts. Those checks come before the
    // ascension check, so they take precedence over the -1 for ascension 0.
    if (this.IsFtueRun)
      return 0;

    if (!RunTypeUtil.AllowRestartBattle(this.GetRunType()))
      return 0;

    if (this.GetAscensionLevel() == 0)
      return -1;

    return this.GetBalanceData().GetNumRestartsPerBattle();
  }

  public void RestartBattle()
  {
    // restartBattleCoroutine is shared by RestartBattle, UndoTurn and ContinueRunWithReplay. Only
    // one of these flows runs at a time, and a later request is ignored while one is running.
    if (this.restartBattleCoroutine != null && this.restartBattleCoroutine.IsRunning())
      return;
    if (!this.IsInBattle())
      return;

    this.restartBattleCoroutine = this.StartCoroutineController(this.RestartBattleCoroutine());
  }

  private IEnumerator RestartBattleCoroutine()
  {
    var gameStateManager = this.allGameManagers.GetGameStateManager();
    var cardStatistics = this.allGameManagers.GetCardStatistics();
    this.IsInRestartBattleMode = true;
    var runType = this.GetRunType();
    var sharecode = this.GetShareCode();
    // The count is read before the run is torn down, because the reloaded save is the one that
    // gets the incremented value.
    int numRestarts = this.GetReplayData().GetNumRestartsUsedThisBattle();

    gameStateManager.LeaveGame();
    screenManager.ReturnToMainMenu();
    cardStatistics.ResetAllStats(); // Reset stats since we are restarting the battle.
    // ensure that the main menu has already transitioned
    yield return new WaitUntil(() => screenManager.GetScreenActive(ScreenName.MainMenu));

    // fixes an issue with partially loaded scenes causing the clickable objects to be messed up
    yield return null;
    yield return null;
    yield return null;

    bool runLoaded = false;
    // The callback only flips a flag that the coroutine polls below.
    gameStateManager.ContinueRun(runType, sharecode, (() => { runLoaded = true; }));

    // It takes multiple frames for the run to start
    yield return new WaitUntil(() => runLoaded);
    // The battle count is set to the captured value plus one and the run count is incremented. The
    // save is written only after the reload has finished.
    ActiveSaveData.GetReplayData().SetRestartsUsedThisBattle(numRestarts + 1); // Store updated numRestarts and manually save.
    ActiveSaveData.GetReplayData().IncrementRestartsUsedThisRun();
    this.Save(true, true);
    // Restart mode stays on until a combat manager exists and has left its Start phase.
    while (this.combatManager == null || this.combatManager.GetCombatPhase() == CombatManager.Phase.Start)
      yield return null;
    this.IsInRestartBattleMode = false;
  }

  public void UndoTurn(bool visible=false)
  {
    if (this.restartBattleCoroutine != null && this.restartBattleCoroutine.IsRunning())
      return;
    if (!this.IsInBattle())
      return;

    // An undo reloads the current run type and share code through the same coroutine slot, and
    // passes no load callback.
    this.restartBattleCoroutine = this.StartCoroutineController(this.ContinueRunCoroutine(this.GetRunType(), this.GetShareCode(), true, visible, null));
  }

  public void ContinueRunWithReplay(RunType runType, string sharecode = "", Action onRunLoaded = null, bool visible=false)
  {
    if (this.restartBattleCoroutine != null && this.restartBattleCoroutine.IsRunning())
      return;

    this.restartBattleCoroutine = this.StartCoroutineController(this.ContinueRunCoroutine(runType, sharecode, false, visible, onRunLoaded));
  }

  public void SetRegionVisited(int regionIndex)
  {
	// These region helpers do nothing when there is no active save, and the queries below then
	// return false, an empty list or tier 0.
	ActiveSaveData?.SetRegionVisited(regionIndex);
  }

  public bool HasRegionBeenVisited(int regionIndex)
  {
	return ActiveSaveData != null && ActiveSaveData.HasRegionBeenVisited(regionIndex);
  }

  public List<int> GetVisitedRegions()
  {
    if (ActiveSaveData == null)
      return new List<int>();
	return ActiveSaveData.GetVisitedRegions();
  }

  public void SetRegionBossDefeated(string bossId)
  {
	ActiveSaveData?.SetRegionBossDefeated(bossId);
  }

  public bool HasRegionBossBeenDefeated(string bossId)
  {
	return ActiveSaveData != null && ActiveSaveData.HasRegionBossBeenDefeated(bossId);
  }

  public void SetRegionRunDifficultyTier(int difficultyTier)
  {
    ActiveSaveData?.SetRegionRunDifficultyTier(difficultyTier);
  }

  public int RegionRunDifficultyTier()
  {
    if (ActiveSaveData == null)
      return 0;
    // This tier also fills soulSaviorTierLevel in the common analytics properties.
    return ActiveSaveData.RegionRunDifficultyTier;
  }

  public bool GetDeckHasDragonsHoardCardEffect()
  {
    // True when the main or sub class has the Pyreborne card style, or when any deck card has the
    // effect. Class checks run first, so the deck is scanned only when neither class matches. The
    // three methods below follow the same order for their own style and effect.
    var classA = this.GetMainClass();
    if (classA != null && classA.IsCardStyle(ClassCardStyle.Pyreborne))
      return true;
    var classB = this.GetSubClass();
    if (classB != null && classB.IsCardStyle(ClassCardStyle.Pyreborne))
      return true;
    var cardStates = this.GetDeckState();
    if (cardStates != null)
    {
      foreach (var cardState in cardStates)
      {
        if (cardState.HasDragonsHoardCardEffect())
          return true;
      }
    }
    return false;
  }

  public bool GetDeckHasForgeCardEffect()
  {
    var classA = this.GetMainClass();
    if (classA != null && classA.IsCardStyle(ClassCardStyle.Railforged))
      return true;
    var classB = this.GetSubClass();
    if (classB != null && classB.IsCardStyle(ClassCardStyle.Railforged))
      return true;
    var cardStates = this.GetDeckState();
    if (cardStates != null)
    {
      foreach (var cardState in cardStates)
      {
        if (cardState.HasForgeCardEffect())
          return true;
      }
    }
    return false;
  }

  public bool GetDeckHasMoonPhaseCardEffect()
  {
    var classA = this.GetMainClass();
    if (classA != null && classA.IsCardStyle(ClassCardStyle.LunaCoven))
      return true;
    var classB = this.GetSubClass();
    if (classB != null && classB.IsCardStyle(ClassCardStyle.LunaCoven))
      return true;
    var cardStates = this.GetDeckState();
    if (cardStates != null)
    {
      foreach (var cardState in cardStates)
      {
        if (cardState.HasMoonPhaseCardEffect())
          return true;
      }
    }
    return false;
  }

  public bool GetDeckHasChargedEchoCardEffect()
  {
    var classA = this.GetMainClass();
    if (classA != null && classA.IsCardStyle(ClassCardStyle.Wurmkin))
      return true;
    var classB = this.GetSubClass();
    if (classB != null && classB.IsCardStyle(ClassCardStyle.Wurmkin))
      return true;
    var cardStates = this.GetDeckState();
    if (cardStates != null)
    {
      foreach (var cardState in cardStates)
      {
        if (cardState.HasChargedEchoCardEffect())
          return true;
      }
    }
    return false;
  }

  public List<SoulHelper.SoulAssignment> GetPreviousSoulAssignments()
  {
    return this.previousSoulAssignments;
  }

  public void SetPreviousSoulAssignments(List<SoulHelper.SoulAssignment> soulAssignments)
  {
    // The existing list is cleared and refilled instead of replaced, so a reference returned
    // earlier by GetPreviousSoulAssignments shows the new contents.
    this.previousSoulAssignments.Clear();
    this.previousSoulAssignments.AddRange(soulAssignments);
  }

  public void ClearPreviousSoulAssignments()
  {
    this.previousSoulAssignments.Clear();
  }
}
