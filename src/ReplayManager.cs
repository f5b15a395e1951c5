/*
 * Records player actions as serialized replay entries into the save's replay data, and plays such
 * entries back frame by frame so a run can be verified, undone or continued. Recording passes
 * through RecordEntry and RecordEntryInternal, which serialize each entry into one shared buffer
 * as base64. Entries that demand a follow-up are held back until a matching entry arrives.
 * Playback joins the base64 entries into one byte stream; Update then reads, starts and advances
 * one entry at a time, while a manual coroutine clicks away screens that no entry needs. In
 * Verify, Undo and ContinueRun modes, an entry that runs too long sets failure text, and
 * StopPlayback reports the result through the caller's callback.
 */
using LansaLix.Loading;
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using LansaLix;
using LansaLix.Logging;
using UnityEngine.EventSystems;
using UnityEngine;

public sealed class ReplayManager : MonoBehaviour, IProvider, IClient
{
	public const float BeforeActionDelaySecs = 0.5f;
	public const float WaitForResponseSecs = 0.2f;
	public const float WaitBetweenTriesSecs = 0.5f;
	public const float LongDelaySecs = 2f;
	public const float WaitBeforeDismissingScreenSecs = 0.5f;

	/// <summary>
	/// Frame limits assume 60 frames per second: verification fails after 600 frames and 10 s with
	/// player control, or 7200 frames and 120 s in total; undo fails after 180 frames and 3 s, or
	/// 360 frames and 6 s in total.
	/// </summary>
	public const int VerificationFailureFrames = 10 * 60;
	public const int VerificationFailureSanityCheckFrames = 2 * 60 * 60;
	public const int UndoFailureFrames = 3 * 60;
	public const int UndoFailureSanityCheckFrames = 2 * UndoFailureFrames;
	public const float VerificationFailureSecs = VerificationFailureFrames / (float)60;
	public const float VerificationFailureSanityCheckSecs = VerificationFailureSanityCheckFrames / (float)60;
	public const float UndoFailureSecs = UndoFailureFrames / (float)60;
	public const float UndoFailureSanityCheckSecs = UndoFailureSanityCheckFrames / (float)60;

	/// <summary>
	/// Playing and Stepping both advance entries in UpdatePlayback; Stepping falls back to Paused
	/// as soon as the current entry finishes, and None means no replay is loaded.
	/// </summary>
	public enum PlaybackMode
	{
		None,
		Playing,
		Paused,
		Stepping,
	}

	/// <summary>
	/// Verify, Undo and ContinueRun all get time limits and a callback from StopPlayback; only
	/// Verify also appends closing entries in StartPlayback and checks the final score.
	/// </summary>
	public enum VerificationMode
	{
		None,
		Verify,
		Undo,
		ContinueRun,
	}

	/// <summary>
	/// success is true exactly when no failure text was set; description carries that text, which
	/// is empty on success.
	/// </summary>
	public delegate void VerificationResultCallback(bool success, string description);

	/// <summary>
	/// numEntriesToSkip drops entries from the front and still counts them in numEntriesRead;
	/// numEntriesToTrim drops entries from the end; a pauseBeforeEntryIndex of 0 or less turns the
	/// pause point off.
	/// </summary>
	public struct ReplayStartParams
	{
		public VerificationMode verificationMode;
		public int numEntriesToSkip;
		public int numEntriesToTrim;
		public bool startPaused;
		public int pauseBeforeEntryIndex;
		public bool allowPlaybackFast;
		public bool playbackFast;
		public bool isReplayOne;
		public VerificationResultCallback verificationCallback;
		public int verificationScore;
	}

	/// <summary>
	/// Pairs an entry with its serialized form, captured when it is recorded, because the shared
	/// record buffer is overwritten by the next SerializeEntry call.
	/// </summary>
	readonly struct BufferedReplayEntry
	{
		public readonly ReplayEntry entry;
		public readonly string bytesBase64;

		public BufferedReplayEntry(ReplayEntry entry, string bytesBase64)
		{
			this.entry = entry;
			this.bytesBase64 = bytesBase64;
		}
	}

	/// <summary>
	/// The writer targets recordBytesBuffer through a MemoryStream built over a fixed array, which
	/// cannot grow, so every serialized entry must fit in 1024 bytes.
	/// </summary>
	BinaryWriter binaryWriter;
	byte[] recordBytesBuffer = new byte[1024];
	/// <summary>
	/// Holds entries whose required follow-up types are not empty, oldest first, until a completing
	/// entry flushes them to the save or a non-matching entry discards them.
	/// </summary>
	List<BufferedReplayEntry> bufferedRecordEntries = new();
	/// <summary>
	/// Set even when the entry is only buffered; HasPlaybackEntryBeenRecorded and failure messages
	/// read it.
	/// </summary>
	ReplayEntry lastRecordedEntry;

	PlaybackMode playbackMode;
	VerificationMode verificationMode;
	VerificationResultCallback verificationCallback;
	int verificationScore;
	string verificationFailureText = "";
	string verificationBuildChangedText = "";
	bool allowPlaybackFast;
	bool playbackFast;
	int pauseBeforeEntryIndex;
	bool playbackFastLastSetByKey;
	/// <summary>
	/// Starts at numEntriesToSkip and grows by one per successfully read entry, so entry numbers in
	/// log lines match positions in the full replay.
	/// </summary>
	int numEntriesRead;
	/// <summary>
	/// Number of entries already in the log before a single-entry replay starts, added to
	/// numEntriesRead when checking whether playback caught up with recording.
	/// </summary>
	int numEntriesReadReplayOneAdjustment;
	/// <summary>
	/// Not reset by StartPlayback; it accumulates over single-entry ReassignSoul replays and is
	/// only cleared when a single StartBattle entry is replayed.
	/// </summary>
	int numReassignSoulsBeforeStartBattleForReplayOne;

	byte[] playbackBytes = new byte[0];
	/// <summary>
	/// binaryReaderNone marks that no replay stream is open; CloseReader compares against it so the
	/// shared empty reader is never disposed.
	/// </summary>
	BinaryReader binaryReader = binaryReaderNone;
	ReplayEntry currentPlaybackEntry;
	/// <summary>
	/// Base64 of a default EndTurn and a default IndirectlyPlayCard entry, built in Start and
	/// compared by string equality when reordering playback entries.
	/// </summary>
	string EndTurnEntryBase64 = "";
	string IndirectPlayCardEntryBase64 = "";

	/// <summary>
	/// Created on first use and kept; the coroutine it runs loops forever, so it only advances when
	/// DismissNonChoices calls Update.
	/// </summary>
	private ManualCoroutine dismissScreensCoroutine;

	bool isCardPlaying = false;
	int frameTurnBegan = 0;

	SaveManager saveManager;
	ScreenManager screenManager;
	CardManager cardManager;
	RoomManager roomManager;
	CombatManager combatManager;
	HeroManager heroManager;
	HandUI handUI;
	PreferencesManager preferencesManager;
	TimeScaleManager timeScaleManager;

	public int NumEntriesRead => numEntriesRead;

	/// <summary>
	/// The writer must exist before SerializeEntry runs, so it is created before the two reference
	/// entries are serialized.
	/// </summary>
	void Start()
	{
		DepInjector.AddProvider(this);
		binaryWriter = new BinaryWriter(new MemoryStream(recordBytesBuffer));

		EndTurnEntryBase64 = SerializeEntry(new ReplayEntryEndTurn());
		IndirectPlayCardEntryBase64 = SerializeEntry(new ReplayEntryIndirectlyPlayCard());

		InitTrace();
	}

	void OnDestroy()
	{
		DepInjector.Remove(this);
	}

