/*
 * Runs a developer console of cheat commands: static methods carrying CheatCommandAttribute are
 * found by reflection, wrapped as console commands under their alias, and matched
 * case-insensitively against the first word of a typed line, with the remaining words passed as
 * arguments. SetupConsoleCommands must run before any command is submitted, because it stores the
 * save and screen managers that most commands dereference without null checks, builds the command
 * table, reads the history file and only then marks the console initialized. SetupAllGameManagers
 * separately supplies the managers used by the battle and soul commands. Commands that start long
 * work on the save manager set IsBusy and clear it again from a completion callback or a finally
 * block. A second table of named actions lets other code register callbacks at runtime, and OnGUI
 * draws whichever debug windows are enabled.
 */
#define LANSALIX_LOGGING_ENABLED
using LansaLix;
using LansaLix.Logging;
using LansaLix.Loading;
using I2.Loc;
using SickDev.CommandSystem;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Task = System.Threading.Tasks.Task;

public static partial class CheatManager
{
    /// <summary>
    /// Set to true by commands that hand work to a coroutine or an asynchronous save-manager call,
    /// and set back to false by that work's completion callback or finally block.
    /// </summary>
    public static bool IsBusy { get; private set; }
    public static bool IsWaitingForPlayerInput { get; private set; }

    /// <summary>
    /// Assigned in SetupConsoleCommands; commands that call through this field assume that setup
    /// has already run.
    /// </summary>
    static SaveManager saveManager;
    static AllGameData allGameData;
    static ScreenManager screenManager;
    /// <summary>
    /// Assigned only by SetupAllGameManagers, which is separate from console setup, so commands
    /// that reach combat, player or relic managers through it need both setup calls.
    /// </summary>
    static AllGameManagers allGameManagers;

    static CoroutineController _soakCoroutine;

    const string EnableDlcPrefBase = "EnableDLC_";
    const int MaxNumCommandHistoryFileLines = 100;

    public static void TryAutoRunscriptWhenLoaded()
    {
        // Runs only after setup has completed and only when a script named "_autorun" resolves to
        // a path; the resolved path is not used here, since Command_RunScript looks the script up
        // again by name.
        if (isInitialized && TryGetRunScriptPath("_autorun", out string _runScriptPath))
        {
            Command_RunScript("_autorun", true);
        }
    }

    public static bool IsInBattle()
    {
        return saveManager.IsInBattle();
    }

    public static bool IsGameplayScreenActive()
    {
        return screenManager.IsGameplayScreenActive();
    }

    public static void SetupConsoleCommands(SaveManager _saveManager, ScreenManager _screenManager)
    {
        // The game data is read from the save manager once, at setup time, so a different save
        // manager means calling setup again.
        saveManager = _saveManager;
        allGameData = _saveManager.GetAllGameData();
        screenManager = _screenManager;

        // The command table is built before the history file is read and before the initialized
        // flag is set, so an autorun triggered afterwards finds every command already registered.
        CreateManualEntries();
        ReadCommandHistoryFile();
        isInitialized = true;
    }

    #region MANUAL COMMANDS
    /// <summary>
    /// Rebuilds the command table from scratch, so calling it again replaces every entry rather
    /// than adding duplicates.
    /// </summary>
    static void CreateManualEntries()
    {
        ManualEntries.Clear();
        // DeclaredOnly together with Static, Public and NonPublic picks up the private Command_
        // methods of every part of this partial class, but no inherited members.
        foreach (var method in typeof(CheatManager).GetMethods(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public))
        {
            var attribute = method.GetCustomAttribute<CheatManager.CheatCommandAttribute>();
            if (attribute != null)
            {
                var parameters = method.GetParameters();

                // The delegate signature is the parameter types followed by the return type. For
                // example, Command_UnitChatter(string, float) returning void gives [string, float,
                // void], which GetDelegateType turns into Action<string, float>.
                var delgateParams = new Type[parameters.Length + 1];
                for (int i = 0; i < parameters.Length; i++)
                {
                    delgateParams[i] = parameters[i].ParameterType;
                }
                delgateParams[delgateParams.Length - 1] = method.ReturnType;

                var delegateType = System.Linq.Expressions.Expression.GetDelegateType(delgateParams);
                
                // CreateDelegate without a target works here because only static methods are
                // enumerated.
                var cmd = new Command(method.CreateDelegate(delegateType)) { alias = attribute.Name };
                var manualEntry = new ManualEntry(attribute.Name, attribute.Description, attribute.Flags, cmd);
                // Entries are keyed by method name rather than by alias; this is the key
                // ForceManual receives through nameof. Dictionary.Add throws if two attributed
                // methods share a name, such as overloads.
                ManualEntries.Add(method.Name, manualEntry);
            }
        }
    }

    /// <summary>
    /// Gets the matching <see cref="ManualEntry"/> for a given command.
    /// </summary>
    /// <param name="command">The command string, for example "SetEnergy 100". Spaces are ignored.</param>
    /// <param name="manualEntryFound">When this method returns, contains the found manual entry if the command was matched, or otherwise null.</param>
    /// <returns><see langword="true"/> if the command was matched to a command in <see cref="ManualEntries"/>, <see langword="false"/> otherwise.</returns>
    static bool TryGetManualEntry(string command, out ManualEntry manualEntryFound)
    {
        // Only the first non-empty word is compared, so "ember +5" and "  Ember" both resolve to
        // the alias "Ember". A null command would throw on Split, and an empty or all-space
        // command falls through and returns false.
        var split = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (split.Length > 0)
        {
            command = split[0];
            // This is a linear scan over the entries, and the first alias that matches in the
            // dictionary's enumeration order wins.
            foreach (ManualEntry manualEntry in ManualEntries.Values)
            {
                if (manualEntry.alias.Equals(command, StringComparison.OrdinalIgnoreCase))
                {
                    manualEntryFound = manualEntry;
                    return true;
                }
            }
        }

        manualEntryFound = null;
        return false;
    }

