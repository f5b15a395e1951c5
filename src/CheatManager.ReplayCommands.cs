/*
 * Developer console commands for debugging replays, moving run starting conditions to and from
 * disk, changing tracked progress values, and finding game data by text. The commands share static
 * state: saveManager, allGameManagers and allGameData. Starting-condition files live under
 * persistentDataPath/editor-save/starting-conditions. TryLoadStartingConditionsDebugFile finds a
 * marker key in the JSON and passes it to one of four parsers, each of which builds a
 * StartingConditionsDebugFile. The play, continue and dump commands use that result: the continue
 * commands write the embedded save JSON to the run's save path, call StartLoad, and start playback
 * and ContinueRun in its callback. The TrySearchForGameData overloads fill pooled exact-match and
 * partial-match sets through SearchForGameDataImpl, then pick a single result or a list from them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LansaLix;
using LansaLix.Logging;
using SickDev.CommandSystem;
using UnityEngine;

public static partial class CheatManager {
	/// <summary>
	/// Finds which cards share a replay hash by hashing each card data ID with
	/// ReplayManager.HashString and comparing the byte to the argument, so an argument outside
	/// 0–255 never matches. Different IDs can give the same byte, so every match is listed rather
	/// than the first. It searches three sources in turn: cards from the card manager, the saved
	/// deck, and all card data in the game.
	/// </summary>
	[CheatManager.CheatCommandAttribute("ListCardsWithReplayHash", "For debugging replay bugs.  What card goes with this hash.", CheatManager.CheatCommandFlag.DontSaveToReplay)]
	public static void Command_ListCardsWithReplayHash(int hash) {
		Log.Info(LogGroups.Engine, string.Format("ListCardsWithReplayHash {0}:", hash), LogOptions.None);
		Log.Info(LogGroups.Engine, "CardManager.GetAllCards:", LogOptions.None);
		int num = 0;
		using UsingGenericPoolObject<List<CardState>> usingGenericPoolObject = GenericPools.GetList<CardState>(out var item);
		List<CardState> list = allGameManagers.GetCardManager()?.GetAllCards(item) ?? new List<CardState>(0);
		foreach (CardState current in list) {
			byte b = ReplayManager.HashString(current.GetCardDataID());
			if (b == hash) {
				num++;
				LogSuccess($"{current.GetDebugName()}: {b}", false);
				Log.Info(LogGroups.Engine, "    " + current.GetAssetName() + " (" + current.GetTitleKey().LocalizeEnglish() + ")", LogOptions.None);
			}
		}
		// num counts only matches from the card manager pass, so "None found" can be logged even
		// when the deck or game data sections below list matches.
		if (num == 0) {
			LogSuccess("None found", false);
		}
		Log.Info(LogGroups.Engine, "Deck:", LogOptions.None);
		foreach (CardState deckCard in saveManager.GetDeckState() ?? new List<CardState>(0)) {
			if (ReplayManager.HashString(deckCard.GetCardDataID()) == hash) {
				Log.Info(LogGroups.Engine, "    " + deckCard.GetAssetName() + " (" + deckCard.GetTitleKey().LocalizeEnglish() + ")", LogOptions.None);
			}
		}
		Log.Info(LogGroups.Engine, "Game:", LogOptions.None);
		foreach (CardData cardData in allGameData.GetAllCardData()) {
			if (ReplayManager.HashString(cardData.GetID()) == hash) {
				Log.Info(LogGroups.Engine, "    " + cardData.GetAssetKey() + " (" + cardData.Cheat_GetNameEnglish() + ")", LogOptions.None);
			}
		}
	}

	/// <summary>
	/// Works like ListCardsWithReplayHash, but over all enhancer data and with a single pass.
	/// </summary>
	[CheatManager.CheatCommandAttribute("ListEnhancersWithReplayHash", "For debugging replay bugs.  What merchant enhancer goes with this hash.", CheatManager.CheatCommandFlag.DontSaveToReplay)]
	public static void Command_ListEnhancersWithReplayHash(int hash) {
		int num = 0;
		foreach (EnhancerData current in allGameData.GetAllEnhancerData()) {
			byte b = ReplayManager.HashString(current.GetID());
			if (b == hash) {
				num++;
				LogSuccess($"{current.GetDebugName()}: {b}", false);
			}
		}
		if (num == 0) {
			LogSuccess("None found", false);
		}
	}

	[CheatManager.CheatCommandAttribute("StopReplay", "Stop replay playback", CheatManager.CheatCommandFlag.DontSaveToReplay)]
	public static void Command_StopReplay() {
		// The success message is logged only if the replay manager reports that playback has
		// actually ended after the stop request.
		allGameManagers.GetReplayManager().StopPlayback();
		if (!allGameManagers.GetReplayManager().IsPlayingBackAReplay()) {
			LogSuccess("Replay stopped", false);
		}
	}

	[CheatManager.CheatCommandAttribute("ReplayOne", "Replay a single entry from its log string", CheatManager.CheatCommandFlag.DontSaveToReplay)]
	public static void Command_ReplayOne(string replayLogText) {
		// Plays one entry parsed from a replay log line. Fast playback is allowed and follows
		// whatever the speed key last set it to.
		allGameManagers.GetReplayManager().StartPlaybackFromString(replayLogText, new ReplayManager.ReplayStartParams {
			allowPlaybackFast = true,
			playbackFast = allGameManagers.GetReplayManager().IsPlayingFastLastSetByKey()
		});
		// saveManager hosts the coroutine, which keeps IsBusy set until this playback finishes.
		saveManager.StartCoroutine(WaitForPlaybackDoneCoroutine());
	}

	[CheatManager.CheatCommandAttribute("SetForgePoints", "Set number of Forge Points", CheatManager.CheatCommandFlag.None)]
	public static void Command_SetForgePoints(int amount) {
		// Negative input is clamped, so -5 stores 0 Forge Points.
		amount = Mathf.Max(0, amount);
		saveManager.SetForgePoints(amount);
	}

	/// <summary>
	/// Holds IsBusy true and checks the replay manager once per frame. If nothing is playing when
	/// it starts, the first synchronous step sets IsBusy and then clears it at once.
	/// </summary>
	private static IEnumerator WaitForPlaybackDoneCoroutine() {
		IsBusy = true;
		while (allGameManagers.GetReplayManager().IsPlayingBackAReplay()) {
			yield return null;
		}
		IsBusy = false;
	}

	/// <summary>
	/// Sets or increments a metagame tracked value found by case-insensitive name. Setting works by
	/// clearing the stored value and then incrementing by amount, so both modes go through
	/// IncrementTrackedValue.
	/// </summary>
	private static void SetOrIncrementTrackedValue(string trackedValueName, int amount, bool increment) {
		EnumValuesCache<MetagameSaveData.TrackedValue>.Elem<MetagameSaveData.TrackedValue> elem = MetagameSaveDataTrackedValue.EnumValues.FirstOrDefault((EnumValuesCache<MetagameSaveData.TrackedValue>.Elem<MetagameSaveData.TrackedValue> enumValue) => enumValue.name.Equals(trackedValueName, StringComparison.OrdinalIgnoreCase));
		// When no enum entry matches, FirstOrDefault yields a default element, and its empty name
		// is what signals that nothing was found.
		if (string.IsNullOrEmpty(elem.name)) {
			LogError("Tracked value <b>" + trackedValueName + "</b> not found.");
			return;
		}
		if (amount < 0) {
			// The same check serves both modes, and only the word in the message changes.
			LogError(((!increment) ? "value" : "amount") + " must be >= 0.");
			return;
		}
		// Soul difficulty tier values are kept per tier and can only be changed during a run,
		// meaning while the map is open or a battle is active. result receives the tier of the
		// soul whose unlock uses this value.
		if (MetagameSaveDataTrackedValue.IsSoulDifficultyTierTrackedValue(elem.value)) {
			if (!screenManager.IsMapOpen() && !saveManager.IsInBattle()) {
				LogError("Cannot change Soul Tracked Values outside of a run.");
				return;
			}
			if (!SoulHelper.TryGetSoulUsingTrackedValueWithUnlockInProgress(elem.value, out int result)) {
				LogError("No Soul found in progress using tracked value <b>" + elem.name + "</b>.");
				return;
			}
			// In set mode, tiers 1 to 3 are all cleared and tier 1 is the one reported afterwards.
			if (!increment) {
				result = 1;
				saveManager.GetMetagameSave().Cheat_ClearTrackedValue(elem.value, 1);
				saveManager.GetMetagameSave().Cheat_ClearTrackedValue(elem.value, 2);
				saveManager.GetMetagameSave().Cheat_ClearTrackedValue(elem.value, 3);
			}
			saveManager.GetMetagameSave().IncrementTrackedValue(RunType.RegionRun, false, elem.value, amount);
			// Unlocks are checked again right away, so raising a soul value can trigger its unlock
			// without waiting for the next normal check.
			saveManager.CheckForNewUnlocks();
			LogSuccess($"{elem.name}: T{result}={saveManager.GetMetagameSave().GetTrackedValue(elem.value, result)}", false);
		} else {
			// Other tracked values use slot 0 and are incremented under RunType.Class.
			if (!increment) {
				saveManager.GetMetagameSave().Cheat_ClearTrackedValue(elem.value, 0);
			}
			saveManager.GetMetagameSave().IncrementTrackedValue(RunType.Class, false, elem.value, amount);
			LogSuccess($"{elem.name}: {saveManager.GetMetagameSave().GetTrackedValue(elem.value, 0)}", false);
		}
	}

	/// <summary>
	/// Only works in the editor. The daily challenge is fetched asynchronously, and the file is
	/// written inside the success callback, so the command returns before anything is saved.
	/// </summary>
	[CheatManager.CheatCommandAttribute("WriteYesterdaysChallenge", "Write yesterday's challenge's starting conditions to a file in MonsterTrain2\\editor-save\\starting-conditions", CheatManager.CheatCommandFlag.DontSaveToReplay)]
	public static void Command_WriteYesterdaysChallenge(string fileName) {
		if (!Application.isEditor) {
			LogError("This cheat is only available in the editor");
		} else {
			HadesNetworkCaller.GetDailyChallenge(delegate(ChallengeData challengeData) {
				// The folder is created on demand. File.WriteAllText replaces any existing file
				// that has the same name.
				string folderPath = Path.Combine(Application.persistentDataPath, "editor-save", "starting-conditions");
				if (!Directory.Exists(folderPath)) {
					Directory.CreateDirectory(folderPath);
				}
				string contents = JsonUtility.ToJson(new StartingConditionsDebugFile {
					startingConditions = challengeData.GetStartingConditionsCopy(),
					runType = RunType.Daily,
					sharecode = challengeData.GetInitiatorData().ShareCode
				}, prettyPrint: true);
				string filePath = Path.Combine(folderPath, fileName + ".json");
				File.WriteAllText(filePath, contents);
				LogSuccess("Written to: " + filePath, false);
			}, delegate {
				LogError("Failed to download yesterday's challenge");
			}, true);
		}
	}

	[CheatManager.CheatCommandAttribute("Save", "Write the current run save to file", CheatManager.CheatCommandFlag.DontSaveToReplay)]
	public static void Command_Save() {
		saveManager.Save(true, false);
		LogSuccess("Began saving current run", false);
	}

	[CheatManager.CheatCommandAttribute("SaveStartingConditions", "Write the current save's starting conditions to a file in MonsterTrain2\\editor-save\\starting-conditions", CheatManager.CheatCommandFlag.DontSaveToReplay)]
	public static void Command_SaveStartingConditions(string fileName) {
		// Runs in the editor or on standalone Windows only.
		if (!Application.isEditor && !CoreUtil.IsStandaloneWindows()) {
			LogError("This cheat is only available on the PC");
			return;
		}
		StartingConditionsDebugFile startingConditionsDebugFile = saveManager.Cheat_CreateStartingConditionsDebugFile();
		// The debug file's starting conditions have no ClassId outside a run, and that is the only
		// in-run check made here.
		if (string.IsNullOrEmpty(startingConditionsDebugFile.startingConditions.ClassId)) {
			LogError("This cheat is only available during a run");
			return;
		}
		string folderPath = Path.Combine(Application.persistentDataPath, "editor-save", "starting-conditions");
		if (!Directory.Exists(folderPath)) {
			Directory.CreateDirectory(folderPath);
		}
		string contents = JsonUtility.ToJson(startingConditionsDebugFile, prettyPrint: true);
		string filePath = Path.Combine(folderPath, fileName + ".json");
		File.WriteAllText(filePath, contents);
		LogSuccess("Written to: " + filePath, false);
	}

	/// <summary>
	/// Starts a new run from a saved file. With replay false, replayData is null and the run is
	/// played normally. With verify true, the score read from the file is passed to the replay
	/// manager, and that score is nonzero only for files holding run aggregate data. The default
	/// pauseBeforeEntryIndex of -1 is passed through unchanged.
	/// </summary>
	[CheatManager.CheatCommandAttribute("PlayStartingConditions", "Load a file in MonsterTrain2\\editor-save\\starting-conditions and play it as a normal run.", CheatManager.CheatCommandFlag.DontSaveToReplay)]
	public static void Command_PlayStartingConditions(string fileName, bool replay = false, bool verify = false, bool playbackFast = true, int pauseBeforeEntryIndex = -1) {
		if (!Application.isEditor && !CoreUtil.IsStandaloneWindows()) {
			LogError("This cheat is only available on the PC");
			return;
		}
		string filePath = Path.Combine(Path.Combine(Application.persistentDataPath, "editor-save", "starting-conditions"), fileName + ".json");
		if (!TryLoadStartingConditionsDebugFile(filePath, out var startingConditionsDebugFile, out var verificationScore)) {
			LogError("Failed to load file: " + filePath);
		} else {
			DevConsole.singleton.Close();
			Log.Info(LogGroups.Engine, $"PlayFromStartingConditions: save is from build: {startingConditionsDebugFile.buildVersion}", LogOptions.None);
			ReplayData replayData = (replay ? startingConditionsDebugFile.replay : null);
			ReplayManager.ReplayStartParams replayParams = new ReplayManager.ReplayStartParams {
				verificationMode = ((!verify) ? ReplayManager.VerificationMode.None : ReplayManager.VerificationMode.Verify),
				verificationScore = verificationScore,
				allowPlaybackFast = true,
				playbackFast = playbackFast,
				pauseBeforeEntryIndex = pauseBeforeEntryIndex
			};
			saveManager.Cheat_PlayFromStartingConditions(startingConditionsDebugFile.runType, startingConditionsDebugFile.sharecode, startingConditionsDebugFile.startingConditions, replayData, replayParams, false);
		}
	}

	/// <summary>
	/// Chooses a parser by looking for a quoted key in the raw JSON text. The checks run in a fixed
	/// order and the first key found decides the parser, so a file containing several of these keys
	/// is read as the earliest matching format. A file with none of the keys fails with an error.
	/// verificationScore stays 0 unless the run aggregate parser sets it.
	/// </summary>
	private static bool TryLoadStartingConditionsDebugFile(string filePath, out StartingConditionsDebugFile startingConditionsDebugFile, out int verificationScore) {
		startingConditionsDebugFile = null;
		verificationScore = 0;
		if (!File.Exists(filePath)) {
			LogError("Failed to find file: " + filePath);
			return false;
		}
		string json = File.ReadAllText(filePath);
		if (json.Contains("\"fullSaveData\":")) {
			return TryLoadStartingConditionsDebugFile_StartingConditionsDebugFile(json, out startingConditionsDebugFile);
		}
		if (json.Contains("\"gameSequence\":")) {
			return TryLoadStartingConditionsDebugFile_SaveData(json, out startingConditionsDebugFile);
		}
		if (json.Contains("\"numBattlesWon\":")) {
			return TryLoadStartingConditionsDebugFile_RunAggregateData(json, out startingConditionsDebugFile, out verificationScore);
		}
		if (json.Contains("\"isFtueRun\":")) {
			return TryLoadStartingConditionsDebugFile_StartingConditions(json, out startingConditionsDebugFile);
		}
		LogError("Unknown file format: " + filePath);
		return false;
	}

	/// <summary>
	/// Any exception from JsonUtility is swallowed. A null result and a result with an empty
	/// ClassId are both treated as invalid JSON.
	/// </summary>
	private static bool TryLoadStartingConditionsDebugFile_StartingConditionsDebugFile(string json, out StartingConditionsDebugFile startingConditionsDebugFile) {
		startingConditionsDebugFile = null;
		try {
			startingConditionsDebugFile = (StartingConditionsDebugFile)JsonUtility.FromJson(json, typeof(StartingConditionsDebugFile));
		} catch {
		}
		if (startingConditionsDebugFile == null || string.IsNullOrEmpty(startingConditionsDebugFile.startingConditions.ClassId)) {
			LogError("No main class, so assuming json isn't valid.");
			return false;
		}
		return true;
	}

	/// <summary>
	/// Reads the JSON into a new SaveData. The untouched JSON is kept as fullSaveData, so the
	/// continue commands can write it back to disk as the run's save file.
	/// </summary>
	private static bool TryLoadStartingConditionsDebugFile_SaveData(string json, out StartingConditionsDebugFile startingConditionsDebugFile) {
		startingConditionsDebugFile = null;
		SaveData saveData = null;
		try {
			SaveData parsedSaveData = new SaveData();
			JsonUtility.FromJsonOverwrite(json, parsedSaveData);
			saveData = parsedSaveData;
		} catch {
		}
		// If FromJsonOverwrite throws, saveData stays null, and that case is rejected here along
		// with an empty ClassId.
		if (saveData == null || string.IsNullOrEmpty(saveData.GetStartingConditions().ClassId)) {
			LogError("No main class, so assuming json isn't valid.");
			return false;
		}
		startingConditionsDebugFile = new StartingConditionsDebugFile {
			startingConditions = saveData.GetStartingConditionsCopy(),
			replay = saveData.GetReplayData(),
			fullSaveData = json,
			buildVersion = saveData.GetBuildVersion(),
			runType = saveData.GetRunTypeEnum(),
			sharecode = saveData.GetShareCode()
		};
		return true;
	}

	/// <summary>
	/// Run aggregate files keep no full save, so fullSaveData is empty and both continue commands
	/// reject them. The stored score is returned so PlayStartingConditions can verify a replay
	/// against it.
	/// </summary>
	private static bool TryLoadStartingConditionsDebugFile_RunAggregateData(string json, out StartingConditionsDebugFile startingConditionsDebugFile, out int verificationScore) {
		startingConditionsDebugFile = null;
		verificationScore = 0;
		RunAggregateData runAggregateData = null;
		try {
			RunAggregateData parsedRunAggregateData = new RunAggregateData();
			JsonUtility.FromJsonOverwrite(json, parsedRunAggregateData);
			runAggregateData = parsedRunAggregateData;
		} catch {
		}
		if (runAggregateData == null || string.IsNullOrEmpty(runAggregateData.GetStartingConditions().ClassId)) {
			LogError("No main class, so assuming json isn't valid.");
			return false;
		}
		startingConditionsDebugFile = new StartingConditionsDebugFile {
			startingConditions = runAggregateData.GetStartingConditionsCopy(),
			replay = runAggregateData.GetReplayData(),
			fullSaveData = "",
			buildVersion = runAggregateData.GetBuildVersion(),
			runType = runAggregateData.GetRunTypeEnum(),
			sharecode = runAggregateData.GetShareCode()
		};
		verificationScore = runAggregateData.GetScore();
		return true;
	}

	/// <summary>
	/// Parses bare starting conditions. flag records a parse exception, because startingConditions
	/// keeps its default value when parsing fails.
	/// </summary>
	private static bool TryLoadStartingConditionsDebugFile_StartingConditions(string json, out StartingConditionsDebugFile startingConditionsDebugFile) {
		startingConditionsDebugFile = null;
		StartingConditions startingConditions = default(StartingConditions);
		bool flag = false;
		try {
			startingConditions = (StartingConditions)JsonUtility.FromJson(json, typeof(StartingConditions));
		} catch {
			flag = true;
		}
		if (flag || string.IsNullOrEmpty(startingConditions.ClassId)) {
			LogError("No main class, so assuming json isn't valid.");
			return false;
		}
		// The run type is inferred here. A non-empty SpChallengeId gives MalickaChallenge;
		// otherwise any mutators give Custom; otherwise Class. For example, a file with no
		// challenge ID and two mutators becomes a Custom run.
		RunType runType = RunType.Class;
		if (!string.IsNullOrEmpty(startingConditions.SpChallengeId)) {
			runType = RunType.MalickaChallenge;
		} else if (startingConditions.Mutators.Count > 0) {
			runType = RunType.Custom;
		}
		// The file carries no replay or build information, so it gets an empty ReplayData, a null
		// build version and an empty share code.
		startingConditionsDebugFile = new StartingConditionsDebugFile {
			startingConditions = startingConditions,
			replay = new ReplayData(),
			fullSaveData = "",
			buildVersion = null,
			runType = runType,
			sharecode = ""
		};
		return true;
	}

	/// <summary>
	/// Resumes a run from a file that holds a full save, and can also play back a replay from a
	/// later file of the same run. Only files read through the fullSaveData or SaveData parsers
	/// pass the fullSaveData check below.
	/// </summary>
	[CheatManager.CheatCommandAttribute("ContinueStartingConditionsSave", "Load a file in MonsterTrain2\\editor-save\\starting-conditions and continue the save. Optionally play a replay from a later save.", CheatManager.CheatCommandFlag.DontSaveToReplay)]
	public static void Command_ContinueStartingConditionsSave(string fileName, string replayFileName = "") {
		if (!Application.isEditor && !CoreUtil.IsStandaloneWindows()) {
			LogError("This cheat is only available on the PC");
			return;
		}
		string text = Path.Combine(Application.persistentDataPath, "editor-save", "starting-conditions");
		string path = Path.Combine(text, fileName + ".json");
		StartingConditionsDebugFile startingConditionsDebugFile;
		int verificationScore;
		if (!TryLoadStartingConditionsDebugFile(path, out startingConditionsDebugFile, out verificationScore)) {
			LogError("Failed to load file: " + path);
			return;
		}
		if (string.IsNullOrEmpty(startingConditionsDebugFile.fullSaveData)) {
			LogError("No save data found in " + path);
			return;
		}
		Log.Info(LogGroups.Engine, $"ContinueStartingConditionsSave: save is from build: {startingConditionsDebugFile.buildVersion}", LogOptions.None);
		StartingConditionsDebugFile replayFile = null;
		if (!string.IsNullOrEmpty(replayFileName)) {
			string replayPath = Path.Combine(text, replayFileName + ".json");
			// verificationScore is reused here only to receive the out value. Its result is not
			// used.
			if (!TryLoadStartingConditionsDebugFile(replayPath, out replayFile, out verificationScore)) {
				LogError("Failed to load file: " + replayPath);
				return;
			}
			// The later file's replay must extend the replay in the initial save. Otherwise
			// skipping the initial entries would not line up with the restored state.
			if (!startingConditionsDebugFile.replay.IsFurtherReplay(replayFile.replay)) {
				LogError("The replay isn't a continuation of the one in the initial save, so it won't work.");
				return;
			}
			Log.Info(LogGroups.Engine, $"ContinueStartingConditionsSave: replay is from build: {replayFile.buildVersion}", LogOptions.None);
		}
		DevConsole.singleton.Close();
		RunType runType = startingConditionsDebugFile.runType;
		string sharecode = startingConditionsDebugFile.sharecode;
		// The share code is registered before the save path is requested, because that path
		// depends on both the run type and the share code.
		saveManager.Cheat_AddSharecode(sharecode);
		string saveFilePath = saveManager.Cheat_GetSaveFilePath(SaveDataType.SaveData, runType, sharecode);
		// Overwrites the current save file for this run with the JSON from the file, and StartLoad
		// then reads it back.
		File.WriteAllText(saveFilePath, startingConditionsDebugFile.fullSaveData);
		// StartLoad finishes asynchronously. Nothing happens if loading fails.
		saveManager.StartLoad(runType, sharecode, delegate(bool wasSuccessful) {
			if (wasSuccessful) {
				if (replayFile != null) {
					// Entries up to the battle in the initial save are skipped, since the loaded
					// save already includes them. Playback starts paused and is set up before
					// ContinueRun.
					allGameManagers.GetReplayManager().StartPlayback(replayFile.replay.GetReplayEntries(), new ReplayManager.ReplayStartParams {
						numEntriesToSkip = startingConditionsDebugFile.replay.GetNumEntriesUpUntilBattle(),
						startPaused = true,
						allowPlaybackFast = true
					});
				}
				allGameManagers.GetGameStateManager().ContinueRun(runType, sharecode, null);
			}
		});
	}

	/// <summary>
	/// Same flow as ContinueStartingConditionsSave, but the file's own replay is played back,
	/// skipping the entries before its battle, so the last battle replays from the restored save.
	/// </summary>
	[CheatManager.CheatCommandAttribute("ContinueStartingConditionsSaveReplayLastBattle", "Load a file in MonsterTrain2\\editor-save\\starting-conditions, continue the save, and replay the last battle.", CheatManager.CheatCommandFlag.DontSaveToReplay)]
	public static void Command_ContinueStartingConditionsSaveReplayLastBattle(string fileName) {
		if (!Application.isEditor && !CoreUtil.IsStandaloneWindows()) {
			LogError("This cheat is only available on the PC");
			return;
		}
		string path = Path.Combine(Path.Combine(Application.persistentDataPath, "editor-save", "starting-conditions"), fileName + ".json");
		int verificationScore;
		if (!TryLoadStartingConditionsDebugFile(path, out StartingConditionsDebugFile startingConditionsDebugFile, out verificationScore)) {
			LogError("Failed to load file: " + path);
			return;
		}
		if (string.IsNullOrEmpty(startingConditionsDebugFile.fullSaveData)) {
			LogError("No save data found in " + path);
			return;
		}
		Log.Info(LogGroups.Engine, $"ContinueStartingConditionsSave: save is from build: {startingConditionsDebugFile.buildVersion}", LogOptions.None);
		DevConsole.singleton.Close();
		RunType runType = startingConditionsDebugFile.runType;
		string sharecode = startingConditionsDebugFile.sharecode;
		saveManager.Cheat_AddSharecode(sharecode);
		string text = saveManager.Cheat_GetSaveFilePath(SaveDataType.SaveData, runType, sharecode);
		File.WriteAllText(text, startingConditionsDebugFile.fullSaveData);
		saveManager.StartLoad(runType, sharecode, delegate(bool wasSuccessful) {
			if (wasSuccessful) {
				allGameManagers.GetReplayManager().StartPlayback(startingConditionsDebugFile.replay.GetReplayEntries(), new ReplayManager.ReplayStartParams {
					numEntriesToSkip = startingConditionsDebugFile.replay.GetNumEntriesUpUntilBattle(),
					startPaused = true,
					allowPlaybackFast = true
				});
				// As in ContinueStartingConditionsSave, the share code is registered first and
				// passed to ContinueRun.
				allGameManagers.GetGameStateManager().ContinueRun(runType, sharecode, null);
			}
		});
	}

	/// <summary>
	/// Loads any supported file format and logs its replay entries as text. The verification score
	/// is discarded.
	/// </summary>
	[CheatManager.CheatCommandAttribute("DumpReplay", "Load a file in MonsterTrain2\\editor-save\\starting-conditions and dump its replay to the log", CheatManager.CheatCommandFlag.DontSaveToReplay)]
	public static void Command_DumpReplay(string fileName) {
		if (!Application.isEditor && !CoreUtil.IsStandaloneWindows()) {
			LogError("This cheat is only available on the PC");
			return;
		}
		string filePath = Path.Combine(Path.Combine(Application.persistentDataPath, "editor-save", "starting-conditions"), fileName + ".json");
		if (!TryLoadStartingConditionsDebugFile(filePath, out var startingConditionsDebugFile, out var _)) {
			LogError("Failed to load file: " + filePath);
			return;
		}
		DevConsole.singleton.Close();
		string contents = ReplayManager.DumpReplay(startingConditionsDebugFile.replay.GetReplayEntries(), false);
		Log.Info(LogGroups.Engine, "DumpReplay:\n" + contents, LogOptions.None);
	}

	/// <summary>
	/// 0 picks the most recent run in saves-old, and each higher value skips that many newer runs.
	/// </summary>
	[CheatManager.CheatCommandAttribute("PlayRecentAsEndless", "Load a file in saves-old and play it as an endless run.", CheatManager.CheatCommandFlag.DontSaveToReplay)]
	public static void Command_PlayRecentAsEndless(int numMostRecentToSkip = 0) {
		saveManager.Cheat_LaunchRecentRunAsEndless(numMostRecentToSkip);
	}

	[CheatManager.CheatCommandAttribute("Undo", "Go back to the beginning of the turn.", CheatManager.CheatCommandFlag.DontSaveToReplay)]
	private static void Command_Undo(bool visible = false) {
		if (!saveManager.IsInBattle()) {
			LogError("Must be in a battle.");
			return;
		}
		DevConsole.singleton.Close();
		saveManager.UndoTurn(visible);
	}

	[CheatManager.CheatCommandAttribute("RestartBattle", "Restart the current battle.", CheatManager.CheatCommandFlag.DontSaveToReplay)]
	private static void Command_RestartBattle() {
		if (!saveManager.IsInBattle()) {
			LogError("Must be in a battle.");
			return;
		}
		DevConsole.singleton.Close();
		saveManager.RestartBattle();
	}

	[CheatManager.CheatCommandAttribute("LoadAll", "Loads all the card and character addressables", CheatManager.CheatCommandFlag.None)]
	private static void Command_LoadAll() {
		// Does no loading here. It only logs that the command is unavailable.
		Log.Info(LogGroups.Engine, "Cheat LoadAll is only available in development builds.", LogOptions.None);
	}

	[CheatManager.CheatCommandAttribute("ShowBundles", "Toggle displaying the currently loaded bundles", CheatManager.CheatCommandFlag.DontSaveToReplay)]
	private static void Command_ShowBundles() {
		DebugManager.IsShowingBundles = !DebugManager.IsShowingBundles;
		DevConsole.singleton.Close();
	}

	[CheatManager.CheatCommandAttribute("DumpBundleAssets", "Log a report of which assets are keeping the bundles loaded", CheatManager.CheatCommandFlag.DontSaveToReplay)]
	private static void Command_DumpBundleAssets() {
		AssetLoadingManager.GetInst().DumpAssetsKeepingBundleLoaded();
		DevConsole.singleton.Close();
	}

	/// <summary>
	/// Returns a single item only in two cases: exactly one exact match, or no exact matches and
	/// exactly one partial match. Two or more exact matches fail even if there is only one partial
	/// match, because partial matches count only when there are no exact ones.
	/// </summary>
	private static bool TrySearchForGameData<T>(string searchString, out T gameDataFound, bool logError, string gameDataTypeDesc, Func<T, bool> filterFn = null) where T : GameData, ICheatSearchable {
		using UsingGenericPoolObject<HashSet<T>> exactMatchesPool = GenericPools.GetHashSet<T>(out var exactMatches);
		using UsingGenericPoolObject<HashSet<T>> partialMatchesPool = GenericPools.GetHashSet<T>(out var partialMatches);
		SearchForGameDataImpl(searchString, exactMatches, partialMatches, logError, gameDataTypeDesc, filterFn);
		gameDataFound = null;
		if (exactMatches.Count > 0) {
			if (exactMatches.Count == 1) {
				gameDataFound = exactMatches.First();
				return true;
			}
		} else if (partialMatches.Count == 1) {
			gameDataFound = partialMatches.First();
			return true;
		}
		if (logError) {
			// The failure message lists exact and partial matches together. The pooled set is
			// changed in place, which is allowed because SearchForGameDataImpl clears it before
			// each use.
			exactMatches.UnionWith(partialMatches);
			string message = "";
			if (exactMatches.Count == 0) {
				message = "Could not find any " + gameDataTypeDesc + " with identifier <b>" + searchString + "</b>.";
			} else {
				message = "Found many " + gameDataTypeDesc + " with a match on " + searchString + " - ";
				// Lists at most four names. With six matches, the message shows four names, each
				// followed by a comma, and then "and 2 more."
				int listLimit = Math.Min(4, exactMatches.Count);
				int listedCount = 0;
				foreach (T match in exactMatches) {
					if (listedCount >= listLimit) {
						break;
					}
					message += match.Cheat_GetNameEnglish();
					if (listedCount < exactMatches.Count - 1) {
						message += ", ";
					}
					listedCount++;
				}
				if (listLimit < exactMatches.Count) {
					message += $"and {exactMatches.Count - listLimit} more.";
				}
			}
			LogError(message);
		}
		return false;
	}

	/// <summary>
	/// Replaces the list contents with every exact match, or, when there are none, every partial
	/// match. It returns false only when both sets are empty.
	/// </summary>
	private static bool TrySearchForGameData<T>(string searchString, List<T> gameDataFound, bool logError, string gameDataTypeDesc, Func<T, bool> filterFn = null) where T : GameData, ICheatSearchable {
		gameDataFound.Clear();
		using UsingGenericPoolObject<HashSet<T>> exactMatchesPool = GenericPools.GetHashSet<T>(out var exactMatches);
		using UsingGenericPoolObject<HashSet<T>> partialMatchesPool = GenericPools.GetHashSet<T>(out var partialMatches);
		SearchForGameDataImpl(searchString, exactMatches, partialMatches, logError, gameDataTypeDesc, filterFn);
		if (exactMatches.Count > 0) {
			// Setting Capacity is valid because the list was cleared above, so its Count of 0 can
			// never be greater than the new capacity.
			gameDataFound.Capacity = exactMatches.Count;
			gameDataFound.AddRange(exactMatches);
			return true;
		}
		if (partialMatches.Count > 0) {
			gameDataFound.Capacity = partialMatches.Count;
			gameDataFound.AddRange(partialMatches);
			return true;
		}
		if (logError) {
			LogError("Could not find any " + gameDataTypeDesc + " with identifier <b>" + searchString + "</b>.");
		}
		return false;
	}

	/// <summary>
	/// Fills the two sets by scanning every data list from allGameData, skipping null, archived and
	/// filtered-out items. An item can be added to both sets, for example when its ID matches
	/// exactly and its English name only partially, and callers give the exact match priority.
	/// </summary>
	private static void SearchForGameDataImpl<T>(string searchString, HashSet<T> gameDataExactMatches, HashSet<T> gameDataPartialMatches, bool logError, string gameDataTypeDesc, Func<T, bool> filterFn = null) where T : GameData, ICheatSearchable {
		gameDataExactMatches.Clear();
		gameDataPartialMatches.Clear();
		foreach (IEnumerable<GameData> current in allGameData.GetDataLists()) {
			foreach (GameData item in current) {
				if (item == null) {
					continue;
				}
				T val = item as T;
				if (val == null) {
					// The first item that is not a T ends the scan of the current list and moves
					// on to the next list, so a list is searched only up to its first item of
					// another type.
					break;
				}
				if (item.IsArchived || (filterFn != null && !filterFn(val))) {
					continue;
				}
				// The ID can only match exactly, with case ignored, while the asset name and the
				// English name can match exactly or partially. For example, searching "fire" is an
				// exact match for ID "FIRE" and a partial match for asset name "Fireball".
				if (item.GetID().Equals(searchString, StringComparison.OrdinalIgnoreCase)) {
					gameDataExactMatches.Add(val);
				}
				if (item.name.Equals(searchString, StringComparison.OrdinalIgnoreCase)) {
					gameDataExactMatches.Add(val);
				} else if (item.name.Contains(searchString, StringComparison.OrdinalIgnoreCase)) {
					gameDataPartialMatches.Add(val);
				}
				// Items with no English name are matched only by ID and asset name.
				string text = val.Cheat_GetNameEnglish();
				if (!string.IsNullOrEmpty(text)) {
					if (text.Equals(searchString, StringComparison.OrdinalIgnoreCase)) {
						gameDataExactMatches.Add(val);
					} else if (text.Contains(searchString, StringComparison.OrdinalIgnoreCase)) {
						gameDataPartialMatches.Add(val);
					}
				}
			}
		}
	}
}