	void Update()
	{
		// Controls run before playback so that a pause, step or speed key takes effect in the same
		// frame.
		UpdatePlaybackControls();
		UpdatePlayback();
	}

	/// <summary>
	/// Each MapProvider call assigns the field only when the provider matches its type; the three
	/// managers whose mapping reports success also get event subscriptions, which ProviderRemoved
	/// undoes.
	/// </summary>
	public void NewProviderAvailable(IProvider newProvider)
	{
		DepInjector.MapProvider(newProvider, ref screenManager);
		DepInjector.MapProvider(newProvider, ref roomManager);
		DepInjector.MapProvider(newProvider, ref heroManager);
		DepInjector.MapProvider(newProvider, ref handUI);
		DepInjector.MapProvider(newProvider, ref preferencesManager);
		DepInjector.MapProvider(newProvider, ref timeScaleManager);

		if (DepInjector.MapProvider(newProvider, ref combatManager))
		{
			combatManager.combatPhaseSignal.AddListener(HandleCombatPhaseChanged);
		}

		if (DepInjector.MapProvider(newProvider, ref saveManager))
		{
			saveManager.saveGameResetSignal.AddListener(StopPlayback);
		}

		if (DepInjector.MapProvider(newProvider, ref cardManager))
		{
			cardManager.OnCardPlaying += HandleCardPlayingChanged;
		}
	}

	public void ProviderRemoved(IProvider removeProvider)
	{
		DepInjector.UnmapProvider(removeProvider, ref screenManager);
		DepInjector.UnmapProvider(removeProvider, ref roomManager);
		DepInjector.UnmapProvider(removeProvider, ref heroManager);
		DepInjector.UnmapProvider(removeProvider, ref handUI);
		DepInjector.UnmapProvider(removeProvider, ref preferencesManager);
		DepInjector.UnmapProvider(removeProvider, ref timeScaleManager);
		// The removal callbacks unsubscribe while the field still refers to the manager being
		// removed.
		DepInjector.UnmapProvider(removeProvider, ref combatManager, _ =>
			combatManager.combatPhaseSignal.RemoveListener(HandleCombatPhaseChanged)
		);
		DepInjector.UnmapProvider(removeProvider, ref saveManager, _ =>
			saveManager.saveGameResetSignal.RemoveListener(StopPlayback)
		);
		DepInjector.UnmapProvider(removeProvider, ref cardManager, _ =>
		{
			cardManager.OnCardPlaying -= HandleCardPlayingChanged;
		});
	}

	public void NewProviderFullyInstalled(IProvider newProvider)
	{
	}

	public SaveManager GetSaveManager()
	{
		return this.saveManager;
	}

	public ScreenManager GetScreenManager()
	{
		return this.screenManager;
	}

	public CardManager GetCardManager()
	{
		return this.cardManager;
	}

	public RoomManager GetRoomManager()
	{
		return this.roomManager;
	}

	public HeroManager GetHeroManager()
	{
		return this.heroManager;
	}

	public HandUI GetHandUI()
	{
		return this.handUI;
	}

	public CombatManager GetCombatManager()
	{
		return this.combatManager;
	}

	public bool IsPlayingBackAReplay()
	{
		return playbackMode != PlaybackMode.None;
	}

	public bool IsActivelyPlaying()
	{
		return playbackMode is PlaybackMode.Playing or PlaybackMode.Stepping;
	}

	public bool HasVerificationFailed()
	{
		return !string.IsNullOrEmpty(verificationFailureText);
	}

	public bool IsVerifying()
	{
		return verificationMode is VerificationMode.Verify;
	}

	public bool IsUndoing()
	{
		return verificationMode is VerificationMode.Undo;
	}

	public bool IsContinuingRun()
	{
		return verificationMode is VerificationMode.ContinueRun;
	}

	/// <summary>
	/// Fast playback needs a loaded replay, permission from the start parameters and the current
	/// fast flag, all three at once.
	/// </summary>
	public bool IsPlayingFast()
	{
		return IsPlayingBackAReplay() && allowPlaybackFast && playbackFast;
	}

	public bool IsCardPlaying()
	{
		return isCardPlaying;
	}

	public int GetFrameTurnBegan()
	{
		return frameTurnBegan;
	}

	public bool IsPlayingFastLastSetByKey()
	{
		return playbackFastLastSetByKey;
	}

	/// <summary>
	/// With no combat manager present, the queue is reported as running, so callers treat the state
	/// as busy.
	/// </summary>
	public bool IsTriggerQueueRunning()
	{
		if (combatManager == null)
		{
			return true;
		}

		return combatManager.IsRunningTriggerQueue;
	}

	/// <summary>
	/// Build and language changes are recorded first, so those entries precede the action they
	/// apply to in the log.
	/// </summary>
	public void RecordEntry(ReplayEntry replayEntryNew)
	{
		UpdateBuildNumber();
		UpdateLanguage();
		RecordEntryInternal(replayEntryNew);
	}

	/// <summary>
	/// Appends an entry to the log, buffering it while it still needs a follow-up. For example, if
	/// A requires B next: recording A buffers it; recording C then discards A and writes only C;
	/// recording B instead writes A and then B.
	/// </summary>
	void RecordEntryInternal(ReplayEntry replayEntryNew)
	{
		lastRecordedEntry = replayEntryNew;

		string bytesBase64 = SerializeEntry(replayEntryNew);
		BufferedReplayEntry bufferedReplayEntry = new(replayEntryNew, bytesBase64);

		// Roll back any previously buffered entries that can't legally follow the new entry.
		while (bufferedRecordEntries.Count > 0
			&& !bufferedRecordEntries[bufferedRecordEntries.Count - 1].entry.GetRequiredNextEntryTypes().Contains(replayEntryNew.GetEntryType()))
		{
			bufferedRecordEntries.RemoveAt(bufferedRecordEntries.Count - 1);
		}

		IReadOnlyList<ReplayEntryType> requiredNextEntryTypes = replayEntryNew.GetRequiredNextEntryTypes();

		if (requiredNextEntryTypes is not null && requiredNextEntryTypes.Count > 0)
		{
			// Buffer this entry until it gets reverted or a later entry arrives.
			bufferedRecordEntries.Add(bufferedReplayEntry);
			LansaLix.Logging.Log.Info(LansaLix.Logging.LogGroups.Engine, $"Replay recorded to buffer: {replayEntryNew}");
			return;
		}

		// Without a save manager nothing is written, and any buffered entries stay in the buffer.
		LansaLix.Logging.Log.Assert(saveManager != null, LansaLix.Logging.LogGroups.Engine, "ReplayManager.RecordEntryInternal: saveManager is null");

		if (saveManager != null)
		{
			ReplayData.IExternalAccess replayData = saveManager.GetReplayData();
			bool isSaveInBattle = saveManager.GetGameSequence() == SaveData.GameSequence.InBattle;

			// Buffered entries are flushed in their recording order, ahead of the entry that
			// completed them.
			foreach (BufferedReplayEntry pendingEntry in bufferedRecordEntries)
			{
				replayData.AddToReplay(pendingEntry.bytesBase64, pendingEntry.entry.GetEntryType(), isSaveInBattle);
				LansaLix.Logging.Log.Info(LansaLix.Logging.LogGroups.Engine, $"Replay recorded to save: #{replayData.GetReplayEntries().Count} {pendingEntry.entry} (from buffered)");
			}

			bufferedRecordEntries.Clear();

			replayData.AddToReplay(bufferedReplayEntry.bytesBase64, bufferedReplayEntry.entry.GetEntryType(), isInBattle: isSaveInBattle);

			// While in battle, every completed entry writes the replay into the save file, so an
			// interrupted battle can be resumed or undone from the saved log.
			if (saveManager.GetGameSequence() == SaveData.GameSequence.InBattle)
			{
				saveManager.Save(writeToFile: true, saveReplayOnly: true);
			}

			LansaLix.Logging.Log.Info(LansaLix.Logging.LogGroups.Engine, $"Replay recorded to save: #{replayData.GetReplayEntries().Count} {bufferedReplayEntry.entry}");
		}
	}