    /// <summary>
    /// Gets the flags of a matched CheatCommandAttribute assigned to a <see cref="ManualEntry"/> based on the provided command.
    /// </summary>
    /// <param name="command">The command string, for example "SetEnergy 100". Spaces are ignored.</param>
    /// <returns>The attached CheatCommandAttribute's flags if the command was matched, otherwise <see cref="CheatCommandFlag.None"/>.</returns>
    static CheatCommandFlag GetCommandFlags(string command)
    {
        if (!TryGetManualEntry(command, out ManualEntry manualEntry))
        {
            // An unknown command and a known command with no flags give the same None result.
            return CheatCommandFlag.None;
        }

        return manualEntry.flags;
    }
    #endregion

    #region REGISTERED COMMAND
    public static void RegisterConsoleCommandAction(string commandName, Action command)
    {
        // The indexer overwrites any action already registered under the same name instead of
        // throwing.
        RegisteredCommandActions[commandName] = command;
    }

    public static void UnregisterConsoleCommandAction(string commandName)
    {
        // Removing a name that was never registered does nothing.
        RegisteredCommandActions.Remove(commandName);
    }
    #endregion

    public static void SetupAllGameManagers(AllGameManagers setAllGameManagers)
    {
        // This must be called before any command that reaches allGameManagers, such as
        // UnitChatter, Ember or AttachSoul.
        allGameManagers = setAllGameManagers;
    }

    public static void SubmitCommand(string consoleCommand, bool addToHistory = true)
    {
        // An unknown command is logged and dropped before it is written to history or recorded for
        // replay.
        if (!TryGetManualEntry(consoleCommand, out ManualEntry manualEntry))
        {
            LogError($"Could not find command <b>{consoleCommand}</b>");
            return;
        }

        if (addToHistory)
        {
            // History is written before the command runs, so a command whose execution throws
            // still appears in the history file.
            AddCommandToHistoryFile(consoleCommand);
        }
        ReplayRecordCheatCommand(consoleCommand);

        // The words after the alias are the command's arguments, split as TryGetManualEntry splits.
        string[] arguments = consoleCommand.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray();
        try
        {
            // Exceptions from parsing or running the command are reduced to their message and
            // logged, so a failing command never propagates to the console caller.
            manualEntry.command.Execute(arguments);
        }
        catch (Exception e)
        {
            LogError(e.Message);
        }
    }

    static void LogVerbose(string msg)
    {
        // This logs at Info level in the Console group, exactly as LogDebug does.
        Log.Info(LogGroups.Console, msg);
    }

    static void LogDebug(string msg)
    {
        Log.Info(LogGroups.Console, msg);
    }

    static void LogSuccess(string msg, bool log = false)
    {
        // The message is written, to the Tools group, only when log is true. Every call to this
        // method in this file relies on the default value, false.
        if (log)
        {
            Log.Info(LogGroups.Tools, msg);
        }
    }

    static void LogWarning(string msg)
    {
        Log.Warning(LogGroups.Console, msg);
    }

    static void LogError(string msg)
    {
        Log.Error(LogGroups.Console, msg);
    }

    /// <summary>
    /// Parses a signed integer and reports which sign character, if any, was typed. For example,
    /// "+5" gives 5 and Positive, "-5" gives -5 and Negative, and "5" gives 5 and Neutral.
    /// </summary>
    static bool ValidatePositiveNegativeStringInput(string input, out int output, out InputSign inputSign)
    {
        output = 0;
        inputSign = InputSign.Neutral;
        try
        {
            // Convert.ToInt32 throws on an empty string, on text that is not a number and on
            // values outside the int range. Each of these is caught below and returns false with
            // output 0.
            output = Convert.ToInt32(input);
            // Convert.ToInt32 returns 0 for a null string, so a null input reaches this indexer,
            // which throws; the exception is caught and the method returns false.
            if (input[0] == '+')
            {
                inputSign = InputSign.Positive;
            }
            else if (input[0] == '-')
            {
                inputSign = InputSign.Negative;
            }
            return true;
        }
        catch (Exception e)
        {
            LogError(e.Message);
            return false;
        }
    }

    static void ExecuteRegisteredCommand(string commandAlias)
    {
        // The lookup matches the exact key used by RegisterConsoleCommandAction, so it is
        // case-sensitive, unlike the manual-entry lookup.
        if (RegisteredCommandActions.TryGetValue(commandAlias, out Action command))
        {
            command();
            return;
        }

        LogError("Command action not available at this time.");
    }

    static bool TryGetWindow(string command, out WindowDefinition window)
    {
        // Returns the first window whose command string matches exactly, with a case-sensitive
        // comparison.
        foreach (WindowDefinition w in cachedWindows)
        {
            if (w.command == command)
            {
                window = w;
                return true;
            }
        }

        window = null;
        return false;
    }

