/*
 * Defines cheat commands on the static CheatManager for testing and scripted play: waits for input
 * or battle state, timing and speed settings, looping soak tests, battle edits and unit or room
 * checks, and toggles for pyre hearts, DLC, challenges and graphics. Most commands parse their
 * string arguments with ValidatePositiveNegativeStringInput or Convert.ToInt32, pass the result to
 * a saveManager method, and report through LogSuccess or LogError. Long-running commands set
 * IsBusy to true and clear it when their coroutine or done callback finishes, so cheat scripts and
 * the soak loops can wait on it. At most one soak coroutine is kept in _soakCoroutine, and each
 * soak loop runs until a later Soak call stops it.
 */
using Febucci.UI;
using I2.Loc;
using LansaLix;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

public static partial class CheatManager
{
    /// <summary>
    /// The command returns at once and the wait runs as a coroutine hosted on saveManager, so a
    /// calling script has to watch IsBusy rather than the command's return.
    /// </summary>
    [CheatCommand("WaitForSpacebar", "Wait for the user to hit the spacebar. Used by cheat scripts.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_WaitForSpacebar()
    {
        saveManager.StartCoroutine(WaitForSpacebarCoroutine());
    }

    /// <summary>
    /// Checks the key once per frame and yields between checks. Input.GetKey is true while the key
    /// is held, so a spacebar already held when the wait starts ends it on the first frame.
    /// </summary>
    private static IEnumerator WaitForSpacebarCoroutine()
    {
        // Stays true for as long as the loop polls, which is the signal a cheat script waits on.
        IsBusy = true;
        Log.Info(LogGroups.Engine, "Waiting for user to press spacebar...");
        while (true)
        {
            if (Input.GetKey(KeyCode.Space))
                break;

            yield return null;
        }
        Log.Info(LogGroups.Engine, "Spacebar pressed");
        IsBusy = false;
    }


    [CheatCommand("WaitForBattleStart", "Wait for the next battle to start. Used by cheat scripts that have Undo or RestartBattle in them.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_WaitForBattleStart()
    {
        saveManager.StartCoroutine(WaitForBattleStartCoroutine());
    }

    /// <summary>
    /// Waits one second, polls each frame until the combat phase matches, undo mode is off and no
    /// hand cards animate, then waits one more second before clearing IsBusy.
    /// </summary>
    private static IEnumerator WaitForBattleStartCoroutine()
    {
        IsBusy = true;
        Log.Info(LogGroups.Engine, "WaitForBattleStart: begin");
        yield return new WaitForSeconds(1);

        while (true)
        {
            bool inPostBattle = false;

            // With no combat manager, inPostBattle stays false and the loop keeps polling, so this
            // wait does not finish outside a battle.
            var combatManager = allGameManagers.GetCombatManager();
            if (combatManager != null)
            {
                var phase = combatManager.GetCombatPhase();
                // Because && binds tighter than ||, the check passes for PreCombat, MonsterTurn or
                // EndOfCombat no matter whether the Reward screen is showing.
                if (phase == CombatManager.Phase.EndOfCombat && screenManager.GetScreenActive(ScreenName.Reward) || phase == CombatManager.Phase.PreCombat || phase == CombatManager.Phase.MonsterTurn || phase == CombatManager.Phase.EndOfCombat)
                {
                    inPostBattle = true;
                }
            }

            var handUI = allGameManagers.GetHandUI();
            // A missing hand UI counts as no cards animating and does not hold up the wait.
            bool isAnyCardsAnimating = handUI != null && handUI.AreAnyCardsAnimating();

            // All three conditions must hold in the same frame; a frame where any one fails yields
            // and checks again.
            if (!saveManager.IsInUndoMode && inPostBattle && !isAnyCardsAnimating)
                break;

            yield return null;
        }

        yield return new WaitForSeconds(1);

        Log.Info(LogGroups.Engine, "WaitForBattleStart: end");
        IsBusy = false;
    }

    [CheatCommand("TargetFramerate", "Sets the target framerate for the game. Usage is <b>targetframerate {fps}</b>.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_TargetFramerate(string fps)
    {
        if (int.TryParse(fps, out int frameRate))
        {
            // Out-of-range values are clamped rather than rejected: "500" gives 240 and "0" or
            // "-10" gives 1. Text that fails to parse leaves the frame rate unchanged.
            Application.targetFrameRate = Mathf.Clamp(frameRate, 1, 240);
            LogSuccess($"Set Application.targetFrameRate: <b>{Application.targetFrameRate}</b>");
        }
        else
        {
            LogError($"Could not parse fps: <b>{fps}</b>");
        }
    }

    [CheatCommand("TimeScale", "Set time scale to parameter value. Values smaller than 1 slow down time. Values larger than 1 speed up time.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_Timescale(string time)
    {
        // float.TryParse uses the current culture, so the accepted decimal separator follows the
        // machine's locale settings.
        if (float.TryParse(time, out float timeScale))
        {
            // The parsed value is not range-checked here; it is stored under the Cheat time-scale
            // type of the TimeScaleManager.
            allGameManagers.GetTimeScaleManager().SetTimeScale(TimeScaleType.Cheat, timeScale);
            LogSuccess($"Set game time scale: <b>{timeScale}</b>");
        }
        else
        {
            LogError($"Could not parse time scale: <b>{time}</b>");
        }
    }

    [CheatCommand("GameSpeed", "Set the game's speed. Parameter may be one of the following:\n" +
        "  0 - Normal\n" +
        "  1 - Fast\n" +
        "  2 - Ultra\n" +
        "  3 - Instant", CheatCommandFlag.None)]
    private static void Command_GameSpeed(string speedString)
    {
        // Convert.ToInt32 throws on non-numeric text and returns 0 for null, so a bad argument
        // ends the command with an exception instead of the error message below.
        int speed = Convert.ToInt32(speedString);
        if (speed >= 0 && speed <= 100)
        {
            // Any value from 0 to 100 is cast straight to the enum; a C# enum cast does not check
            // that the number is a named member, so "50" passes through as the number 50.
            SaveManager.GameSpeed gameSpeed = (SaveManager.GameSpeed)speed;
            saveManager.Cheat_SetGameSpeed(gameSpeed);

            LogSuccess($"Setting game speed to <b>{gameSpeed}</b>");
        }
        else
        {
            LogError($"Could not set game speed to value: <b>{speedString}</b>");
        }
    }
    
    [CheatCommand("ScrollSensitivity", "Set the scroll sensitivity. Usage is <b>scrollsensitivity {sensitivity}</b>.  " +
                                                                            "Where <i>sensitivity</i> is >= 1.  " +
                                                                            "100 is the default.  " +
                                                                            "Or <b>scrollsensitivity log</b>, which prints the current sensitivity.",
        CheatCommandFlag.None)]
    private static void Command_ScrollSensitivity(string input)
    {
        // The comparison is exact and case-sensitive, so only lower-case "log" prints instead of
        // setting.
        if (input == "log")
        {
            LogSuccess($"Scroll sensitivity: {InputManager.ScrollSensitivity}");
            return;
        }
        
        // A leading minus rejects the input; "150" and "+150" both pass and set the sensitivity to
        // 150.
        if (!ValidatePositiveNegativeStringInput(input, out int numee, out var operationType) || operationType == InputSign.Negative)
        {
            ForceManual(nameof(Command_ScrollSensitivity));
            return;
        }

        saveManager.Cheat_SetScrollSensitivity(numee); 
        
        // Reads the value back from InputManager, so the log shows what actually took effect
        // rather than the argument.
        LogSuccess($"Scroll sensitivity: {InputManager.ScrollSensitivity}");
    
    }

    [CheatCommand("SetSeed", "Set the single player RNG seed. Usage is <b>setseed {seeed}</b>.  Where <i>seed</i> is an integer.  " +
                             "Seed <i>0</i> means go back to generating a random seed.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_SetSeed(string input)
    {
        // The sign is never read here, so "-7", "+7" and "7" each pass the parsed number straight
        // to Cheat_ForceSeed.
        if (!ValidatePositiveNegativeStringInput(input, out int seed, out var operationType) )
        {
            ForceManual(nameof(Command_SetSeed));
            return;
        }

        saveManager.Cheat_ForceSeed(seed);

        LogSuccess($"Seed: {seed}");
    }

    [CheatCommand("Discard", "Discard card at an index. Usage is <b>discard {cardIndex}</b>", CheatCommandFlag.None)]
    private static void Command_Discard(string cardIndexString)
    {
        // Checked before parsing, so outside a battle even a malformed index is reported only as
        // "not in battle".
        if (!saveManager.IsInBattle())
        {
            LogError("Cannot discard card when not in battle.");
            return;
        }

        // Throws on non-numeric text; the index is not range-checked here and is passed to
        // Cheat_Discard, which runs as a coroutine on saveManager.
        int cardIndex = Convert.ToInt32(cardIndexString);
        saveManager.StartCoroutine(saveManager.Cheat_Discard(cardIndex));
    }


    [CheatCommand("Soak", "Start a soak test.  Usage is <b>soak {soaktype}</b>.  Type <b>soak</b> to get list of soak types.", CheatCommandFlag.None)]
    private static void Command_Soak(string soakTypeName = "")
    {
        // The default empty argument fails Enum.TryParse and falls into the listing branch, so a
        // bare "soak" prints the soak type names. Parsing ignores case, so "battleinout" matches
        // BattleInOut.
        soakTypeName = soakTypeName.Trim();
        if (Enum.TryParse<SoakType>(soakTypeName, true, out SoakType soakType) == false)
        {
            // List soak types
            var soakTypeNames = Enum.GetNames(typeof(SoakType));
            foreach (var name in soakTypeNames)
            {
                LogDebug($"- {name}");
            }
            return;
        }

        // Stops the running soak before starting another, so at most one soak loop runs at a time.
        // A parsed type with no branch below leaves _soakCoroutine null, yet still logs success.
        _soakCoroutine?.Stop();
        _soakCoroutine = null;

        if (soakType == SoakType.BattleInOut)
        {
            // Soak loops run on GlobalMonoBehavior.Inst through StartCoroutineController, whose
            // controller is what Stop acts on above.
            _soakCoroutine = GlobalMonoBehavior.Inst.StartCoroutineController(SoakBattleInOut());
        }
        else if (soakType == SoakType.BattleIntroToBattle)
        {
            _soakCoroutine = GlobalMonoBehavior.Inst.StartCoroutineController(SoakBattleIntroToBattle());
        }

        LogSuccess($"Soak: {soakType}");
    }

    /// <summary>
    /// Repeats forever: start a battle through the normal command, wait for IsBusy to clear, hold 5
    /// seconds, return to the main menu, hold 5 more seconds. Only a later Soak call stops it.
    /// </summary>
    private static IEnumerator SoakBattleInOut()
    {
        while(true)
        {
            Command_StartBattle("Level2BattleSpikes");
            // The lambda is re-evaluated every frame, so the wait ends on the first frame IsBusy
            // is false once the battle start has finished.
            yield return new WaitUntil(() => IsBusy == false);
            yield return new WaitForSeconds(5f);
            saveManager.Cheat_ReturnToMainMenu();
            yield return new WaitForSeconds(5f);
        }
    }
    
    /// <summary>
    /// Like SoakBattleInOut but starts the battle through StartBattleInternal with false, then
    /// moves into the battle itself by setting the InBattle game sequence and showing the Game
    /// screen.
    /// </summary>
    private static IEnumerator SoakBattleIntroToBattle()
    {
        while(true)
        {
            StartBattleInternal("Level2BattleSpikes", false);
            yield return new WaitUntil(() => IsBusy == false);
            yield return new WaitForSeconds(3f);
            // Marks busy until the ShowScreen callback clears it; the loop then waits a fixed 5
            // seconds rather than on IsBusy before returning to the main menu.
            IsBusy = true;
            saveManager.SetGameSequence(SaveData.GameSequence.InBattle, true);
            screenManager.ShowScreen(ScreenName.Game, (_) =>
            {
                IsBusy = false;
            });
            yield return new WaitForSeconds(5f);
            saveManager.Cheat_ReturnToMainMenu();
            yield return new WaitForSeconds(5f);
        }
    }

    /// <summary>
    /// Converts milliseconds to seconds by dividing by a float, so 1500 becomes 1.5 rather than the
    /// truncated 1 an integer division would give; clears IsBusy only after the wait.
    /// </summary>
    private static IEnumerator InnerDelay(int milliseconds)
    {
        var waitTime = milliseconds / 1000f;
        yield return new WaitForSeconds(waitTime);
        IsBusy = false;
    }


    [CheatCommand("ShakeTest", "Test the game camera by shaking it in battle repeatedly. Validate if position has changed at the end.", CheatCommandFlag.None)]
    private static void Command_ShakeTest()
    {
        LogDebug($"Starting shake sequence. Please wait for it to fully resolve.");

        // Set before the coroutine starts, so IsBusy is true from the moment the command is called
        // until the comparison below has been logged.
        IsBusy = true;
        saveManager.StartCoroutine(ShakeTestCoroutine());
    }

    /// <summary>
    /// Records the camera position, triggers 100 shakes one per frame, waits 3 seconds for them to
    /// settle, then compares the end position with the start.
    /// </summary>
    private static IEnumerator ShakeTestCoroutine()
    {
        Vector3 originalCameraPosition = saveManager.Cheat_GetCameraPosition();
        for (int i = 0; i < 100; i++)
        {
            saveManager.Cheat_ShakeCamera();
            yield return null; //wait a frame
        }
        yield return new WaitForSeconds(3);
        Vector3 cameraPositionAfterShake = saveManager.Cheat_GetCameraPosition();

        // Unity's Vector3 equality operator tolerates very small differences, so floating-point
        // noise left over from the shakes still counts as a pass.
        if (originalCameraPosition == cameraPositionAfterShake)
        {
            LogSuccess($"Camera shake test passed: {originalCameraPosition} {cameraPositionAfterShake}");
        }
        else
        {
            LogError($"Camera shake test failed: {originalCameraPosition} {cameraPositionAfterShake}");
        }
        IsBusy = false;
    }

    [CheatCommand("DirtyBattle", "Dirty the battle state to force-update previews.  Set allowLogs to true if you want logs during the preview (usually they're supressed).", 
        CheatCommandFlag.DontSaveToReplay)]
    private static void Command_DirtyBattleState(bool allowLogs = false)
    {
        // The preview-log switch is only turned on, and only when dirtying succeeds; this command
        // never turns it back off.
        if (saveManager.Cheat_DirtyBattleState())
        {
            if (allowLogs)
            {
                Log.SetAllowPreviewModeLogs(true);
            }
            LogSuccess("Dirtied battle state successfully.");
        }
        else
        {
            LogError("No combat manager found to dirty.");
        }
    }


    [CheatCommand("DLC", "Toggle DLC on or off", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_EnableDlc(string dlcNameParam)
    {
        // Enum.GetNames and Enum.GetValues return members in the same order, so index i in names
        // matches index i in values.
        string[] names = Enum.GetNames(typeof(DLC));
        Array values = Enum.GetValues(typeof(DLC));
        var dlc = LansaLix.DLC.None;
        for (var i = 0; i < names.Length; i++)
        {
            // Both sides are lowered and trimmed, so " dlcname " and "DlcName" match the same
            // member.
            if (names[i].ToLower().Trim() == dlcNameParam.ToLower().Trim())
            {
                dlc = (DLC)values.GetValue(i);
                break;
            }
        }

        // An unknown name, or the name of None itself, leaves dlc as None and returns without any
        // log.
        if (dlc == DLC.None) return;

        // Toggles by reading the current enabled flag and writing its opposite, then reads the
        // flag again so the log reports the stored state.
        saveManager.SetDLCEnabled(dlc, !saveManager.GetMetagameSave().IsDlcEnabled(dlc));
        if (saveManager.GetMetagameSave().IsDlcEnabled(dlc))
        {
            LogSuccess($"Enabled DLC {dlc}");
        }
        else
        {
            LogSuccess($"Disabled DLC {dlc}");
        }



    }

    public static string GetEnableDlcPrefName(DLC dlc)
    {
        // Appends the enum member's name to EnableDlcPrefBase, giving one key per DLC member.
        return $"{EnableDlcPrefBase}{dlc}";
    }


    [CheatCommand("ClearUser", "Simulate the player signing out.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_ClearUser()
    {
        AppManager.PlatformServices.CheatClearPlayerID();
    }


    [CheatCommand("DragonsHoard", "Set Dragons Hoard Amount", CheatCommandFlag.None)]
    private static void Command_SetDragonsHoardAmount(string amount)
    {
        // If there is no player manager the command does nothing and logs nothing, not even the
        // invalid-input path.
        var playerManager = allGameManagers.GetGameRunManagers().GetPlayerManager();
        if (playerManager != null)
        {
            var oldDragonsHoardAmount = saveManager.GetDragonsHoardAmount();

            // Any sign is accepted, and the parsed number is passed as the new amount rather than
            // as a change, so "+5" sets the hoard to 5 just as "5" does.
            if (!ValidatePositiveNegativeStringInput(amount, out int numee, out var operationType))
            {
                ForceManual(nameof(Command_SetDragonsHoardAmount));
                return;
            }

            saveManager.SetDragonsHoardAmount(numee);

            LogSuccess($"Dragons Hoard changed from <b>{oldDragonsHoardAmount}</b> to <b>{saveManager.GetDragonsHoardAmount()}</b>.");
        }
    }

    [CheatCommand("SetEquippedPyre", "Sets the currently equipped pyre. This will affect the next new run you start.  " +
                                     "Usage is <b>setequippedpyre {characterid}</b>", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_SetEquippedPyre(string pyreCharacterDataId)
    {
        // Lookup is by exact ID only; UnlockPyreHeart below instead searches by ID or name.
        var pyreHeart = allGameData.FindCharacterData(pyreCharacterDataId);
        if (pyreHeart == null)
        {
            LogError($"No CharacterData found with ID <b>{pyreCharacterDataId}</b>");
            return;
        }

        // Rejects characters that exist but are not pyre hearts, so the metagame save only
        // receives IDs that pass IsPyreHeart.
        if (!pyreHeart.IsPyreHeart())
        {
            LogError($"<b>{pyreHeart.name}</b> isn't a pyre character");
            return;
        }

        saveManager.GetMetagameSave().SetEquippedPyre(pyreCharacterDataId);
        LogSuccess($"Equipped pyre: <b>{pyreHeart.name}</b>. Will use the default pyre next time you start a run.");
    }



    [CheatCommand("UnlockPyreHeart", "Unlocks a pyre heart.  Usage is <b>UnlockPyreHeart {characterid or name}</b>", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_UnlockPyreHeart(string pyreCharacterName)
    {
        // Searches characters with a filter that keeps only pyre hearts; if the search fails, this
        // command returns without logging anything itself.
        if (!TrySearchForGameData(pyreCharacterName, out CharacterData pyreHeart, true, "characters", data => data.IsPyreHeart()))
        {
            return;
        }

        // Unlocks through the character's unlock criteria rather than by ID, unlike the bulk
        // commands below.
        saveManager.GetMetagameSave().Cheat_UnlockCondition(pyreHeart.GetUnlockCriteria());
        LogSuccess($"Unlocked pyre heart: <b>{pyreHeart.name}</b>.");
    }


    [CheatCommand("UnlockAnyPyreHeart", "Unlocks a random locked pyre heart.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_UnlockAnyPyreHeart(int numToUnlock = 1)
    {
        var numUnlocked = 0;
        // Walks the pyre hearts in the order the balance data returns them and unlocks the first
        // numToUnlock still-locked ones, skipping those already unlocked.
        foreach (var pyre in saveManager.GetBalanceData().GetPyreHeartCharacterDatas())
        {
            // Checked before each pyre, so a numToUnlock of 0 or less unlocks nothing and ends in
            // the error branch.
            if (numUnlocked >= numToUnlock)
            {
                break;
            }
            if (!saveManager.GetMetagameSave().HasUnlockedPyreHeart(pyre.GetID()))
            {
                saveManager.UnlockPyreHeart(pyre.GetID());
                numUnlocked++;
            }
        }

        // Asking for 3 when only 2 are locked unlocks those 2 and reports 2, not an error.
        if (numUnlocked > 0)
        {
            LogSuccess($"Unlocked <b>{numUnlocked}</b> pyre hearts");
        }
        else
        {
            LogError($"No pyre hearts left to unlock");
        }
    }

    [CheatCommand("LockAnyPyreHeart", "Locks a random unlocked pyre heart.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_LockAnyPyreHeart(int numToLock = 1)
    {
        var numLocked = 0;
        // Mirrors UnlockAnyPyreHeart: locks the first numToLock unlocked pyre hearts in
        // balance-data order and skips ones already locked.
        foreach (var pyre in saveManager.GetBalanceData().GetPyreHeartCharacterDatas())
        {
            if (numLocked >= numToLock)
            {
                break;
            }
            if (saveManager.GetMetagameSave().HasUnlockedPyreHeart(pyre.GetID()))
            {
                saveManager.GetMetagameSave().Cheat_LockPyreHeart(pyre.GetID());
                numLocked++;
            }
        }

        if (numLocked > 0)
        {
            LogSuccess($"Locked <b>{numLocked}</b> pyre hearts");
        }
        else
        {
            LogError($"No pyre hearts left to lock");
        }
    }

    [CheatCommand("UnlockAllPyreHearts", "Unlocks all the pyre hearts.  Usage is <b>UnlockAllPyreHearts</b>", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_UnlockAllPyreHearts()
    {
        int numUnlocked = 0;
        foreach (var pyre in saveManager.GetBalanceData().GetPyreHeartCharacterDatas())
        {
            // Calls UnlockPyreHeart on the metagame save directly, whereas UnlockAnyPyreHeart goes
            // through saveManager.UnlockPyreHeart.
            bool wasUnlocked = saveManager.GetMetagameSave().UnlockPyreHeart(pyre.GetID());

            if (wasUnlocked)
            {
                // Was locked; now unlocked
                ++numUnlocked;
            }
        }

        // The count covers only hearts that were locked before this call, so running the command
        // twice reports 0 the second time.
        LogSuccess($"Unlocked all pyre hearts: {numUnlocked} unlocked that were locked before.");
    }


    [CheatCommand("LockAllPyreHearts", "Locks all the pyre hearts.  Usage is <b>LockAllPyreHearts</b>", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_LockAllPyreHearts()
    {
        // Locks every pyre heart whatever its state and keeps no count, so the message is the same
        // whether or not any were unlocked.
        foreach (var pyre in saveManager.GetBalanceData().GetPyreHeartCharacterDatas())
        {
            saveManager.GetMetagameSave().Cheat_LockPyreHeart(pyre.GetID());
        }

        LogSuccess("Locked all pyre hearts.");
    }


    [CheatCommand("WinAnyChallenge", "Marks a single-player challenge as won.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_WinAnyChallenge(int numToWin = 1)
    {
        var numWon = 0;
        // Goes through the challenges in the order GetAllSpChallengeDatas returns them and counts
        // only those for which Cheat_SetSPChallengeWon reports true.
        foreach (var challengeData in allGameData.GetAllSpChallengeDatas())
        {
            // As with the pyre commands, a numToWin of 0 or less marks nothing and logs the error.
            if (numWon >= numToWin)
            {
                break;
            }

            var didWin = saveManager.GetMetagameSave().Cheat_SetSPChallengeWon(challengeData.GetID());
            if (didWin)
            {
                numWon++;
            }
        }

        if (numWon > 0)
        {
            LogSuccess($"Marked <b>{numWon}</b> challenges won.");
        }
        else
        {
            LogError($"No challenges left to win");
        }
    }


    [CheatCommand("WinChallenge", "Marks a single-player challenge as won.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_WinChallenge(string challengeName)
    {
        // The result of marking the challenge won is not checked and nothing is logged on success.
        if (TrySearchForGameData(challengeName, out SpChallengeData challengeData, true, "challenges"))
        {
            saveManager.GetMetagameSave().Cheat_SetSPChallengeWon(challengeData.GetID());
        }
    }


    [CheatCommand("DrawCards", "Draw cards. Usage is <b>drawcards {amount}</b> where amount is a positive number.", CheatCommandFlag.None)]
    private static void Command_DrawCards(string count)
    {
        // Rejects a leading minus and zero, so "3" and "+3" draw three cards while "0" and "-3" go
        // to ForceManual.
        if (!ValidatePositiveNegativeStringInput(count, out int numee, out var operationType) || operationType == InputSign.Negative || numee == 0)
        {
            ForceManual(nameof(Command_DrawCards));
            return;
        }

        saveManager.Cheat_DrawCards(numee);
    }


    [CheatCommand("PyreHP", "Adjust pyre HP. Parameter must be one of the following forms:\n" +
        "  +X - to add X health\n" +
        "  -X - to subtract X health\n" +
        "   X - to set health amount to X exactly",
        CheatCommandFlag.None)]
    private static void Command_AdjustTowerHP(string amount)
    {
        if (!ValidatePositiveNegativeStringInput(amount, out int numee, out var operationType))
        {
            ForceManual(nameof(Command_AdjustTowerHP));
            return;
        }

        // A Positive or Negative sign means a relative change: "+5" and "-5" both reach
        // AdjustTowerHP with the parsed signed number.
        if (operationType != InputSign.Neutral)
        {
            saveManager.AdjustTowerHP(numee);
        }
        else // No + or - in amount string means set to exact amount
        {
            saveManager.Cheat_SetTowerHP(numee);
        }
    }

    [CheatCommand("PyreMaxHP", "Sets the pyre Max HP.", CheatCommandFlag.None)]
    private static void Command_AdjustTowerMaxHP(string maxHpValue)
    {
        if (!string.IsNullOrEmpty(maxHpValue))
        {
            // Clamps instead of rejecting: "0" becomes 1 and "5000" becomes 999. Non-numeric text
            // makes Convert.ToInt32 throw, since only null or empty is caught above.
            int saftyProtocolHp = Math.Clamp(Convert.ToInt32(maxHpValue), 1, 999);

            saveManager.Cheat_SetTowerMaxHP(saftyProtocolHp);
        }
        else
        {
            LogError("Must set value for Pyre max HP");
        }
    }

    [CheatCommand("XP", "Add XP to the main class. \nUsage is <b>xp {amount}</b> where amount is a positive number.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_AddXPToMainClass(string amount)
    {
        // Same input rule as DrawCards: the amount must be nonzero and carry no minus sign.
        if (!ValidatePositiveNegativeStringInput(amount, out int numee, out var operationType) || operationType == InputSign.Negative || numee == 0)
        {
            ForceManual(nameof(Command_AddXPToMainClass));
            return;
        }

        if (saveManager.GetMainClass() == null)
        {
            LogError("No active main class found");
            return;
        }

        // Looks up the main class again for its ID; the null check above guarantees this call has
        // a class.
        saveManager.AddXPToClass(saveManager.GetMainClass().GetID(), numee, true);
    }


    [CheatCommand("ClassLevel", "Adjust the level of the main class by some amount. \nUsage is <b>classlevel {amount}</b> where " +
        "amount can be positive or negative.",
        CheatCommandFlag.DontSaveToReplay)]
    private static void Command_AdjustClassLevel(string amount)
    {
        // A bare number is rejected, so the amount must be written as "+N" or "-N".
        if (!ValidatePositiveNegativeStringInput(amount, out int numee, out var operationType) || operationType == InputSign.Neutral)
        {
            ForceManual(nameof(Command_AdjustClassLevel));
            return;
        }

        if (saveManager.GetMainClass() == null)
        {
            LogError("No active main class found");
            return;
        }

        var currentLevel = saveManager.GetMainClassLevelInMetagame();
        // Raising the level checks only that one more level exists, not that currentLevel + numee
        // exists. Lowering is applied only when the lowered level stays above zero, with
        // numee still negative as parsed. XP is reset to 0 whenever the level is changed.
        if (operationType == InputSign.Positive && saveManager.GetBalanceData().HasNextClassLevel(currentLevel)
            || operationType == InputSign.Negative && currentLevel + numee > 0)
        {
            // With the class at level 3, "-2" writes level 1 with 0 XP and "-3" would reach 0 and
            // is skipped; "+2" writes level 5 as long as level 4 exists.
            saveManager.GetMetagameSave().SetLevelAndXP(saveManager.GetMainClass().GetID(), currentLevel + numee, 0);
        }
    }


    [CheatCommand("SetHp", "Set the HP for the unit of the given ID. See IDs by using the command <b>unitinfo</b>. Usage is <b>sethp {id} {hp} {maxhp}</b>", CheatCommandFlag.None)]
    private static void Command_UnitSetHp(string unitId, string hpString, string maxHpString = null)
    {
        // Upper-cases the marker so "e1" is passed on as "E1".
        unitId = unitId.ToUpperInvariant();
        if (!saveManager.IsInBattle())
        {
            LogError("Cannot set HP of a unit when not in battle.");
            return;
        }

        // Convert.ToInt32 throws on non-numeric HP text before any of the range checks below run.
        int hp = Convert.ToInt32(hpString);

        // When max HP is left out it equals the new HP: "sethp E1 10" sets 10 of 10, while "sethp
        // E1 10 8" is rejected below because max HP would be less than HP.
        int maxHp = maxHpString == null ? hp : Convert.ToInt32(maxHpString);

        if (hp < 0)
        {
            LogError($"Invalid HP value: {hp}");
            return;
        }

        if (maxHp < hp)
        {
            LogError($"Invalid Max HP value: {maxHp} (HP value: {hp})");
            return;
        }

        // Zero HP is treated as a kill and passed to Command_KillUnit, so any max HP given is not
        // used in that case.
        if (hp == 0)
        {
            Command_KillUnit(unitId);
            return;
        }

        saveManager.Cheat_UnitSetHp(unitId, hp, maxHp, out CheatTestResult result);
        
        // Every result other than the two error cases, not only a success value, logs success.
        switch (result)
        {
            case CheatTestResult.UnitNotFound:
                LogError($"Could not find unit with marker {unitId}");
                break;
            case CheatTestResult.UnitMarkerParseError:
                LogError($"Unit marker '{unitId}' not in the right format. Should be E<index> (e.g. E1) for enemies, P<index> for friendly units (P0 for pyre, P1 for first unit, etc).");
                break;
            default:
                LogSuccess($"Setting unit with marker {unitId} to HP {hp}");
                break;
        }
    }

    [CheatCommand("SetAttack", "Set the Attack for the unit of the given ID. See IDs by using the command <b>unitinfo</b>. Usage is <b>setattack {id} {atk}</b>", CheatCommandFlag.None)]
    private static void Command_UnitSetAttack(string unitId, string atkString)
    {
        unitId = unitId.ToUpperInvariant();
        if (!saveManager.IsInBattle())
        {
            LogError("Cannot set Attack of a unit when not in battle.");
            return;
        }

        // The attack value is not range-checked, so negative numbers are passed on unchanged.
        int atk = Convert.ToInt32(atkString);


        saveManager.Cheat_UnitSetAttack(unitId, atk, out CheatTestResult result);
        
        switch (result)
        {
            case CheatTestResult.UnitNotFound:
                LogError($"Could not find unit with marker {unitId}");
                break;
            case CheatTestResult.UnitMarkerParseError:
                LogError($"Unit marker '{unitId}' not in the right format. Should be E<index> (e.g. E1) for enemies, P<index> for friendly units (P0 for pyre, P1 for first unit, etc).");
                break;
            default:
                LogSuccess($"Setting unit with marker {unitId} to Attack {atk}");
                break;
        }
    }

    [CheatCommand("ValidateAttack", "Validate the Attack for the unit of the given ID. See IDs by using the command <b>unitinfo</b>. Usage is <b>validateattack {id} {attack}</b>", CheatCommandFlag.None)]
    private static void Command_ValidateAttack(string unitId, string attackString)
    {
        unitId = unitId.ToUpperInvariant();
        if (!saveManager.IsInBattle())
        {
            LogError("Cannot validate Attack of a unit when not in battle.");
            return;
        }

        int atk = Convert.ToInt32(attackString);

        saveManager.Cheat_UnitValidateAttack(unitId, atk, out CheatTestResult result);

        // Only Pass logs SUCCESS; any other result, including a missing or badly formatted unit
        // marker, logs just FAIL without saying why.
        if (result == CheatTestResult.Pass)
        {
            LogSuccess($"SUCCESS");
        }
        else
        {
            LogError($"FAIL");
        }
    }

    [CheatCommand("ValidateHp", "Validate the HP for the unit of the given ID. See IDs by using the command <b>unitinfo</b>. Usage is <b>validatehp {id} {hp}</b>", CheatCommandFlag.None)]
    private static void Command_ValidateHealth(string unitId, string hpString)
    {
        unitId = unitId.ToUpperInvariant();
        if (!saveManager.IsInBattle())
        {
            LogError("Cannot validate HP of a unit when not in battle.");
            return;
        }

        int hp = Convert.ToInt32(hpString);

        saveManager.Cheat_UnitValidateHp(unitId, hp, out CheatTestResult result);

        if (result == CheatTestResult.Pass)
        {
            LogSuccess($"SUCCESS");
        }
        else
        {
            LogError($"FAIL");
        }
    }


    [CheatCommand("ValidateRoomEmpty", "Validate that a room with the given index (0 to 3) has no units of a specific team (player/enemy). Usage is <b>validateroomempty {team} {index}</b>", CheatCommandFlag.None)]
    private static void Command_RoomValidateEmpty(string team, string roomString)
    {
        bool valid_team = false;
        if (!saveManager.IsInBattle())
        {
            LogError("Cannot validate floor when not in battle.");
            return;
        }
        // Team names are compared case-sensitively, so exactly four lower-case words are accepted.
        valid_team |= (team == "monster");
        valid_team |= (team == "player");
        valid_team |= (team == "hero");
        valid_team |= (team == "enemy");
        if (!valid_team)
        {
            LogError($"Team ({team}) must be either <b>player</b> or <b>enemy</b>");
            return;
        }
        int roomIndex = Convert.ToInt32(roomString);
        // Accepts room indexes 0 through 3 only; anything outside that range is rejected before
        // the save manager is called.
        if (roomIndex > 3 || roomIndex < 0)
        {
            LogError($"Invalid room index value: {roomIndex}");
            return;
        }
        // "monster" and "player" both map to Team.Type.Monsters, while "hero" and "enemy" map to
        // Team.Type.Heroes.
        Team.Type team_type = team == "monster" || team == "player" ? Team.Type.Monsters : Team.Type.Heroes;
        saveManager.Cheat_RoomValidateEmpty(team_type, roomIndex, out CheatTestResult result);

        if (result == CheatTestResult.Pass)
        {
            LogSuccess($"SUCCESS");
        }
        else
        {
            LogError($"FAIL");
        }
    }

    /// <summary>
    /// Shared by the two charged-echo commands: checks that a battle is in progress, then parses
    /// amount and room, rejecting either one if it carries a minus sign.
    /// </summary>
    private static bool ParseCorruptionArgs(string amount, string room, string cmdName, out int amountInt, out int roomIndex)
    {
        // The out values are set first because C# requires them assigned on every return,
        // including the early failures, where callers receive 0 and 0.
        amountInt = 0;
        roomIndex = 0;
        if (!saveManager.IsInBattle())
        {
            LogError("Cannot set room corruption when not in battle.");
            return false;
        }
        if (!ValidatePositiveNegativeStringInput(amount, out amountInt, out var operationType) || operationType == InputSign.Negative)
        {
            // Receives the calling command's name, so the manual is forced for the command the
            // user actually typed.
            ForceManual(cmdName);
            return false;
        }
        // Only the sign of the room is checked here; no upper bound is applied before the room
        // index reaches the save manager.
        if (!ValidatePositiveNegativeStringInput(room, out roomIndex, out operationType) || operationType == InputSign.Negative)
        {
            ForceManual(cmdName);
            return false;
        }
        return true;
    }

    [CheatCommand("Capacity", "Set the capacity in a room.  Usage is <b>capacity {amount} {room}</b>", CheatCommandFlag.None)]
    private static void Command_SetCapacity(int amount, int room)
    {
        // Takes its arguments as ints without the shared parsing; IsBusy stays true until the
        // coroutine's done callback runs.
        IsBusy = true;
        saveManager.StartCoroutine(saveManager.Cheat_SetCapacity(amount, room, () =>
        {
            IsBusy = false;
        }));
    }

    [CheatCommand("ChargedEchoes", "Set the amount of charged echoes in a room.  Usage is <b>chargedechoes {amount} {room}</b>", CheatCommandFlag.None)]
    private static void Command_SetCorruption(string amount, string room)
    {
        if (ParseCorruptionArgs(amount, room, nameof(Command_SetCorruption), out int amountInt, out int roomIndex) == false)
            return;

        IsBusy = true;
        // Passes null for corruptionMax so only the current amount is supplied; ChargedEchoesMax
        // below does the reverse with the same coroutine.
        saveManager.StartCoroutine(saveManager.Cheat_SetCorruption(corruption: amountInt, corruptionMax: null, roomIndex: roomIndex, doneCallback: () =>
        {
            IsBusy = false;
        }));
    }

    [CheatCommand("ChargedEchoesMax", "Set the max amount of charged echoes in a room.  Usage is <b>chargedechoesmax {amount} {room}</b>", CheatCommandFlag.None)]
    private static void Command_SetCorruptionMax(string amount, string room)
    {
        if (ParseCorruptionArgs(amount, room, nameof(Command_SetCorruptionMax), out int amountInt, out int roomIndex) == false)
            return;

        IsBusy = true;
        saveManager.StartCoroutine(saveManager.Cheat_SetCorruption(corruption: null, corruptionMax: amountInt, roomIndex: roomIndex, doneCallback: () =>
        {
            IsBusy = false;
        }));
    }
    
    [CheatCommand("EnableAllGraphicsSettings", "Enable All Graphics Settings",CheatCommandFlag.DontSaveToReplay)]
    private static void Command_EnableAllGraphicsSettings()
    {
        // Both bulk commands hand "all" to Command_GraphicsQuality and differ only in "on" or
        // "off".
        Command_GraphicsQuality("all", "on");
    }
    
    [CheatCommand("DisableAllGraphicsSettings", "Disable All Graphics Settings",CheatCommandFlag.DontSaveToReplay)]
    private static void Command_DisableAllGraphicsSettings()
    {
        Command_GraphicsQuality("all", "off");
    }
    
    [CheatCommand("MSAA", "Toggle MSAA",CheatCommandFlag.DontSaveToReplay)]
    private static void Command_ToggleMSAA()
    {
        
        var prefManager = saveManager.GetPreferencesManager();
        // Reads the stored MSAA preference and requests the opposite, so each call flips MSAA.
        Command_GraphicsQuality("msaa", prefManager.GraphicsQuality.msaa ? "off" : "on");
    }
}