	/// <summary>
	/// Each entry is one type byte followed by its own payload; ReadNextEntry and
	/// DeserializeEntryType both rely on the leading type byte. Only the bytes written this call
	/// are encoded, since the position is rewound to 0 before writing.
	/// </summary>
	string SerializeEntry(ReplayEntry replayEntry)
	{
		binaryWriter.BaseStream.Position = 0;
		binaryWriter.Write((byte)replayEntry.GetEntryType());
		replayEntry.Serialize(binaryWriter);

		return System.Convert.ToBase64String(recordBytesBuffer, 0, (int)binaryWriter.BaseStream.Position);
	}

	/// <summary>Called when certain actions fail to play (e.g. mulligan and redraw cards can return no cards to their positions if lucky)</summary>
	public void RevertEntry(ReplayEntryType entryTypeToRevert)
	{
		// Reverting is a recording operation, so it does nothing during playback.
		LansaLix.Logging.Log.Assert(!IsPlayingBackAReplay());

		if (IsPlayingBackAReplay())
		{
			return;
		}

		// When anything is buffered, only the newest buffered entry may be reverted; on a type
		// mismatch the saved log is left alone.
		if (bufferedRecordEntries.Count > 0)
		{
			if (bufferedRecordEntries[bufferedRecordEntries.Count - 1].entry.GetEntryType() == entryTypeToRevert)
			{
				bufferedRecordEntries.RemoveAt(bufferedRecordEntries.Count - 1);
				LansaLix.Logging.Log.Info(LansaLix.Logging.LogGroups.Engine, $"Replay reverted from buffer: {entryTypeToRevert}");
				return;
			}
		}
		else
		{
			ReplayData.IExternalAccess replayData = saveManager?.GetReplayData();
			IReadOnlyList<string> entries = replayData?.GetReplayEntries();

			// Decodes just the type byte of the last saved entry, and removes the entry only if
			// its type matches.
			if (replayData != null && entries != null && entries.Count > 0 && DeserializeEntryType(entries[entries.Count - 1]) == entryTypeToRevert)
			{
				LansaLix.Logging.Log.Info(LansaLix.Logging.LogGroups.Engine, $"Replay recorded to save: reverted #{replayData.GetReplayEntries().Count} {entryTypeToRevert}");
				replayData.RevertLastReplayEntry();
			}
		}
	}

	/// <summary>
	/// Bound to the current playback stream; the count grows only when an entry is actually
	/// returned.
	/// </summary>
	ReplayEntry ReadNextEntry()
	{
		ReplayEntry entry = ReadNextEntry(binaryReader, this.playbackBytes.Length);

		if (entry != null)
		{
			numEntriesRead++;
		}

		return entry;
	}

	/// <summary>
	/// Entries are concatenated with no length prefix, so each Deserialize must consume exactly its
	/// own payload. Returns null at the end of the data, on an unknown type byte, or on a truncated
	/// payload; any null ends playback.
	/// </summary>
	static ReplayEntry ReadNextEntry(BinaryReader binaryReader, int numBytesTotal)
	{
		if (binaryReader.BaseStream.Position >= numBytesTotal)
		{
			return null;
		}

		long entryBeginPos = binaryReader.BaseStream.Position;
		byte entryTypeByte = binaryReader.ReadByte();
		ReplayEntry entry = ReplayEntryTypeHelper.GetPlaybackInstance((ReplayEntryType)entryTypeByte);

		if (entry == null)
		{
			LansaLix.Logging.Log.Warning(LansaLix.Logging.LogGroups.Engine, $"Replay playback error: Unknown type {entryTypeByte} at pos {entryBeginPos}");
			return null;
		}

		// Moved to the payload start so that a truncation warning points at the payload rather
		// than the type byte.
		entryBeginPos = binaryReader.BaseStream.Position;

		try
		{
			entry.Deserialize(binaryReader);
		}

		catch (EndOfStreamException)
		{
			LansaLix.Logging.Log.Warning(LansaLix.Logging.LogGroups.Engine, $"Replay playback error: When reading entry {entry.GetEntryType()} at pos {entryBeginPos}");
			return null;
		}

		return entry;
	}

	/// <summary>
	/// True when the entry being played has been recorded again: the saved plus buffered count must
	/// equal entries read plus the single-replay adjustment, and the entry must equal the last one
	/// recorded. For example, with 5 saved entries before a single-entry replay, the adjustment is
	/// 5, so after one read the total must be 6.
	/// </summary>
	public bool HasPlaybackEntryBeenRecorded()
	{
		int totalEntries = saveManager.GetReplayData().GetReplayEntries().Count + bufferedRecordEntries.Count;

		return currentPlaybackEntry is not null
			&& totalEntries == numEntriesRead + numEntriesReadReplayOneAdjustment
			&& Equals(currentPlaybackEntry, lastRecordedEntry);
	}

	public bool IsPrevRecordedBufferedEntry(ReplayEntryType entryType)
	{
		ReplayEntry prevEntry = bufferedRecordEntries.Count > 0 ? bufferedRecordEntries[bufferedRecordEntries.Count - 1].entry : null;
		return prevEntry is not null && prevEntry.GetEntryType() == entryType;
	}

	/// <summary>
	/// Decodes the whole string but uses only its first byte, the type written by SerializeEntry.
	/// </summary>
	private static ReplayEntryType DeserializeEntryType(string replayEntryBase64)
	{
		return (ReplayEntryType)System.Convert.FromBase64String(replayEntryBase64)[0];
	}

	void ResetRecording()
	{
		lastRecordedEntry = null;
		bufferedRecordEntries.Clear();
	}