    // For libraries that use OnGUI over the Update loop.
    public static void OnGUI()
    {
        // GUI is enabled while the windows are drawn, so every window is drawn interactive.
        GUI.enabled = true;

        // This is an arbitrary Window ID
        for (int i = 0; i < cachedWindows.Count; i++)
        {
            // Each window's list index is its ID, so inserting or removing an entry shifts the IDs
            // of every window after it.
            WindowDefinition window = cachedWindows[i];
            if (window.enabled)
            {
                // Disabled windows are skipped but keep their index, so they do not renumber the
                // windows after them.
                GUI.Window(i, window.rect, window.function, window.title);
            }
        }

        // GUI.enabled is forced back to true after drawing so that later OnGUI code does not
        // inherit a state left behind by a window function.
        GUI.enabled = true;
    }

    public static void CloseAllWindows()
    {
        foreach (WindowDefinition window in cachedWindows)
        {
            // Windows are only flagged as disabled here; OnGUI stops drawing them on its next
            // pass, and the list itself is not changed.
            window.enabled = false;
        }
    }

    /// <summary>
    /// Records the active game speed, timing name, timing value and current UTC time of day, to the
    /// millisecond, for the timing that is currently active.
    /// </summary>
    static void UpdateLastTimingInformation(float seconds)
    {
        // Only update lastTimingInformation if this timing is indeed the active timing
        if (seconds != saveManager.GetActiveTiming().LastTimeUsed)
        {
            // This is an exact float comparison, so a value recomputed through a different path
            // than LastTimeUsed is ignored.
            return;
        }

        lastTimingInformation.activeGameSpeed = saveManager.GetActiveGameSpeed();
        lastTimingInformation.timingName = saveManager.GetActiveTiming().LastNameUsed;
        lastTimingInformation.timingValue = saveManager.GetActiveTiming().LastTimeUsed;
        lastTimingInformation.dateString = DateTime.UtcNow.ToString("HH:mm:ss.fff");
    }

    [CheatManager.CheatCommandAttribute("UnitInfo", "Toggle unit info display on/off.", CheatManager.CheatCommandFlag.DontSaveToReplay)]
    static void Command_ToggleUnitInfoDisplay()
    {
        if (!saveManager.IsInBattle())
        {
            LogError("Cannot toggle unit info when not in battle.");
            return;
        }

        // The save manager flips the display itself and returns the resulting state, which is used
        // only for the message.
        bool finalUIState = saveManager.Cheat_ToggleUnitInfo();
        LogSuccess($"Toggling unit info <b>{(finalUIState ? "ON" : "OFF")}</b>");
    }

    [CheatManager.CheatCommandAttribute("Chatter", "Toggle chatter on and off. Video recording use mostly.", CheatManager.CheatCommandFlag.DontSaveToReplay)]
    static void Command_Chatter()
    {
        // The flag is static, so the toggle applies to every battle until it is flipped again.
        Chatter.ChatterEnabled = !Chatter.ChatterEnabled;
        LogSuccess($"Chatter triggers are <b>{(Chatter.ChatterEnabled ? "ON" : "OFF")}</b>");
    }

    [CheatManager.CheatCommandAttribute("UnitChatter", "Plays all specified unit chatter.", CheatManager.CheatCommandFlag.None)]
    static void Command_UnitChatter(string unitId, float delaySeconds = 1)
    {
        // Stops any sequence already playing, so that only one chatter sequence runs at a time.
        // The coroutine is hosted on the save manager's MonoBehaviour.
        if (chatterCoroutine != null)
        {
            saveManager.StopCoroutine(chatterCoroutine);
            chatterCoroutine = null;
        }
        chatterCoroutine = saveManager.StartCoroutine(Command_UnitChatterCoroutine(unitId, delaySeconds));
    }

    /// <summary>
    /// Plays every localized chatter expression of one unit in turn. With three playable
    /// expressions that each return an expression object and a delay of 1, it runs 0.5 + 3 × (1 +
    /// 0.5) = 5 seconds.
    /// </summary>
    static IEnumerator Command_UnitChatterCoroutine(string unitId, float delaySeconds)
    {
        // A null combat manager is how this coroutine recognizes that no battle is running.
        var combatManager = allGameManagers.GetCombatManager();
        if (combatManager == null)
        {
            LogError("Cannot play unit chatter when not in battle.");
            yield break;
        }

        if (combatManager.Cheat_TryGetCharacterById(unitId, out CharacterState character) != CheatTestResult.Pass)
        {
            LogError($"Unit with id {unitId} not found.");
            yield break;
        }

        // The sequencing flag is set before the unit's existing chatter is cleared, and it is
        // reset only after the last expression, at the end of the coroutine.
        combatManager.Chatter.ChatterCheatIsSequencing = true;

        combatManager.Chatter.ClearCharacterChatter(character);

        var chatterData = character.GetCharacterChatterData();
        var allChatterExpressionData = chatterData.CheatGetAllChatterExpressionData();

        yield return new WaitForSeconds(0.5f);

        ChatterExpression chatterExpression = null;
        foreach (var expressionData in allChatterExpressionData)
        {
            // Expressions with the null localization key have no text and are skipped without any
            // wait.
            if (expressionData.locKey == LocalizationUtil.NullKey)
            {
                continue;
            }

            // Each expression is played as an OnDeath character trigger whatever trigger it
            // normally belongs to, and the waits happen only when the combat manager reports that
            // it played.
            if (combatManager.Chatter.CheatDoExpression(expressionData.locKey.Localize(), ChatterExpressionType.CharacterTrigger, character, out chatterExpression, CharacterTriggerData.Trigger.OnDeath))
            {
                yield return new WaitForSeconds(delaySeconds);

                if (chatterExpression != null)
                {
                    // The expression is animated out with argument 0 and then given 0.5 seconds
                    // before the next one starts.
                    chatterExpression.AnimateOut(0);
                    yield return new WaitForSeconds(0.5f);
                }
            }
        }

        combatManager.Chatter.ChatterCheatIsSequencing = false;
    }