	/// <summary>
	/// Loads a list of base64 entries and sets up all playback state; actual playing happens in
	/// later UpdatePlayback calls. Any previous stream is closed first.
	/// </summary>
	public void StartPlayback(IEnumerable<string> replayEntries, ReplayStartParams startParams)
	{
		LansaLix.Logging.Log.Info(LansaLix.Logging.LogGroups.Engine, "Replay playback started");

		CloseReader();

		playbackMode = startParams.startPaused ? PlaybackMode.Paused : PlaybackMode.Playing;
		verificationMode = startParams.verificationMode;
		verificationCallback = startParams.verificationCallback;
		verificationScore = startParams.verificationScore;
		verificationFailureText = string.Empty;
		verificationBuildChangedText = string.Empty;
		allowPlaybackFast = startParams.allowPlaybackFast;
		// Starting paused always starts at normal speed, whatever playbackFast requests.
		playbackFast = !startParams.startPaused && startParams.playbackFast;
		// For example, a value of 3 with no skipped entries pauses after the third entry finishes,
		// before the fourth is read.
		pauseBeforeEntryIndex = startParams.pauseBeforeEntryIndex > 0 ? startParams.pauseBeforeEntryIndex : -1;
		numEntriesRead = startParams.numEntriesToSkip;
		currentPlaybackEntry = null;
		isCardPlaying = false;
		numEntriesReadReplayOneAdjustment = 0;

		// A single replayed entry is recorded again on top of the existing log, so the caught-up
		// check must expect the already saved and buffered entries as well. This block reads
		// replayList[0], so the list needs at least one entry.
		if (startParams.isReplayOne)
		{
			int numSavedEntries = saveManager != null
				? saveManager.GetReplayData().GetReplayEntries().Count + bufferedRecordEntries.Count
				: 0;
			numEntriesReadReplayOneAdjustment = numSavedEntries;

			List<string> replayList = new(replayEntries);
			ReplayEntryType replayEntryType = DeserializeEntryType(replayList[0]);

			// When a lone IndirectlyPlayCard follows a recorded IndirectlyPlayCard, one fewer
			// entry is expected in the log.
			if (replayList.Count == 1 && replayEntryType == ReplayEntryType.IndirectlyPlayCard && lastRecordedEntry != null && lastRecordedEntry.GetEntryType() == ReplayEntryType.IndirectlyPlayCard)
			{
				numEntriesReadReplayOneAdjustment--;
			}

			if (replayList.Count == 1 && replayEntryType == ReplayEntryType.ReassignSoul)
			{
				numReassignSoulsBeforeStartBattleForReplayOne++;
			}

			// ReassignSoul replays counted since the last lone StartBattle are added to the
			// expected count here, then the tally restarts.
			if (replayList.Count == 1 && replayEntryType == ReplayEntryType.StartBattle)
			{
				numEntriesReadReplayOneAdjustment += numReassignSoulsBeforeStartBattleForReplayOne;
				numReassignSoulsBeforeStartBattleForReplayOne = 0;
			}
		}

		IEnumerable<string> items = replayEntries.Skip(startParams.numEntriesToSkip);
		List<string> itemsList = new(items);

		// The trim count is clamped to the range 0 to the item count: with 8 items, a trim of 3
		// removes the last 3, a trim of 20 removes all 8, and a trim of -1 removes none.
		int numToActuallyTrim = Math.Min(itemsList.Count, Math.Max(0, startParams.numEntriesToTrim));
		itemsList.RemoveRange(itemsList.Count - numToActuallyTrim, numToActuallyTrim);

		// Reordering runs after trimming, so it sees only the entries that will be played.
		RearrangePlaybackEntries_IndirectlyPlayCardHack(itemsList);

		if (IsVerifying())
		{
			// Verification playback must end in GameOver so that VerifyScore can run. An empty
			// list instead gets a NoEntries entry, which UpdatePlayback turns into the "No replay
			// entries" failure.
			if (itemsList.Count == 0 || DeserializeEntryType(itemsList[itemsList.Count - 1]) != ReplayEntryType.GameOver)
			{
				LansaLix.Logging.Log.Info(LansaLix.Logging.LogGroups.Engine, $"Replay playback adding GameOver entry (num entries {itemsList.Count})");

				if (itemsList.Count == 0)
				{
					// Nothing will run for verification, so add an action to make playback non-empty.
					itemsList.Add(SerializeEntry(new ReplayEntryNoEntries()));
				}
				else
				{
					// AbandonRun is placed before the added GameOver; StopPlayback does not count
					// stopping on an AbandonRun entry as a failure.
					itemsList.Add(SerializeEntry(new ReplayEntryAbandonRun()));
					itemsList.Add(SerializeEntry(new ReplayEntryGameOver()));
				}
			}
		}

		// All entries become one contiguous byte array, which ReadNextEntry walks entry by entry.
		binaryReader = ConvertBase64ToBytes(itemsList, out this.playbackBytes);
	}

	/// <summary>
	/// This is a really awkward fix for the issue that battle can end before its caller
	/// finishes recording the entry (e.g. whirling axe).
	/// </summary>
	void RearrangePlaybackEntries_IndirectlyPlayCardHack(List<string> replayEntries)
	{
		for (int i = 0; i < replayEntries.Count - 1; i++)
		{
			if (replayEntries[i] == EndTurnEntryBase64)
			{
				if (replayEntries[i + 1] == IndirectPlayCardEntryBase64)
				{
					replayEntries.SwapValues(i, i + 1);
					// Skips the EndTurn that just moved forward, so one EndTurn moves at most one
					// place per call.
					i++;
				}
				else if (DeserializeEntryType(replayEntries[i + 1]) == ReplayEntryType.ElixirDraftChoice)
				{
					replayEntries.SwapValues(i, i + 1);
					i++;
				}
			}
		}
	}

	/// <summary>
	/// Decodes and joins the entries in order; the array is handed back so callers know the total
	/// length to read up to.
	/// </summary>
	static BinaryReader ConvertBase64ToBytes(IReadOnlyList<string> replayEntries, out byte[] playbackBytes)
	{
		List<byte> bytes = new List<byte>();

		foreach (string replayEntryBase64 in replayEntries)
		{
			bytes.AddRange(System.Convert.FromBase64String(replayEntryBase64));
		}

		playbackBytes = bytes.ToArray();
		return new BinaryReader(new MemoryStream(playbackBytes));
	}

	/// <summary>
	/// Builds one entry from a log line and plays it as a single-entry replay. The type name is the
	/// text before the first dash, or the whole text if there is no dash, while TryInitFromString
	/// gets the full line. Each failure logs and returns without touching playback.
	/// </summary>
	public void StartPlaybackFromString(string replayEntryLogText, ReplayStartParams startParams)
	{
		replayEntryLogText = replayEntryLogText.Trim();

		// ReplayEntryType - name - length
		int firstEntryDashPos = replayEntryLogText.IndexOf('-');
		string replayEntryTypeText = firstEntryDashPos >= 0 ? replayEntryLogText.Substring(0, firstEntryDashPos) : replayEntryLogText;

		if (!System.Enum.TryParse(replayEntryTypeText, out ReplayEntryType replayEntryType))
		{
			LansaLix.Logging.Log.Info(LansaLix.Logging.LogGroups.Engine, "ReplayManager.StartPlaybackFromString: Failed to parse entry type from: " + replayEntryLogText);
			return;
		}

		ReplayEntry replayEntry = ReplayEntryTypeHelper.CreateInstance(replayEntryType);

		if (replayEntry == null)
		{
			LansaLix.Logging.Log.Info(LansaLix.Logging.LogGroups.Engine, $"ReplayManager.StartPlaybackFromString: Failed to create instance of type: {replayEntryType}");
			return;
		}

		if (!replayEntry.TryInitFromString(replayEntryLogText))
		{
			LansaLix.Logging.Log.Info(LansaLix.Logging.LogGroups.Engine, $"ReplayManager.StartPlaybackFromString: Failed to parse entry {replayEntryType} from: {replayEntryLogText}");
			return;
		}

		List<string> replayEntries = new List<string>() { SerializeEntry(replayEntry) };
		// startParams is a struct passed by value, so forcing this flag does not change the
		// caller's copy.
		startParams.isReplayOne = true;

		StartPlayback(replayEntries, startParams);
	}

	/// <summary>
	/// Runs both when the stream runs out and when the save is reset. It clears the replay time
	/// scale, settles the verification result, and reports it before the verification state is
	/// cleared.
	/// </summary>
	public void StopPlayback()
	{
		if (IsPlayingBackAReplay())
		{
			LansaLix.Logging.Log.Info(LansaLix.Logging.LogGroups.Engine, "Replay playback done");
		}

		CloseReader();

		playbackMode = PlaybackMode.None;
		// playbackMode is already None here, so this always clears the replay time scale.
		RefreshFastPlayback();
		allowPlaybackFast = false;

		//We always get here even if the playback ends properly, so let's be careful.
		if (IsVerifying() || IsUndoing() || IsContinuingRun())
		{
			// Stopping with an unfinished entry counts as a failure unless a failure was already
			// recorded or that entry is an AbandonRun.
			if (!HasVerificationFailed() && currentPlaybackEntry is not null && currentPlaybackEntry is not ReplayEntryAbandonRun)
			{
				SetVerificationFailureText($"Stopped before finishing playback of #{numEntriesRead}: {currentPlaybackEntry}");
			}

			// At this point IsPlayingBackAReplay already returns false for the callback, while the
			// failure text is still available.
			verificationCallback?.Invoke(!HasVerificationFailed(), verificationFailureText);
		}

		ClearVerificationState();
	}

	/// <summary>
	/// Advances playback by one frame. Finished entries are logged and released, pause and step
	/// points are honoured, the next entry is read and started, blocking screens are dismissed, the
	/// entry is updated, and then its run time is checked against the mode's limits.
	/// </summary>
	void UpdatePlayback()
	{
		RefreshFastPlayback();

		if (IsActivelyPlaying() == false)
		{
			return;
		}

		if (saveManager == null)
		{
			return;
		}

		if (screenManager == null)
		{
			return;
		}

		if (saveManager.PreviewMode)
		{
			return;
		}

		// A failure set during an earlier frame's time-limit check stops playback here, on the
		// next frame.
		if ((IsVerifying() || IsUndoing() || IsContinuingRun()) && HasVerificationFailed())
		{
			StopPlayback();
			return;
		}

		if (currentPlaybackEntry is ReplayEntryNoEntries)
		{
			SetVerificationFailureText("No replay entries");
			StopPlayback();
			return;
		}

		if (currentPlaybackEntry is not null && currentPlaybackEntry.IsPlaybackDone())
		{
			if (IsVerifying())
			{
				LansaLix.Logging.Log.Info(LansaLix.Logging.LogGroups.Engine, $"Replay play done: #{numEntriesRead} {currentPlaybackEntry} (pc dt {currentPlaybackEntry.GetTimeRunningWithPlayerControl():f2}, dt {currentPlaybackEntry.GetTimeRunning():f2}, abs dt {currentPlaybackEntry.GetAbsoluteTimeRunning():f2})");
			}
			else
			{
				LansaLix.Logging.Log.Info(LansaLix.Logging.LogGroups.Engine, $"Replay play done: #{numEntriesRead} {currentPlaybackEntry}");
			}

			currentPlaybackEntry = null;

			if (playbackMode == PlaybackMode.Stepping)
			{
				playbackMode = PlaybackMode.Paused;
				return;
			}

			// Compared after the entry finishes and before the next read, so playback halts with
			// exactly that many entries done.
			if (numEntriesRead == pauseBeforeEntryIndex)
			{
				playbackMode = PlaybackMode.Paused;
				playbackFast = false;
				return;
			}
		}

		if (currentPlaybackEntry is null)
		{
			currentPlaybackEntry = ReadNextEntry();

			if (currentPlaybackEntry is null)
			{
				StopPlayback();
				return;
			}

			LansaLix.Logging.Log.Info(LansaLix.Logging.LogGroups.Engine, $"Replay play begin: #{numEntriesRead} {currentPlaybackEntry}");
			currentPlaybackEntry.StartPlayback(this);
		}

		// Runs every active frame, so screen dismissal progresses alongside the entry being
		// played.
		DismissNonChoices(false);

		if (currentPlaybackEntry is null)
		{
			//Whoa, we screwed up bad in StartPlayback / DismissNonChoices
			return;
		}

		currentPlaybackEntry.UpdatePlayback(this);

		if (IsVerifying())
		{
			// A limit trips only when both frames and seconds exceed it, either for time with
			// player control (600 frames and 10 s) or for total time (7200 frames and 120 s).
			if (currentPlaybackEntry.GetFramesRunningWithPlayerControl() > VerificationFailureFrames && currentPlaybackEntry.GetTimeRunningWithPlayerControl() > VerificationFailureSecs
				|| currentPlaybackEntry.GetFramesRunning() > VerificationFailureSanityCheckFrames && currentPlaybackEntry.GetTimeRunning() > VerificationFailureSanityCheckSecs)
			{
				SetVerificationFailureText(
					$"Failed to play back entry #{numEntriesRead}: {currentPlaybackEntry} "
					+ $"(pc dt {currentPlaybackEntry.GetTimeRunningWithPlayerControl():f2}, "
					+ $"dt {currentPlaybackEntry.GetTimeRunning():f2}, "
					+ $"abs dt {currentPlaybackEntry.GetAbsoluteTimeRunning():f2}, "
					+ $"pc frames {currentPlaybackEntry.GetFramesRunningWithPlayerControl()}, "
					+ $"frames {currentPlaybackEntry.GetFramesRunning()}, "
					+ $"distance {saveManager.GetCurrentDistance()}, "
					+ $"turn {combatManager?.GetTurnCount() ?? -1})",
					showLastRecordedEntry: true);
			}
		}
		else if (IsUndoing() || IsContinuingRun())
		{
			int frames = UndoFailureFrames;
			int sanityCheckFrames = UndoFailureSanityCheckFrames;
			float secs = UndoFailureSecs;
			float sanityCheckSecs = UndoFailureSanityCheckSecs;

			// Cheat commands get triple limits: 540 frames and 9 s with player control, or 1080
			// frames and 18 s in total.
			if (currentPlaybackEntry.GetEntryType() == ReplayEntryType.CheatCommand)
			{
				frames *= 3;
				sanityCheckFrames *= 3;
				secs *= 3;
				sanityCheckSecs *= 3;
			}

			if (currentPlaybackEntry.GetFramesRunningWithPlayerControl() > frames && currentPlaybackEntry.GetTimeRunningWithPlayerControl() > secs
				|| currentPlaybackEntry.GetFramesRunning() > sanityCheckFrames && currentPlaybackEntry.GetTimeRunning() > sanityCheckSecs)
			{
				string reason = IsUndoing() ? "Undo" : "Continue run";
				SetVerificationFailureText($"{reason} failed to play back entry #{numEntriesRead}: {currentPlaybackEntry} (pc dt {currentPlaybackEntry.GetTimeRunningWithPlayerControl():f2}, dt {currentPlaybackEntry.GetTimeRunning():f2}, abs dt {currentPlaybackEntry.GetAbsoluteTimeRunning():f2}, pc frames {currentPlaybackEntry.GetFramesRunningWithPlayerControl()}, frames {currentPlaybackEntry.GetFramesRunning()})", showLastRecordedEntry: true);
			}
		}
	}

	/// <summary>
	/// Within one call, finishes as many entries as can complete at once, starting each newly read
	/// entry right away. It never reads a first entry when none is current, skips pause and step
	/// checks, and leaves stopping at stream end to the next UpdatePlayback.
	/// </summary>
	void InstantUpdatePlayback()
	{
		if (IsActivelyPlaying() == false)
		{
			return;
		}

		if (saveManager == null)
		{
			return;
		}

		if (screenManager == null)
		{
			return;
		}

		if ((IsVerifying() || IsUndoing() || IsContinuingRun()) && HasVerificationFailed())
		{
			return;
		}

		while (true)
		{
			if (currentPlaybackEntry == null)
			{
				break;
			}

			if (currentPlaybackEntry.IsPlaybackDone() == false)
			{
				currentPlaybackEntry.InstantUpdatePlayback(this);
			}

			if (currentPlaybackEntry.IsPlaybackDone() == false)
			{
				break;
			}

			if (IsVerifying())
			{
				LansaLix.Logging.Log.Info(LansaLix.Logging.LogGroups.Engine, $"Replay play done (instant): #{numEntriesRead} {currentPlaybackEntry} (pc dt {currentPlaybackEntry.GetTimeRunningWithPlayerControl():f2}, dt {currentPlaybackEntry.GetTimeRunning():f2}, abs dt {currentPlaybackEntry.GetAbsoluteTimeRunning():f2})");
			}
			else
			{
				LansaLix.Logging.Log.Info(LansaLix.Logging.LogGroups.Engine, $"Replay play done (instant): #{numEntriesRead} {currentPlaybackEntry}");
			}

			currentPlaybackEntry = ReadNextEntry();

			if (currentPlaybackEntry is not null)
			{
				currentPlaybackEntry.StartPlayback(this);
			}
		}
	}