    #region RUN
    [CheatManager.CheatCommandAttribute("Continue", "Continue the run from your save file.", CheatManager.CheatCommandFlag.DontSaveToReplay)]
    static void Command_ContinueRun()
    {
        IsBusy = true;
        // IsBusy stays true until the save manager calls this callback.
        saveManager.StartCoroutine(saveManager.Cheat_ContinueRun(() => { IsBusy = false; }));
    }

    [CheatManager.CheatCommandAttribute("NewRun", "Start a new single player run immediately.", CheatManager.CheatCommandFlag.DontSaveToReplay)]
    static void Command_NewRun()
    {
        IsBusy = true;
        // Unlike Continue, this passes the callback straight to the save manager rather than
        // running it as a coroutine here.
        saveManager.Cheat_NewRun(() => { IsBusy = false; });
    }
    #endregion

    #region DEBUG
    [CheatManager.CheatCommandAttribute("Exception", "Force an exception to happen. This is used to test our pipeline.", CheatManager.CheatCommandFlag.DontSaveToReplay)]
    static void Command_Exception()
    {
        // The exception is thrown and caught at once, so it is only logged, to the Engine group,
        // and never reaches SubmitCommand's own handler.
        try
        {
            throw new Exception("Cheat Exception Received");
        }
        catch (Exception e)
        {
            Log.Error(LogGroups.Engine, CoreUtil.FormatExceptionString("Cheat", "Cheat exception", e));
        }
    }

    [CheatManager.CheatCommandAttribute("Warning", "Force a warning to be logged. This is used to test our pipeline.", CheatManager.CheatCommandFlag.None)]
    static void Command_Warning()
    {
        Log.Warning(LogGroups.Engine, "Logging Warning From Cheat");
    }