	public void DismissDialogsAtEndOfContinueRun()
	{
		DismissNonChoices(true);
	}

	/// <summary>
	/// force lets dismissal run when playback is not actively playing, as at the end of a continued
	/// run. The coroutine only moves forward during these calls.
	/// </summary>
	void DismissNonChoices(bool force)
	{
		if (!IsActivelyPlaying() && !force)
		{
			return;
		}

		if (dismissScreensCoroutine == null)
		{
			dismissScreensCoroutine = new ManualCoroutine();
			dismissScreensCoroutine.Start(DismissNonChoicesCoroutine());
		}

		dismissScreensCoroutine.Update();
	}

	/// <summary>
	/// Waits once, then checks a fixed series of screens on every pass. Where a wait comes before a
	/// click, TryClickButton checks the button again after the wait, so a button that became
	/// inactive is not clicked.
	/// </summary>
	IEnumerator DismissNonChoicesCoroutine()
	{
		yield return new ManualCoroutine.WaitForSeconds(WaitBeforeDismissingScreenSecs);

		while (true)
		{
			if (TryGetOpenScreen(ScreenName.RunOpening, out RunOpeningScreen runOpeningScreen) && CanClickButton(runOpeningScreen.GetConfirmButton()))
			{
				yield return new ManualCoroutine.WaitForSeconds(WaitBeforeDismissingScreenSecs);
				TryClickButton(runOpeningScreen.GetConfirmButton());
			}

			if (TryGetOpenScreen(ScreenName.SoulSaviorRunOpening, out RunOpeningSoulSaviorScreen runOpeningSoulSaviorScreen) && CanClickButton(runOpeningSoulSaviorScreen.GetConfirmButton()))
			{
				yield return new ManualCoroutine.WaitForSeconds(WaitBeforeDismissingScreenSecs);
				TryClickButton(runOpeningSoulSaviorScreen.GetConfirmButton());
			}

			// Rewards are collected without a wait, and only when the skip button cannot be
			// activated.
			if (TryGetOpenScreen(ScreenName.Reward, out RewardScreen rewardScreen) && !rewardScreen.GetSkipButton().CanBeActivated())
			{
				TryClickButton(rewardScreen.GetCollectButton());
			}

			if (TryGetOpenScreen(ScreenName.Game, out GameScreen gameScreen))
			{
				if (gameScreen.GetVictoryUI().isActiveAndEnabled && gameScreen.GetVictoryUI().GetCollectButton().CanBeActivated())
				{
					TryClickButton(gameScreen.GetVictoryUI().GetCollectButton());
				}
			}

			// Merchant, deck and story screens are left open while the current entry or any
			// buffered recorded entry still needs them.
			if (TryGetOpenScreen(ScreenName.Merchant, out MerchantScreen merchantScreen)
				&& !DoesCurrentPlaybackEntryNeedScreen(ScreenName.Merchant)
				&& CanClickButton(merchantScreen.GetCloseButton()))
			{
				yield return new ManualCoroutine.WaitForSeconds(WaitBeforeDismissingScreenSecs);
				TryClickButton(merchantScreen.GetCloseButton());
			}

			if (TryGetOpenScreen(ScreenName.Deck, out DeckScreen deckScreen)
				&& !DoesCurrentPlaybackEntryNeedScreen(ScreenName.Deck)
				&& CanClickButton(deckScreen.GetCloseButton()))
			{
				yield return new ManualCoroutine.WaitForSeconds(WaitBeforeDismissingScreenSecs);
				TryClickButton(deckScreen.GetCloseButton());
			}

			if (TryGetOpenScreen(ScreenName.Dialog, out DialogScreen dialogScreen) && CanClickButton(dialogScreen.GetButton1()))
			{
				yield return new ManualCoroutine.WaitForSeconds(WaitBeforeDismissingScreenSecs);
				TryClickButton(dialogScreen.GetButton1());
			}

			if (TryGetOpenScreen(ScreenName.StoryEvent, out StoryEventScreen storyEventScreen))
			{
				if (CanClickButton(storyEventScreen.GetContinueButton()))
				{
					yield return new ManualCoroutine.WaitForSeconds(WaitBeforeDismissingScreenSecs);
					TryClickButton(storyEventScreen.GetContinueButton());
				}

				if (!DoesCurrentPlaybackEntryNeedScreen(ScreenName.StoryEvent))
				{
					yield return new ManualCoroutine.WaitForSeconds(WaitBeforeDismissingScreenSecs);
					storyEventScreen.TryToQuit();
				}

				// Called on every pass while a story event is open, whether or not anything was
				// clicked.
				storyEventScreen.TryToFastForward();
			}

			yield return null;
		}
	}

	/// <summary>
	/// Buffered recorded entries are checked too, so a screen stays open while a recorded entry
	/// still waits for a follow-up that uses it.
	/// </summary>
	bool DoesCurrentPlaybackEntryNeedScreen(ScreenName screenName)
	{
		if (DoesPlaybackEntryNeedScreen(currentPlaybackEntry, screenName))
		{
			return true;
		}

		foreach (BufferedReplayEntry entry in bufferedRecordEntries)
		{
			if (DoesPlaybackEntryNeedScreen(entry.entry, screenName))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// A screen counts as needed if any of the three required screens matches, or if any required
	/// follow-up type, checked through its playback instance, needs it.
	/// </summary>
	bool DoesPlaybackEntryNeedScreen(ReplayEntry replayEntry, ScreenName screenName)
	{
		if (replayEntry is not null)
		{
			if (replayEntry.GetRequiredScreen() == screenName
				|| replayEntry.GetRequiredScreen2() == screenName
				|| replayEntry.GetRequiredScreen3() == screenName)
			{
				return true;
			}

			foreach (ReplayEntryType nextReplayEntryType in replayEntry.GetRequiredNextEntryTypes() ?? Array.Empty<ReplayEntryType>())
			{
				if (DoesPlaybackEntryNeedScreen(ReplayEntryTypeHelper.GetPlaybackInstance(nextReplayEntryType), screenName))
				{
					return true;
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Development builds only. [ toggles between Paused and Playing (Stepping goes to Paused), ]
	/// steps one entry only from Paused, and ' toggles fast playback and remembers that the key set
	/// it.
	/// </summary>
	void UpdatePlaybackControls()
	{
		if (IsPlayingBackAReplay() && CoreUtil.IsDevelopmentBuild())
		{
			if (Input.GetKeyDown(KeyCode.LeftBracket))
			{
				playbackMode = playbackMode == PlaybackMode.Paused ? PlaybackMode.Playing : PlaybackMode.Paused;
				LansaLix.Logging.Log.Info(LansaLix.Logging.LogGroups.Engine, $"Replay playback {playbackMode}");
			}

			if (Input.GetKeyDown(KeyCode.RightBracket))
			{
				if (playbackMode == PlaybackMode.Paused)
				{
					playbackMode = PlaybackMode.Stepping;
					LansaLix.Logging.Log.Info(LansaLix.Logging.LogGroups.Engine, $"Replay playback stepping forward");
				}
			}

			if (Input.GetKeyDown(KeyCode.Quote))
			{
				playbackFast = !playbackFast;
				playbackFastLastSetByKey = playbackFast;
				LansaLix.Logging.Log.Info(LansaLix.Logging.LogGroups.Engine, $"Replay playback fast: {playbackFast}");
			}
		}
	}

	/// <summary>
	/// Runs every frame and after stopping, so leaving fast mode or ending playback drops the 100x
	/// replay time scale.
	/// </summary>
	void RefreshFastPlayback()
	{
		if (IsPlayingFast())
		{
			timeScaleManager?.SetTimeScale(TimeScaleType.Replay, 100.0f);
		}
		else
		{
			timeScaleManager?.ClearTimeScale(TimeScaleType.Replay);
		}
	}

	/// <summary>
	/// Reads the score from the last recorded entry, expected to be the GameOver just recorded.
	/// Only the first failure is kept, because an existing failure blocks the check.
	/// </summary>
	public void VerifyScore()
	{
		LansaLix.Logging.Log.Assert(IsActivelyPlaying());
		LansaLix.Logging.Log.Assert(lastRecordedEntry != null && lastRecordedEntry.GetEntryType() == ReplayEntryType.GameOver);

		int score = (lastRecordedEntry as ReplayEntryGameOver)?.GetScore() ?? 0;

		if (IsVerifying() && !HasVerificationFailed() && score != verificationScore)
		{
			SetVerificationFailureText($"Expected score {verificationScore}, got score {score}");
		}
	}

	/// <summary>
	/// Replaces any earlier text, then appends the first build change seen during playback and, if
	/// asked, the recorded count and last entry, e.g. "Expected score 10, got score 8 (#42: Build
	/// changed to …)".
	/// </summary>
	void SetVerificationFailureText(string failureDescription, bool showLastRecordedEntry = false)
	{
		LansaLix.Logging.Log.Assert(!string.IsNullOrEmpty(failureDescription));

		verificationFailureText = failureDescription;

		if (!string.IsNullOrEmpty(verificationBuildChangedText))
		{
			verificationFailureText += " (" + verificationBuildChangedText + ")";
		}

		if (showLastRecordedEntry)
		{
			int numSavedEntries = saveManager != null
				? saveManager.GetReplayData().GetReplayEntries().Count + bufferedRecordEntries.Count
				: 0;
			verificationFailureText += $" (last recorded: #{numSavedEntries}: {lastRecordedEntry})";
		}
	}

	public string GetLastRecordedEntryDescription()
	{
		return lastRecordedEntry?.ToString() ?? "<none>";
	}

	/// <summary>
	/// After closing, playbackBytes is empty, so ReadNextEntry returns null at once until
	/// StartPlayback loads a new stream.
	/// </summary>
	void CloseReader()
	{
		if (binaryReader != binaryReaderNone)
		{
			binaryReader.Dispose();
			binaryReader = binaryReaderNone;
			this.playbackBytes = new byte[0];
		}
	}

	void ClearVerificationState()
	{
		verificationMode = VerificationMode.None;
		verificationCallback = null;
		verificationScore = 0;
		verificationFailureText = string.Empty;
		verificationBuildChangedText = string.Empty;
	}

	/// <summary>
	/// Shared empty reader used as the closed state; it is never disposed, because CloseReader
	/// skips it.
	/// </summary>
	static readonly BinaryReader binaryReaderNone = new BinaryReader(new MemoryStream(new byte[0]));

	/// <summary>
	/// Returns true only when no loading screen is working, combat is in neither its start, monster
	/// turn nor end phase, the turn's hand has been drawn and no hand card is animating. With
	/// allowInfinite, the first read entry and a GameOver entry also return false. A missing combat
	/// manager counts as monster turn.
	/// </summary>
	public bool DoesPlayerHaveControlOfInput(bool allowInfinite)
	{
		if (numEntriesRead == 1 && allowInfinite)
		{
			return false;
		}

		if (currentPlaybackEntry != null && currentPlaybackEntry.GetEntryType() == ReplayEntryType.GameOver && allowInfinite)
		{
			return false;
		}

		if (LoadingScreen.IsWorking(false))
		{
			return false;
		}

		CombatManager.Phase combatPhase = combatManager?.GetCombatPhase() ?? CombatManager.Phase.MonsterTurn;

		if (combatPhase == CombatManager.Phase.MonsterTurn ||
			combatPhase == CombatManager.Phase.EndOfCombat)
		{
			return false;
		}

		bool isDrawHandComplete = combatManager?.HaveCardsBeenDrawnForCurrentTurn() ?? false;
		bool areCardsStillAnimating = handUI != null && handUI.AreAnyCardsAnimating();

		if (!isDrawHandComplete || areCardsStillAnimating || combatPhase == CombatManager.Phase.Start)
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// Finds a screen only when it is active, of type T and interactable; otherwise screen is null
	/// and the result is false.
	/// </summary>
	public bool TryGetOpenScreen<T>(ScreenName screenName, out T screen) where T : UIScreen
	{
		screen = default(T);

		if (screenManager != null && screenManager.GetScreenActive(screenName))
		{
			UIScreen uiScreen = screenManager.GetScreen(screenName) as UIScreen;

			if (uiScreen is T screenT && screenT.IsInteractable())
			{
				screen = screenT;
			}
		}

		return screen != null;
	}

	public bool TryGetOpenScreenWithVariant<T>(ScreenName screenName1, ScreenName screenName2, out T screen) where T : UIScreen
	{
		if (TryGetOpenScreen(screenName1, out screen))
		{
			return true;
		}

		if (TryGetOpenScreen(screenName2, out screen))
		{
			return true;
		}

		screen = default;
		return false;
	}

	/// <summary>
	/// Uses the object itself if it is a button, otherwise its button component; returns null when
	/// there is none or it cannot be activated.
	/// </summary>
	static GameUISelectableButton GetClickableButton(MonoBehaviour objUI)
	{
		GameUISelectableButton button = objUI as GameUISelectableButton;

		if (button == null)
		{
			button = objUI.OrNull()?.GetComponent<GameUISelectableButton>();
		}

		if (button == null || !button.CanBeActivated())
		{
			return null;
		}

		return button;
	}

	public static bool CanClickButton(MonoBehaviour objUI)
	{
		return GetClickableButton(objUI) != null;
	}

	/// <summary>
	/// Clicks by calling OnPointerClick directly with synthetic pointer data for the current
	/// EventSystem, so no real input is needed. Returns whether a clickable button was found.
	/// </summary>
	public static bool TryClickButton(MonoBehaviour objUI)
	{
		GameUISelectableButton button = GetClickableButton(objUI);
		button?.OnPointerClick(new FakePointerEventData(new PointerEventData(EventSystem.current)));
		return button != null;
	}

	public void OnStartGame()
	{
		ResetRecording();
	}

	/// <summary>
	/// Finishes ready playback entries before and after recording GameOver, so a GameOver played
	/// from the replay can complete in the same frame it is recorded.
	/// </summary>
	public void OnEndGame(int score)
	{
		InstantUpdatePlayback();
		RecordEntry(new ReplayEntryGameOver(score));
		InstantUpdatePlayback();
	}

	/// <summary>
	/// Keeps only the low 8 bits of the CRC; null or empty text gives 0, which a non-empty string
	/// can also produce.
	/// </summary>
	public static byte HashString(string text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return 0;
		}

		return (byte)(CoreCRC.GenerateCRC(text) & 0xFF);
	}

	public static bool IsDuplicatorReward(RewardData rewardData)
	{
		if (rewardData is EnhancerRewardData enhancerRewardData && enhancerRewardData.GetRelicData() != null)
		{
			foreach (RelicEffectData relicEffectData in enhancerRewardData.GetRelicData().GetEffects())
			{
				if (relicEffectData.GetEffectClassName() == nameof(RelicEffectCardDuplicator))
				{
					return true;
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Records a BuildChanged entry when the running build differs from the last one stored in the
	/// replay. If none is stored, it is seeded from the save's initial build; if that is also
	/// empty, nothing is done. Nothing is recorded during active playback or in the editor.
	/// </summary>
	void UpdateBuildNumber()
	{
		if (saveManager == null)
		{
			return;
		}

		string currentBuildNumber = AppManager.BuildNumber;
		string lastBuildNumber = saveManager.GetReplayData().GetLastBuildNumber();

		if (string.IsNullOrEmpty(lastBuildNumber))
		{
			string initialBuildNumber = saveManager.GetActiveSaveInitialBuildNumber();

			if (string.IsNullOrEmpty(initialBuildNumber))
			{
				// Late-created replay save without build version entry; don't inject one.
				return;
			}

			lastBuildNumber = initialBuildNumber;
			saveManager.GetReplayData().SetLastBuildNumber(initialBuildNumber);
		}

		if (currentBuildNumber != lastBuildNumber && !IsActivelyPlaying() && !CoreUtil.IsEditor())
		{
			saveManager.GetReplayData().SetLastBuildNumber(currentBuildNumber);
			// RecordEntryInternal is used so the build and language checks do not run again for
			// this entry.
			RecordEntryInternal(new ReplayEntryBuildChanged(currentBuildNumber, AppManager.BuildVersion.commitHash));
		}
	}

	/// <summary>
	/// Keeps only the first build change seen during playback for failure messages, and records the
	/// entry again so the rebuilt log carries it too.
	/// </summary>
	public void HandlePlaybackBuildChanged(ReplayEntryBuildChanged replayEntryBuildChanged)
	{
		if (string.IsNullOrEmpty(verificationBuildChangedText))
		{
			verificationBuildChangedText = $"#{numEntriesRead}: Build changed to {replayEntryBuildChanged.GetBuldNumber()}";
		}

		RecordEntryInternal(new ReplayEntryBuildChanged(replayEntryBuildChanged.GetBuldNumber(), replayEntryBuildChanged.GetCommitHash()));
	}

	/// <summary>
	/// During playback, the language comes from the replay data, with a negative or missing value
	/// mapped to index 0.
	/// </summary>
	public int GetCurrentLanguageIndex()
	{
		if (IsPlayingBackAReplay())
		{
			int replayLanguageIndex = saveManager?.GetReplayData().GetLastLanguage() ?? -1;

			if (replayLanguageIndex < 0)
			{
				replayLanguageIndex = 0;
			}

			return replayLanguageIndex;
		}

		return LocalizationUtil.GetCurrentLanguageIndex();
	}

	void UpdateLanguage()
	{
		if (saveManager == null)
		{
			return;
		}

		// While a replay plays, language entries come from HandlePlaybackSetLanguage instead.
		if (IsPlayingBackAReplay())
		{
			return;
		}

		int currentLanguageIndex = LocalizationUtil.GetCurrentLanguageIndex();
		int lastLanguageIndex = saveManager.GetReplayData().GetLastLanguage();
		LansaLix.Logging.Log.AssertWarning(currentLanguageIndex >= 0, LansaLix.Logging.LogGroups.Localization, "ReplayManager.UpdateLanguage: Current language index not found");

		// A negative current index is never stored or recorded.
		if (currentLanguageIndex != lastLanguageIndex && currentLanguageIndex >= 0)
		{
			saveManager.GetReplayData().SetLastLanguage(currentLanguageIndex);
			RecordEntryInternal(new ReplayEntryLanguage(currentLanguageIndex));
		}
	}

	public void HandlePlaybackSetLanguage(ReplayEntryLanguage replayEntryLanguage)
	{
		saveManager?.GetReplayData().SetLastLanguage(replayEntryLanguage.GetLanguageIndex());
		RecordEntryInternal(new ReplayEntryLanguage(replayEntryLanguage.GetLanguageIndex()));
	}

	void HandleCardPlayingChanged(bool setIsCardPlaying, CardState cardState)
	{
		isCardPlaying = setIsCardPlaying;
	}

	/// <summary>
	/// Stores the frame count when the monster turn phase begins, clears the card-playing flag at
	/// the end of combat, and on the hero turn logs the index returned by SetLastEndTurnEntryIndex,
	/// or -1 if there is none.
	/// </summary>
	void HandleCombatPhaseChanged(CombatManager.Phase newPhase)
	{
		if (newPhase == CombatManager.Phase.MonsterTurn)
		{
			frameTurnBegan = Time.frameCount;
		}

		else if (newPhase == CombatManager.Phase.EndOfCombat)
		{
			isCardPlaying = false;
		}

		else if (newPhase == CombatManager.Phase.HeroTurn)
		{
			int lastEndTurnEntryIndex = saveManager?.GetReplayData()?.SetLastEndTurnEntryIndex() ?? -1;

			LansaLix.Logging.Log.Info(LansaLix.Logging.LogGroups.Engine, $"SetLastEndTurnEntryIndex {lastEndTurnEntryIndex}");
		}
	}

	/// <summary>
	/// The StoppingCombat scale of 1 is set only during active playback but is always cleared at
	/// the end.
	/// </summary>
	public void OnStopCombatBegin()
	{
		if (IsActivelyPlaying())
		{
			timeScaleManager?.SetTimeScale(TimeScaleType.StoppingCombat, 1.0f);
		}
	}

	public void OnStopCombatEnd()
	{
		timeScaleManager?.ClearTimeScale(TimeScaleType.StoppingCombat);
	}

	/// <summary>
	/// Decodes stored entries into text, one per line, numbered from 1 if requested; it stops at
	/// the first entry that cannot be read. The pooled builder and the reader are both released by
	/// the using declarations.
	/// </summary>
	public static string DumpReplay(IReadOnlyList<string> replayEntries, bool includeEntryNumbers = false)
	{
		using var pooledStringBuilder = LansaLix.GenericPools.GetStringBuilder(out var builder);
		using var reader = ConvertBase64ToBytes(replayEntries, out var bytes);

		int entryIndex = 0;

		while (true)
		{
			ReplayEntry entry = ReadNextEntry(reader, bytes.Length);

			if (entry == null)
			{
				break;
			}

			if (includeEntryNumbers)
			{
				builder.AppendLine($"[{entryIndex + 1}] {entry}");
			}
			else
			{
				builder.AppendLine($"{entry}");
			}

			entryIndex++;
		}

		return builder.ToString();
	}

	private void InitTrace()
	{
	}

	/// <summary>
	/// Because of the Conditional attribute, calls to these methods, and the evaluation of their
	/// arguments, are left out unless NEVER_TRUE is defined where they are called.
	/// </summary>
	[System.Diagnostics.Conditional("NEVER_TRUE")]
	public static void TraceResetNumTries()
	{
	}

	[System.Diagnostics.Conditional("NEVER_TRUE")]
	public static void TraceIncrNumTries()
	{
	}

	[System.Diagnostics.Conditional("NEVER_TRUE")]
	public static void Trace(string message,
		[CallerFilePath] string sourceFile = "???",
		[CallerLineNumber] int lineNumber = 0)
	{
	}

	[System.Diagnostics.Conditional("NEVER_TRUE")]
	public static void TraceAlways(string message,
		[CallerFilePath] string sourceFile = "???",
		[CallerLineNumber] int lineNumber = 0)
	{
	}
}