    [CheatManager.CheatCommandAttribute("Feedback", "Send feedback without any textual description. Used for sending bug reports w/ screenshot and save on console.", CheatManager.CheatCommandFlag.DontSaveToReplay)]
    static void Command_Feedback()
    {
        // While a previous feedback send or another busy command is running, the request is
        // silently ignored.
        if (IsBusy)
        {
            return;
        }
        try
        {
            IsBusy = true;
            // With a null saveManager the null-conditional call starts nothing.
            saveManager?.StartCoroutine(SendFeedbackWithNoTextEntry());
        }
        catch
        {
            // This catch only covers a failure to start the coroutine; once the coroutine is
            // running, its own finally clears the flag.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Each step runs through TrySubmitFeedback, and a false result ends the coroutine early.
    /// Whichever way the coroutine finishes, the finally block clears IsBusy.
    /// </summary>
    static IEnumerator SendFeedbackWithNoTextEntry()
    {
        try
        {
            if (saveManager != null)
            {
                // close the debug window we launched the screenshot from
                if (!TrySubmitFeedback(() => { saveManager.CloseAllDebugWindows(); }))
                {
                    yield break;
                }

                // allow the debug window the launched us to close
                yield return new WaitForEndOfFrame();

                if (!TrySubmitFeedback(() => { screenManager.SetScreenActive(ScreenName.Cheat, false); }))
                {
                    yield break;
                }
                // Waits an unbounded number of frames until the screen manager reports the cheat
                // screen inactive.
                yield return new WaitUntil(() => !screenManager.GetScreenActive(ScreenName.Cheat));

                // wait a tad extra time before sending to make sure the cheat menu won't be visible anymore
                yield return new WaitForSeconds(0.5f);

                // The screenshot is taken after the end of the frame, once rendering has finished,
                // which is when Unity's ScreenCapture gives a complete image.
                yield return new WaitForEndOfFrame();
                byte[] screenshotJpgBytes = null;

                if (!TrySubmitFeedback(() =>
                {
                    Texture2D screenCapture = ScreenCapture.CaptureScreenshotAsTexture();
                    try
                    {
                        screenshotJpgBytes = screenCapture.EncodeToJPG();
                    }
                    finally
                    {
                        // The captured texture is destroyed even if encoding throws, so it is not
                        // leaked.
                        UnityEngine.Object.Destroy(screenCapture);
                    }
                }))
                {
                    yield break;
                }

                // The JPEG bytes are filled in by the lambda above and passed together with a
                // fixed description and the compressed screenshot path from FeedbackEntryUI.
                yield return saveManager.SendFeedback("Feedback sent from cheat menu", FeedbackEntryUI.ScreenshotPathFilePathCompressed, screenshotJpgBytes);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }
    #endregion

    #region GOD
    [CheatManager.CheatCommandAttribute("GC", "Toggle the gc outside the loading screen on/off.", CheatManager.CheatCommandFlag.DontSaveToReplay)]
    static void Command_ToggleGCMode()
    {
        // In the editor the command only logs an error and leaves the setting unchanged.
        if (CoreUtil.IsEditor())
        {
            LogError("Can only toggle the GC in standalone, not in editor.");
            return;
        }

        LoadingScreen.GcEnabledDuringGameplay = !LoadingScreen.GcEnabledDuringGameplay;

        LogSuccess($"Toggling GC <b>{(LoadingScreen.GcEnabledDuringGameplay ? "ON" : "OFF")}</b>");
    }

    [CheatManager.CheatCommandAttribute("GodAll", "Toggle all the god mode settings: ember, train, monster", CheatManager.CheatCommandFlag.DontSaveToReplay)]
    static void Command_GodAll()
    {
        // Each call flips its own flag, so if ember and monster god modes start out different,
        // they are still different afterwards.
        Command_GodEmber();
        Command_GodMonsters();
    }

    [CheatManager.CheatCommandAttribute("GodEmber", "Toggle unlimited ember", CheatManager.CheatCommandFlag.DontSaveToReplay)]
    static void Command_GodEmber()
    {
        saveManager.Cheats.UnlimitedEmber = !saveManager.Cheats.UnlimitedEmber;

        Log.Info(LogGroups.Engine, $"Cheat GodEmber: {saveManager.Cheats.UnlimitedEmber}");

        LogSuccess($"Unlimited ember <b>{(saveManager.Cheats.UnlimitedEmber ? "ON" : "OFF")}</b>");
    }
    #endregion

    #region SOULS

    [CheatManager.CheatCommandAttribute("SoulSaviorWinRegion", "Win a region in soul savior mode", CheatManager.CheatCommandFlag.DontSaveToReplay)]
    static void Command_SoulSaviorWinRegion(int regionIndex)
    {
        // The index is passed through unchanged; any range checking is left to the save manager.
        saveManager.SetRegionVisited(regionIndex);

        LogSuccess($"Region {regionIndex} is now registered as having been completed.");
    }

    [CheatManager.CheatCommandAttribute("UnlockSoul", "Unlock/Upgrade a specific soul.", CheatManager.CheatCommandFlag.None)]
    static void Command_UnlockSoul(string soulName)
    {
        if (saveManager.IsInBattle())
        {
            LogError("Cannot unlock Souls during combat.");
            return;
        }

        // The final two arguments are passed through to TrySearchForGameData, which logs its own
        // failure messages.
        if (CheatManager.TrySearchForGameData(soulName, out SoulData soul, true, "souls") == false)
        {
            return; // search results are logged in child method
        }

        if (SoulHelper.TryGetSoulTierSet(soul, out SoulData soulTier3, out SoulData soulTier2, out SoulData soulTier1) == false)
        {
            LogError($"Cannot find Soul matching name '{soulName}'.");
            return;
        }

        // The tier level selects how many tiers are unlocked, starting from the soulTier3 output.
        // For example, a level-2 soul unlocks soulTier3 and then soulTier2, and a level-3 soul
        // also unlocks soulTier1.
        if (soul.GetTierLevel() >= 1)
        {
            // The unlock condition is satisfied before the unlock itself, for each tier that is
            // unlocked.
            saveManager.GetMetagameSave().Cheat_UnlockCondition(soulTier3.GetUnlockCriteria());
            saveManager.GetMetagameSave().UnlockSoul(soulTier3.GetID());
        }
        if (soul.GetTierLevel() >= 2)
        {
            saveManager.GetMetagameSave().Cheat_UnlockCondition(soulTier2.GetUnlockCriteria());
            saveManager.GetMetagameSave().UnlockSoul(soulTier2.GetID());
        }
        if (soul.GetTierLevel() == 3)
        {
            saveManager.GetMetagameSave().Cheat_UnlockCondition(soulTier1.GetUnlockCriteria());
            saveManager.GetMetagameSave().UnlockSoul(soulTier1.GetID());
        }

        // Any open soul screen is refreshed so that it shows the new unlocks.
        ResetSoulSelectionUI();

        LogSuccess($"Unlocked Soul: {soul.GetName()}.");
    }

    [CheatManager.CheatCommandAttribute("UnlockAllSouls", "Unlock/Upgrade all souls (or optionally all for a specific Tier level).", CheatManager.CheatCommandFlag.None)]
    static void Command_UnlockAllSouls(int optionalTierLevel = 0)
    {
        if (saveManager.IsInBattle())
        {
            LogError("Cannot unlock Souls during combat.");
            return;
        }

        var numUnlocked = 0;
        var allSoulDatas = saveManager.GetAllGameData().GetAllSoulDatas();
        foreach (var soul in allSoulDatas)
        {
            // When INRANGE places the requested level between 1 and 3, souls of a higher tier are
            // skipped; otherwise every soul is processed.
            if (CoreUtil.INRANGE(optionalTierLevel, 1, 3) && optionalTierLevel < soul.GetTierLevel())
            {
                continue;
            }

            saveManager.GetMetagameSave().Cheat_UnlockCondition(soul.GetUnlockCriteria());
            // Only unlocks that UnlockSoul reports as true are counted, so the total leaves out
            // souls that were already unlocked.
            if (saveManager.GetMetagameSave().UnlockSoul(soul.GetID()))
            {
                numUnlocked++;
            }
        }

        ResetSoulSelectionUI();

        if (CoreUtil.INRANGE(optionalTierLevel, 1, 3))
        {
            LogSuccess($"Unlocked all Tier {optionalTierLevel} and lower Souls: {numUnlocked} unlocked that were locked before.");
        }
        else
        {
            LogSuccess($"Unlocked all Souls: {numUnlocked} unlocked that were locked before.");
        }
    }

    [CheatManager.CheatCommandAttribute("LockAllSouls", "Locks all the souls.", CheatManager.CheatCommandFlag.None)]
    static void Command_LockAllSouls()
    {
        if (saveManager.IsInBattle())
        {
            LogError("Cannot lock Souls during combat.");
            return;
        }
        // Clears the tracked values for the enum range 100 up to 194, passing 1, 2 and 3 as the
        // second argument for each.
        for (var i = 100; i < 195; i++)
        {
            saveManager.GetMetagameSave().Cheat_ClearTrackedValue((MetagameSaveData.TrackedValue)i, 1);
            saveManager.GetMetagameSave().Cheat_ClearTrackedValue((MetagameSaveData.TrackedValue)i, 2);
            saveManager.GetMetagameSave().Cheat_ClearTrackedValue((MetagameSaveData.TrackedValue)i, 3);
        }

        var allSoulDatas = saveManager.GetAllGameData().GetAllSoulDatas();
        foreach (var soul in allSoulDatas)
        {
            // Souls whose unlock condition is None are left unlocked.
            if (soul.GetUnlockCriteria().GetUnlockCondition() == MetagameSaveData.TrackedValue.None)
            {
                continue;   // can't lock initial souls...
            }
            else
            {
                saveManager.GetMetagameSave().Cheat_LockSoul(soul.GetID());
                // A locked soul that is still selected is removed from the selection, so the
                // selection never holds a locked soul.
                if (saveManager.TryGetSelectedSoulState(soul, out SoulState selectedSoulState))
                {
                    SoulHelper.RemoveSelectedSoul(selectedSoulState, saveManager);
                }
            }
        }
        // Pending soul unlock notices and the remembered last selections are cleared as well, so
        // no unlock notice for a soul locked above remains pending.
        saveManager.ClearPendingUnlocksOfType(MetagameSaveData.UnlockedFeature.Soul);
        saveManager.GetMetagameSave().ClearLastSelectedSoulIDs();

        ResetSoulSelectionUI();
        // The unlock check runs after everything is locked and the UI reset, unlocking again only
        // the starter souls, with no notice.
        saveManager.CheckForNewlyUnlockedSouls(starterSoulsOnly: true);

        LogSuccess("Locked all Souls.");
    }

    static void ResetSoulSelectionUI()
    {
        // The Soulforge screen is force-closed, while the run-setup screen is kept open and only
        // has its soul selection reset.
        if (screenManager.GetScreenActive(ScreenName.Soulforge))
        {
            if (screenManager.GetScreen(ScreenName.Soulforge) is SoulforgeScreen soulforgeScreen)
            {
                soulforgeScreen.ForceClose();
            }
        }
        if (screenManager.GetScreenActive(ScreenName.SoulSaviorRunSetup))
        {
            if (screenManager.GetScreen(ScreenName.SoulSaviorRunSetup) is SoulSaviorRunSetupScreen soulSaviorRunSetupScreen)
            {
                soulSaviorRunSetupScreen.ForceResetSoulSelection();
            }
        }
    }

    // select an unlocked Soul if on the Map screen
    [CheatManager.CheatCommandAttribute("SelectSoul", "Select a Soul", CheatManager.CheatCommandFlag.None)]
    static void Command_SelectSoul(string soulName)
    {
        if (!screenManager.IsMapOpen())
        {
            LogError($"Can only change Soul selections while on the Map screen.");
            return;
        }

        if (!CheatManager.TrySearchForGameData(soulName, out SoulData soul, true, "souls"))
        {
            return; // search results are logged in child method
        }

        // unlock the soul first in case it hasn't been unlocked yet
        if (!SoulHelper.HasUnlockedSoul(soul, saveManager))
        {
            // This re-runs UnlockSoul by name, which repeats the search and its in-battle check
            // and unlocks every tier up to this soul's level.
            Command_UnlockSoul(soulName);
        }

        // deselect other tiers of this specific soul before we select the new tier
        if (SoulHelper.TryGetSoulTierSet(soul, out SoulData soulTier3, out SoulData soulTier2, out SoulData soulTier1))
        {
            // Every tier of the same soul is deselected first, so at most one tier of a soul is
            // selected afterwards.
            if (saveManager.TryGetSelectedSoulState(soulTier3, out SoulState selectedSoulStateTier3))
            {
                SoulHelper.RemoveSelectedSoul(selectedSoulStateTier3, saveManager);
            }
            if (saveManager.TryGetSelectedSoulState(soulTier2, out SoulState selectedSoulStateTier2))
            {
                SoulHelper.RemoveSelectedSoul(selectedSoulStateTier2, saveManager);
            }
            if (saveManager.TryGetSelectedSoulState(soulTier1, out SoulState selectedSoulStateTier1))
            {
                SoulHelper.RemoveSelectedSoul(selectedSoulStateTier1, saveManager);
            }
        }

        // select the soul
        if (!SoulHelper.AddSelectedSoul(soul, saveManager))
        {
            // The failure is only logged, and the tiers deselected above stay deselected.
            LogError($"Failed to select soul '{soulName}'. It may already be selected or you may not meet the requirements to select it.");
        }
    }

    // deselect a selected Soul if on the Map screen
    [CheatManager.CheatCommandAttribute("DeselectSoul", "Deselect a Soul", CheatManager.CheatCommandFlag.None)]
    static void Command_DeselectSoul(string soulName)
    {
        if (!screenManager.IsMapOpen())
        {
            LogError($"Can only change soul selections while on the Map screen.");
            return;
        }

        if (!CheatManager.TrySearchForGameData(soulName, out SoulData soul, true, "souls"))
        {
            return; // search results are logged in child method
        }

        // A soul has to be selected before it can be deselected; otherwise the command only logs
        // an error.
        if (!saveManager.TryGetSelectedSoulState(soul, out SoulState selectedSoulState))
        {
            LogError($"Soul '{soulName}' is not currently selected.");
            return;
        }

        SoulHelper.RemoveSelectedSoul(selectedSoulState, saveManager);
    }

    // attach a selected soul after it has ben selected
    [CheatManager.CheatCommandAttribute("AttachSoul", "(Re)Apply a Soul's effects", CheatManager.CheatCommandFlag.None)]
    static void Command_AttachSoul(string soulName)
    {
        if (!screenManager.IsMapOpen())
        {
            LogError($"Can only change soul effects while on the Map screen.");
            return;
        }

        if (!CheatManager.TrySearchForGameData(soulName, out SoulData soul, true, "souls"))
        {
            return; // search results are logged in child method
        }

        if (!saveManager.TryGetSelectedSoulState(soul, out SoulState selectedSoulState))
        {
            LogError($"Soul '{soulName}' must be selected before its effects can be attached.");
            return;
        }

        // The effect is attached as player-initiated, using the relic manager from
        // allGameManagers.
        SoulHelper.AttachSoulEffect(selectedSoulState, playerInitiated: true,
            allGameManagers.GetRelicManager(), saveManager);

        // conveniently close the console once we've attached the soul
        DevConsole.singleton.Close();
    }

    [CheatManager.CheatCommandAttribute("ListRegionMutators", "List region mutators", CheatManager.CheatCommandFlag.None)]
    static void Command_ListRegionMutators()
    {
        // Regions without a mutator are skipped silently, so the output may list fewer regions
        // than NumSelectableRegions.
        for (var i = 0; i < saveManager.GetRunData().RegionRunData.NumSelectableRegions; i++)
        {
            if (RegionRunSetupHelper.TryGetMutatorForRegion(i, saveManager, out MutatorData mutator))
            {
                LogSuccess($"Mutator for region {i}: {mutator.name}");
            }
        }
    }

    [CheatManager.CheatCommandAttribute("ListRegionRewards", "List region rewards", CheatManager.CheatCommandFlag.None)]
    static void Command_ListRegionRewards()
    {
        for (var i = 0; i < saveManager.GetRunData().RegionRunData.NumSelectableRegions; i++)
        {
            // A fresh list is created for each region so that the rewards of one region are not
            // listed under the next.
            var mapNodes = new List<MapNodeData>();
            RegionRunSetupHelper.GetCentralRewardsForRegion(i, saveManager, mapNodes);
            foreach (var mapNode in mapNodes)
            {
                LogSuccess($"Reward for region {i}: {mapNode.name}");
            }
        }
    }

    [CheatManager.CheatCommandAttribute("SetSoulSaviorNumBattlesCompleted", "Sets the soul savior number of battles completed, adding related distance mutators.", CheatManager.CheatCommandFlag.None)]
    static void Command_SetSoulSaviorNumBattlesCompleted(int numBattles)
    {
        if (!screenManager.IsMapOpen())
        {
            LogError($"Can only do this on the Map screen.");
            return;
        }

        // The count is passed on as typed, and the helper adds the matching distance mutators.
        RegionRunSetupHelper.Cheat_SetNumBattlesCompleted(saveManager, numBattles);
    }

    [CheatManager.CheatCommandAttribute("SoulSaviorUpgradeAllMajorNodes", "Upgrades all the major map nodes at the beginning of the run.", CheatManager.CheatCommandFlag.None)]
    static void Command_SoulSaviorUpgradeAllMajorNodes()
    {
        if (!screenManager.IsMapOpen())
        {
            LogError($"Can only do this on the Map screen.");
            return;
        }

        // More than zero battles won counts as past the beginning of the run, and in that case
        // nothing is upgraded.
        if (saveManager.GetNumBattlesWon() > 0)
        {
            LogError($"This cheat must be used at the beginning of the run.");
            return;
        }

        RegionRunSetupHelper.Cheat_UpgradeAllMajorNodes(saveManager);
    }

    // list currently selected Souls
    [CheatManager.CheatCommandAttribute("ListSouls", "List selected Souls", CheatManager.CheatCommandFlag.None)]
    static void Command_ListSouls()
    {
        var selectedSouls = saveManager.GetSelectedSouls();

        // An empty selection produces a single message instead of one line per soul.
        if (selectedSouls.Count <= 0)
        {
            LogSuccess($"No souls are currently selected for the run.");
            return;
        }

        foreach (var selectedSoul in selectedSouls)
        {
            LogSuccess($"Selected Soul: {selectedSoul.GetSoulData().GetName()} (Tier {selectedSoul.TierLevel})");
        }
    }

    #endregion

    #region GAMEPLAY COMMANDS
    [CheatManager.CheatCommandAttribute("Ember", "Adjust ember. Parameter must be one of the following forms:\n  +X - to add X ember\n  -X - to subtract X ember\n   X - to set ember amount to X exactly", CheatManager.CheatCommandFlag.None)]
    static void Command_Ember(string amount)
    {
        if (saveManager.IsInBattle() == false)
        {
            LogError($"Cannot set ember when not in battle.");
            return;
        }

        // The null check covers only the player manager; allGameManagers and its run managers are
        // assumed to be set.
        PlayerManager playerManager = allGameManagers.GetGameRunManagers().GetPlayerManager();
        if (playerManager != null)
        {
            int initialEmber = playerManager.GetEnergy();
            if (ValidatePositiveNegativeStringInput(amount, out int value, out InputSign inputSign) == false)
            {
                // On a parse failure the command's manual is shown instead; it is looked up by
                // method name, which is the key CreateManualEntries used.
                ForceManual(nameof(Command_Ember));
                return;
            }
            // The typed sign picks the operation. For example, "30" sets ember to 30, "+30" adds
            // 30, and "-30" parses to -30 and removes 30.
            switch (inputSign)
            {
                case InputSign.Neutral:
                    playerManager.CheatSetEnergy(value);
                    break;
                case InputSign.Positive:
                    // Added energy goes through no mutators or permanent effects, so the amount
                    // given is what is added, up to the maximum.
                    playerManager.AddEnergy(value, suppressSignal: false);
                    break;
                case InputSign.Negative:
                    playerManager.RemoveEnergy(-value);
                    break;
            }

            // The message reports the ember before and after the change.
            LogSuccess($"Ember adjusted from <b>{initialEmber}</b> to <b>{playerManager.GetEnergy()}</b>.");
        }
    }

    [CheatManager.CheatCommandAttribute("GodMonsters", "Toggle monster god mode", CheatManager.CheatCommandFlag.DontSaveToReplay)]
    static void Command_GodMonsters()
    {
        saveManager.Cheats.MonsterGodMode = !saveManager.Cheats.MonsterGodMode;

        Log.Info(LogGroups.Engine, $"Cheat GodMonsters {saveManager.Cheats.MonsterGodMode}");

        LogSuccess($"Monster god mode <b>{(saveManager.Cheats.MonsterGodMode ? "ON" : "OFF")}</b>");
    }

    [CheatManager.CheatCommandAttribute("GodEnemies", "Toggle enemy god mode", CheatManager.CheatCommandFlag.DontSaveToReplay)]
    static void Command_GodEnemies()
    {
        // Enemy god mode toggles the save manager's HeroGodMode flag.
        saveManager.Cheats.HeroGodMode = !saveManager.Cheats.HeroGodMode;

        Log.Info(LogGroups.Engine, $"Cheat GodEnemies {saveManager.Cheats.HeroGodMode}");

        LogSuccess($"Enemy god mode <b>{(saveManager.Cheats.HeroGodMode ? "ON" : "OFF")}</b>");
    }

    [CheatManager.CheatCommandAttribute("GodPyre", "Toggle pyre god mode", CheatManager.CheatCommandFlag.DontSaveToReplay)]
    static void Command_GodPyre()
    {
        saveManager.Cheats.PyreGodMode = !saveManager.Cheats.PyreGodMode;

        Log.Info(LogGroups.Engine, $"Cheat GodPyre {saveManager.Cheats.PyreGodMode}");

        LogSuccess($"Pyre god mode <b>{(saveManager.Cheats.PyreGodMode ? "ON" : "OFF")}</b>");
    }

    [CheatManager.CheatCommandAttribute("LocWrap", "Toggle wrapping untranslated text. Example: French>>Single player<<", CheatManager.CheatCommandFlag.DontSaveToReplay)]
    static void Command_LocWrapUntranslated()
    {
        LocalizationManager.WrapUntranslatedText = !LocalizationManager.WrapUntranslatedText;

        LogSuccess($"Wrapping untranslated text <b>{(LocalizationManager.WrapUntranslatedText ? "ON" : "OFF")}</b>");
    }

    [CheatManager.CheatCommandAttribute("EndTurn", "End the player's current turn (as if the End Turn button was pressed)", CheatManager.CheatCommandFlag.None)]
    static void Command_EndTurn()
    {
        // Unlike DiscardAll, this does not check for a battle first, so starting the turn end is
        // left to the save manager.
        IsBusy = true;
        saveManager.StartCoroutine(saveManager.Cheat_EndTurn(() => { IsBusy = false; }));
    }

    [CheatManager.CheatCommandAttribute("DiscardAll", "Discard all cards in hand.", CheatManager.CheatCommandFlag.None)]
    static void Command_DiscardAll()
    {
        if (saveManager.IsInBattle() == false)
        {
            LogError("Cannot discard cards when not in battle.");
            return;
        }

        IsBusy = true;
        // IsBusy stays true until the discard coroutine invokes its callback.
        saveManager.StartCoroutine(saveManager.Cheat_DiscardAll(() => { IsBusy = false; }));
    }

    [CheatManager.CheatCommandAttribute("ClearEquippedPyre", "Clears the currently equipped pyre.  This will affect the next new run you start.", CheatManager.CheatCommandFlag.DontSaveToReplay)]
    static void Command_ClearEquippedPyre()
    {
        // Only the metagame save changes, so a run already in progress keeps its pyre.
        saveManager.GetMetagameSave().ClearEquippedPyre();
        LogSuccess($"Equipped pyre cleared. Will use the default pyre next time you start a run.");
    }
    #endregion

}
