/*
 * Developer console commands that change a running game: gold, HUD visibility, cards, artifacts,
 * mutators, battles, story events and unit abilities, plus a runner that replays text files of
 * commands. Each command method parses its text argument, looks up game data by GUID or asset name
 * through TrySearchForGameData, acts on saveManager or allGameManagers, and reports through
 * LogSuccess, LogError or LogDebug. Commands that start asynchronous work set the shared IsBusy
 * flag and clear it in their completion callback. The script runner waits for IsBusy to drop
 * before it submits each line, so a script's commands run one after another even when a command
 * takes several frames.
 */
#define LANSALIX_LOGGING_ENABLED

using Coffee.UIExtensions;
using LansaLix;
using LansaLix.Loading;
using LansaLix.Logging;
using SickDev.CommandSystem;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public static partial class CheatManager
{
    /// <summary>
    /// Prints help. With an empty command it lists every manual entry's alias, sorted by alias.
    /// Otherwise it prints the description of the first entry whose alias matches
    /// case-insensitively, so "gold" finds "Gold". The description is logged as errors when error
    /// is true and as debug text otherwise. An unmatched name ends in a single error line.
    /// </summary>
    static void InnerManual(string command, bool error = false)
    {
        if (string.IsNullOrEmpty(command))
        {
            // The nested interpolation {"{command}"} emits the literal text {command}, so the user
            // sees "man {command}" as a usage placeholder rather than a value.
            LogDebug($"Current commands you can run below. Type <b>man {"{command}"}</b> for more info.");
            var temp = ManualEntries.OrderBy(kvp => kvp.Value.alias);
            foreach (var item in temp)
            {
                var entry = item.Value;
                LogDebug($" - {entry.alias}");
            }
        }
        else
        {
            foreach (var entry in ManualEntries.Values)
            {
                if (string.Equals(entry.@alias, command, System.StringComparison.OrdinalIgnoreCase))
                {
                    // Descriptions from the CheatCommand attributes contain \n, as in the Gold
                    // command's three forms, so each line is logged separately to keep the console
                    // output readable.
                    var splits = entry.description.Split('\n');
                    foreach (var item in splits)
                    {
                        if (error)
                            LogError(item);
                        else
                            LogDebug(item);
                    }
                    // Returning here stops at the first matching alias, and it also keeps the
                    // not-found error below from running after a successful match.
                    return;
                }
            }
            LogError($"Could not find command <b>{command}</b>");
        }
    }

    /// <summary>
    /// Resolves a script name to a .txt file. It looks first in a RunScripts folder two directories
    /// above Application.dataPath, then under persistentDataPath in editor-save/run-scripts, and
    /// returns the first path that exists. So a repo script shadows a same-named saved script.
    /// Callers pass the name without its extension, because ".txt" is appended here.
    /// </summary>
    static bool TryGetRunScriptPath(string script, out string path)
    {
        // 1) Check for a repo script
        path = Path.Combine(Application.dataPath, "..", "..", "RunScripts", $"{script}.txt");
        if (File.Exists(path))
        {
            return true;
        }

        // 2) Check for a script in persistentDataPath
        path = Path.Combine(Application.persistentDataPath, "editor-save", "run-scripts", $"{script}.txt");
        if (File.Exists(path))
        {
            return true;
        }

        // On failure the out value is set to an empty string, not to the last location that was
        // probed.
        path = string.Empty;
        return false;
    }

    [CheatCommand("RunScript", "Run the given script. Editor-only equivalency for drag & drop.\nDo not specify the script's extension. Scripts are located in <b>titan/RunScripts</b> or <b>MonsterTrain2/editor-save/run-scripts</b>", CheatManager.CheatCommandFlag.DontSaveToReplay)]
    static void Command_RunScript(string script, bool addCmdsToHistory = true)
    {
        if (string.IsNullOrEmpty(script))
        {
            return;
        }

        // A missing script logs an error and forces the manual for this command, so the user sees
        // the accepted folders.
        if (!TryGetRunScriptPath(script, out var path))
        {
            LogError($"File does not exist: <b>{path}</b>");
            ForceManual(nameof(Command_RunScript));
            return;
        }

        // ProcessFileCommands only starts a coroutine, so the console closes straight away while
        // the script's lines are still being submitted over later frames.
        ProcessFileCommands(path, addCmdsToHistory);
        DevConsole.singleton.Close();
    }

    public static void ProcessFileCommands(string path, bool addCmdsToHistory = true)
    {
        // The coroutine is hosted on the saveManager MonoBehaviour. Under Unity rules it stops if
        // that object is destroyed or deactivated, and any remaining script lines are then
        // dropped.
        saveManager.StartCoroutine(ProcessFileCommandsCoroutine(path, addCmdsToHistory));
    }

    static IEnumerator ProcessFileCommandsCoroutine(string path, bool addCmdsToHistory)
    {
        // The whole file is read up front. A file removed after the path check makes
        // File.ReadAllLines throw inside the coroutine.
        var commands = File.ReadAllLines(path);
        var blockCommentNesting = 0;
        for (var i = 0; i < commands.Length; i++)
        {
            var command = commands[i];
            command = command.Trim();

            // The wait happens before every line, including blank and comment lines. A command
            // that set IsBusy, such as Card, Battle, Kill or Wait, therefore finishes its
            // asynchronous work before the next line is submitted. If a command never clears
            // IsBusy, the script stalls here.
            yield return new WaitUntil(() => !IsBusy);

            if (!string.IsNullOrEmpty(command))
            {
                if (command == "*/")
                {
                    blockCommentNesting = Math.Max(0, blockCommentNesting - 1);
                }
                else if (command == "/*")
                {
                    blockCommentNesting++;
                }

                // A line runs only outside comment regions and when it does not start with '#'.
                // Indexing command[0] is valid because empty lines were excluded above.
                if (blockCommentNesting <= 0 && command[0] != '#')
                {
                    // i + 1 gives the one-based line number, so the log matches the line as it
                    // appears in a text editor.
                    Log.Info(LogGroups.Engine, $"Replay script line {i + 1}: {command}");
                    SubmitCommand(command, addCmdsToHistory);
                }
            }
        }
    }

    /// <summary>
    /// Reads the gold before the change so the success message can show the values before and
    /// after. A "+" or "-" prefix routes the parsed number to AdjustGold. A bare number routes it
    /// to SetGold. Input that fails parsing shows the manual and changes nothing.
    /// </summary>
    [CheatCommand("Gold", "Adjust gold. Parameter must be one of the following forms:\n  +X - to add X gold\n  -X - to subtract X gold\n   X - to set gold amount to X exactly")]
    static void Command_AdjustGold(string amount)
    {
        var originalGold = saveManager.GetGold();
        if (!ValidatePositiveNegativeStringInput(amount, out var number, out var sign))
        {
            ForceManual(nameof(Command_AdjustGold));
            return;
        }
        if (sign != InputSign.Neutral)
        {
            saveManager.AdjustGold(number);
        }
        else
        {
            saveManager.SetGold(number);
        }
        LogSuccess($"Gold adjusted from <b>{originalGold}</b> to <b>{saveManager.GetGold()}</b>.");
    }

    /// <summary>
    /// The parse result is ignored; only numbers from 0 to 3 act. Mode 0: every flag false. Mode 1:
    /// every flag true. Mode 2: all true except beta, so the version text is hidden. Mode 3: beta,
    /// topHud and zoomButtonHint false, battleHud and battleScene true. So 3 hides the top HUD and
    /// scroll controls and keeps the battle HUD.
    /// </summary>
    [CheatCommand("Hud", "Set HUD mode. 0 = no HUD at all. 1 = HUD on. 2 = HUD on, beta/f8 text off. 3 = top HUD off, battle HUD on.", CheatManager.CheatCommandFlag.DontSaveToReplay)]
    static void Command_Hud(string input)
    {
        ValidatePositiveNegativeStringInput(input, out var number, out var sign);
        if (number < 0 || number > 3)
        {
            return;
        }
        bool beta = number == 1;
        bool topHud = number != 0 && number != 3;
        bool battleHud = number != 0;
        bool zoomButtonHint = number != 0 && number != 3;
        bool battleScene = number != 0;
        // Resources.FindObjectsOfTypeAll also returns inactive objects, which is what lets a later
        // call re-enable HUD parts that an earlier call hid. Objects are matched by exact name.
        // The hideFlags test skips only objects whose flags equal NotEditable or HideAndDontSave
        // exactly.
        foreach (GameObject gameObject in Resources.FindObjectsOfTypeAll(typeof(GameObject)) as GameObject[])
        {
            var hideFlags = gameObject.hideFlags;
            if (hideFlags != HideFlags.NotEditable && hideFlags != HideFlags.HideAndDontSave)
            {
                if (gameObject.name == "Version text")
                {
                    gameObject.SetActive(beta);
                }
                else if (gameObject.name == "Hud")
                {
                    gameObject.SetActive(topHud);
                }
                else if (gameObject.name == "Battle Hud")
                {
                    // The BattleHud component gets the inverse of battleHud before the object's
                    // active state changes. The null-conditional skips this when the object has no
                    // BattleHud.
                    gameObject.GetComponent<BattleHud>().OrNull()?.SetCheatHidingHud(!battleHud);
                    gameObject.SetActive(battleHud);
                }
                else if (gameObject.name == "Tower scroll buttons")
                {
                    gameObject.SetActive(zoomButtonHint);
                }
                else if (gameObject.name == "Zoom button hint" && gameObject.transform.childCount > 0)
                {
                    // Only the first child of the hint object is toggled, and the hint object
                    // itself stays active. The childCount guard keeps GetChild(0) from throwing on
                    // an empty hierarchy.
                    gameObject.transform.GetChild(0).gameObject.SetActive(zoomButtonHint);
                }
                else if (gameObject.name == "SpinnerBackground")
                {
                    // Only the Image component is switched. The SpinnerBackground object stays
                    // active in every mode.
                    gameObject.GetComponent<UnityEngine.UI.Image>().enabled = battleScene;
                }
            }
        }
    }

    [CheatCommand("ToggleControlHints", "Shows or hides the control hints.", CheatManager.CheatCommandFlag.DontSaveToReplay)]
    static void Command_ToggleControlHints()
    {
        // Reads the current state, writes its inverse, and then reads it again, so the logged
        // value is the state after the toggle.
        InputManager.Inst.SetControlHintsEnabled(!InputManager.Inst.AreControlHintsEnabled());
        LogSuccess($"Control hints shown: {InputManager.Inst.AreControlHintsEnabled()}");
    }

    [CheatCommand("ToggleSelectionErrors", "Allows or suppresses displaying card selection errors on screen.", CheatManager.CheatCommandFlag.DontSaveToReplay)]
    static void Command_ToggleSelectionErrors()
    {
        // When GetHandUI returns null, the command does nothing and logs nothing.
        var handUI = allGameManagers.GetHandUI();
        if (handUI != null)
        {
            handUI.SetSuppressErrorMessages(!handUI.IsSuppressErrorMessages());
            LogSuccess($"Show selection errors: {!handUI.IsSuppressErrorMessages()}");
        }
    }

    [CheatCommand("ToggleUnitFloatingText", "Disables unit floating text.", CheatManager.CheatCommandFlag.DontSaveToReplay)]
    static void Command_ToggleUnitFloatingText()
    {
        // A static flag, so the setting persists across battles until the command is run again.
        PopupNotificationManager.CheatDisableCharacterFloatingText = !PopupNotificationManager.CheatDisableCharacterFloatingText;
        LogSuccess($"Show unit floating text: {!PopupNotificationManager.CheatDisableCharacterFloatingText}");
    }

    [CheatCommand("UnitStatsUI", "Set Unit stats UI on or off for units currently in the train.", CheatManager.CheatCommandFlag.DontSaveToReplay)]
    static void Command_UnitStatsUI(string input)
    {
        // The parse result is ignored. Every matching DetailsUIRoot, inactive ones included, is
        // shown for any nonzero number and hidden for zero.
        ValidatePositiveNegativeStringInput(input, out var number, out var sign);

        foreach (GameObject gameObject in Resources.FindObjectsOfTypeAll(typeof(GameObject)) as GameObject[])
        {
            var hideFlags = gameObject.hideFlags;
            if (hideFlags != HideFlags.NotEditable && hideFlags != HideFlags.HideAndDontSave && gameObject.name == "DetailsUIRoot")
            {
                gameObject.SetActive(number != 0);
            }
        }
    }

    [CheatCommand("Ascension", "Increase max ascension level for challenge covenant. Parameter indicates how much to increase the ascension level by.", CheatCommandFlag.DontSaveToReplay)]
    static void Command_IncreaseMaxAscensionLevel(string amount)
    {
        // The sign is discarded, and the number is used as a loop count, so "3" raises the maximum
        // level three times. Counts of zero or below run no iterations.
        if (!ValidatePositiveNegativeStringInput(amount, out var number, out var _))
        {
            ForceManual(nameof(Command_IncreaseMaxAscensionLevel));
            return;
        }
        for (var i = 0; i < number; i++)
        {
            saveManager.GetMetagameSave().IncreaseMaxAscensionLevel();
        }
        LogSuccess($"Max ascension level increased by <b>{number}</b>.");
    }

    [CheatCommand("Card", "Add card to your hand or deck. Parameter is either <b>GUID</b> or <b>Asset Name</b>.\nCard will go to hand in battle, to deck out of battle.")]
    public static void Command_AddCard(string card, bool isInfused = false)
    {
        // The filter leaves unit-ability and room-ability cards out of the search. Those cards go
        // through SetUnitAbility instead. IsBusy stays set while LoadAdditionalCards loads the
        // card's assets and any characters it spawns. The deck and hand are changed only in the
        // completion callback, after loading.
        if (TrySearchForGameData<CardData>(card, out var cardData, logError: true, "cards", (data) => !(data.IsUnitAbility() || data.IsRoomAbility())))
        {
            IsBusy = true;
            LoadingScreen.AddTask(new LoadAdditionalCards(cardData, loadSpawnedCharacters: true, LoadingScreen.DisplayStyle.Spinner, () =>
            {
                // The CardState that AddCardToDeck returns is the instance that gets upgraded and
                // drawn below, so the infusion applies to that same copy.
                CardState cardState = saveManager.AddCardToDeck(cardData);

                if (isInfused)
                {
                    // Infusion uses the starter card upgrade of the first class with IsWurmkin
                    // set. The loop breaks at that class whether or not it has an upgrade. If no
                    // such class or upgrade exists, the card is added without infusion and no
                    // error is logged.
                    foreach (var classData in allGameData.GetAllClassDatas())
                    {
                        if (classData.IsWurmkin)
                        {
                            var cardUpgradeData = classData.GetStarterCardUpgrade();
                            if (cardUpgradeData == null)
                            {
                                break;
                            }

                            CardUpgradeState state = new CardUpgradeState();
                            state.Setup(cardUpgradeData);
                            cardState.ApplyPermanentUpgrade(state, saveManager);
                            break;
                        }
                    }
                }

                // IsBusy is cleared only at the end of this callback, so a waiting script resumes
                // after the card has been added and drawn.
                saveManager.DrawSpecificCard(cardState);

                IsBusy = false;
                LogSuccess($"Adding <b>{cardData.Cheat_GetNameEnglish()}</b> to hand.");
            }));
        }
    }

    [CheatCommand("ClearCards", "Remove all cards from your deck")]
    static void Command_RemoveAllCards()
    {
        saveManager.RemoveAllCardsFromDeck();
    }

    [CheatCommand("EnableTFBKillCam", "Moves the camera to match the TFB kill camera")]
    static void Command_EnableTFBKillCam()
    {
        allGameManagers.GetCombatManager();
        var roomManager = allGameManagers.GetRoomManager();
        var heroManager = allGameManagers.GetHeroManager();
        // Requires the outer train boss character. Without it the command logs an error and
        // changes nothing.
        CharacterState TFB = heroManager.GetOuterTrainBossCharacter();
        if (TFB == null)
        {
            LogError("TFB must be spawned.");
            return;
        }
        // Room selection is turned off while the kill camera is active. DisableTFBKillCam turns it
        // back on in Normal mode.
        roomManager.EnableRoomSelection(false, RoomState.SelectionMode.Normal);
        roomManager.GetEdiface().ActivateKillCam(TFB, heroManager);
        // The camera transition runs as a coroutine on saveManager with an empty completion
        // callback, and IsBusy is not set, so a script does not wait for it.
        saveManager.StartCoroutine(roomManager.GetEdiface().TransitionKillCamera(TFB, 0f, () => { }));
    }

    [CheatCommand("DisableTFBKillCam", "Turns off the TFB kill camera view")]
    static void Command_DisableTFBKillCam()
    {
        var roomManager = allGameManagers.GetRoomManager();
        roomManager.EnableRoomSelection(true, RoomState.SelectionMode.Normal);
        roomManager.GetEdiface().DeactivateKillCam();
    }

    [CheatCommand("RemoveCard", "Purge a card with specified name from your deck.")]
    static void Command_RemoveCard(string cardName)
    {
        var cardManager = allGameManagers.GetCardManager();
        // The pooled list is released when the method's scope ends because of the using
        // declaration. The list overload of TrySearchForGameData gathers every card data that
        // matches the query, not just one.
        using var _m1 = GenericPools.GetList<CardData>(out var cardData);
        if (!TrySearchForGameData(cardName, cardData, logError: true, "card data", null))
        {
            return;
        }

        using var _m2 = GenericPools.GetDictionary<string, CardState>(out var cardsToRemove);
        using var _m3 = GenericPools.GetList<CardState>(out var pooledCards);
        List<CardState> allCardsInDeckCopy;
        Action<CardState> removeCardAction;
        // When a CardManager exists, removal runs through the PurgeCard coroutine, which also
        // handles cards in hand. Otherwise the card is removed from the saved deck state directly.
        if (cardManager != null)
        {
            allCardsInDeckCopy = cardManager.GetAllCards(pooledCards);
            removeCardAction = (CardState cardRemoved) =>
            {
                saveManager.StartCoroutine(PurgeCard(cardManager, cardRemoved));
            };
        }
        else
        {
            allCardsInDeckCopy = saveManager.GetDeckState();
            removeCardAction = (CardState cardRemoved) =>
            {
                saveManager.RemoveCardFromDeck(cardRemoved);
            };
        }
        // Keys are card data IDs, and TryAdd keeps only the first CardState for each ID. Example:
        // the query matches one card data, and the deck holds two copies of it. The dictionary
        // then has one entry, so exactly one copy is removed.
        foreach (var card in allCardsInDeckCopy)
        {
            foreach (var data in cardData)
            {
                if (card.GetCardDataID() == data.GetID())
                {
                    cardsToRemove.TryAdd(card.GetCardDataID(), card);
                }
            }
        }
        // A query that matches cards of two or more different card datas removes nothing and lists
        // their titles instead, so an ambiguous name cannot purge the wrong card.
        switch (cardsToRemove.Count)
        {
            case 0:
                LogError($"No cards found that matched query '{cardName}'");
                break;
            case 1:
                CardState firstValue = cardsToRemove.First().Value;
                removeCardAction(firstValue);
                LogSuccess($"Removing card '{firstValue.GetTitle()}'");
                break;
            default:
                LogError("Found multiple cards that matched query, not removing any of them:");
                foreach (var cardToRemove in cardsToRemove)
                {
                    LogDebug(cardToRemove.Value.GetTitle());
                }
                break;
        }
    }

    /// <summary>
    /// A card still in hand is discarded first, and the coroutine waits for that to finish before
    /// purging. Cards elsewhere are purged directly.
    /// </summary>
    static IEnumerator PurgeCard(CardManager cardManager, CardState card)
    {
        var discardCardParams = new CardManager.DiscardCardParams();
        discardCardParams.discardCard = card;
        if (cardManager.IsCardInHand(card))
        {
            yield return cardManager.DiscardCard(discardCardParams, false);
        }
        yield return cardManager.PurgeCard(card, true);
    }

    [CheatCommand("GetAllEquipment", "Add all equipment cards to your hand or deck.\nCard will go to hand in battle, to deck out of battle.")]
    static void Command_GetAllEquipment()
    {
        // addedCount is captured by every completion callback. IsBusy clears only when the last
        // load task finishes. Example: with five equipment cards, five tasks are queued, and the
        // fifth callback to complete clears IsBusy and logs the message. If any task never
        // completes, IsBusy stays set.
        List<CardData> cardsToAdd = new List<CardData>();
        int addedCount = 0;

        // Find all equipment cards in alldata
        foreach (var card in allGameData.GetAllCardData())
        {
            if (card.GetCardType() == CardType.Equipment)
                cardsToAdd.Add(card);
        }

        // If we found any, add them to the hand
        if (cardsToAdd.Count > 0)
        {
            IsBusy = true;

            foreach (var cardData in cardsToAdd)
            {
                LoadingScreen.AddTask(new LoadAdditionalCards(cardData, loadSpawnedCharacters: true, LoadingScreen.DisplayStyle.Spinner, () =>
                {
                    saveManager.AddCardToDeck(cardData);
                    addedCount++;

                    // Finished adding all cards, display log and say we're done
                    if (addedCount >= cardsToAdd.Count)
                    {
                        IsBusy = false;
                        LogSuccess($"Adding all equipment to deck.");
                    }
                }));
            }
        }
        else
        {
            LogError($"Could not find any equipment cards.");
        }
    }

    [CheatCommand("Artifact", "Add artifact. Parameter is either <b>GUID</b> or <b>Asset Name</b>.")]
    public static void Command_AddArtifact(string artifact)
    {
        if (TrySearchForGameData<CollectableRelicData>(artifact, out var gameData, logError: true, "blessings"))
        {
            // AddRelic receives the data object itself. RemoveArtifact below works on the relic
            // state in the save.
            saveManager.AddRelic(gameData);
            LogSuccess($"Adding <b>{gameData.Cheat_GetNameEnglish()}</b> to inventory.");
        }
    }

    [CheatCommand("RemoveArtifact", "Remove artifact. Parameter is either <b>GUID</b> or <b>Asset Name</b>.")]
    static void Command_RemoveArtifact(string artifact)
    {
        if (TrySearchForGameData<CollectableRelicData>(artifact, out var gameData, logError: true, "blessings"))
        {
            // Removal needs the RelicState that is held in the save's collection. A known artifact
            // that the player does not own gets an error rather than a removal.
            var relicState = saveManager.GetRelicStateFromCollection(gameData);
            if (relicState != null)
            {
                saveManager.RemoveRelic(relicState);
                LogSuccess($"Removing <b>{gameData.Cheat_GetNameEnglish()}</b> from inventory.");
            }
            else
            {
                LogError($"Failed to remove <b>{gameData.Cheat_GetNameEnglish()}</b> from inventory. Relic doesn't exit in inventory.");
            }
        }
    }

    [CheatCommand("Mutator", "Add mutator. Parameter is either <b>GUID</b> or <b>Asset Name</b>.")]
    static void Command_AddMutator(string mutator)
    {
        if (TrySearchForGameData<MutatorData>(mutator, out var gameData, logError: true, "mutators"))
        {
            saveManager.AddMutator(gameData);
            LogSuccess($"Adding <b>{gameData.Cheat_GetNameEnglish()}</b> to inventory.");
        }
    }

    [CheatCommand("Sin", "Add sin. Parameter is either <b>GUID</b> or <b>Asset Name</b>. Only usable in battle.")]
    static void Command_AddSin(string sin)
    {
        // Game data is searched before the battle check, so a bad name reports a lookup error even
        // outside battle.
        if (TrySearchForGameData<SinsData>(sin, out var gameData, logError: true, "sins"))
        {
            if (!saveManager.IsInBattle())
            {
                LogError("Cannot add enemy sin when not in battle.");
            }
            else
            {
                saveManager.Cheat_AddSin(gameData);
                LogSuccess($"Adding <b>{gameData.Cheat_GetNameEnglish()}</b> to enemy arsenal.");
            }
        }
    }

    [CheatCommand("EndlessMutator", "Add an endless mutator. Parameter is either <b>GUID</b> or <b>Asset Name</b>.")]
    static void Command_AddEndlessMutator(string sin)
    {
        // Endless mutators are stored through AddRelic, the same call used for artifacts, so they
        // appear in the artifact collection rather than among regular mutators.
        if (TrySearchForGameData<EndlessMutatorData>(sin, out var gameData, logError: true, "mutators"))
        {
            saveManager.AddRelic(gameData);
            LogSuccess($"Adding <b>{gameData.Cheat_GetNameEnglish()}</b> to artifacts.");
        }
    }

    [CheatCommand("Battle", "Start an battle by name. If no name specified, start a blank battle.")]
    static void Command_StartBattle(string battleName = "")
    {
        // This console path always skips the battle intro. StartBattleInternal also supports
        // showing it.
        StartBattleInternal(battleName, skipBattleIntro: true);
    }

    static void StartBattleInternal(string battleName, bool skipBattleIntro)
    {
        // A null or blank name becomes the "CheatCommandEmptyLevel" scenario. The same comparison
        // tells EnableTestScenario whether the battle is that empty level.
        battleName = battleName?.Trim();
        battleName = string.IsNullOrEmpty(battleName) ? "CheatCommandEmptyLevel" : battleName;

        if (TrySearchForGameData<ScenarioData>(battleName, out var battle, logError: true, "battles"))
        {
            IsBusy = true;
            // An outer full-screen task queues the asset loads. Inside it, EnableTestScenario runs
            // first, so GetCurrentScenarioData and the boss character that LoadScenarioAssets
            // reads are those of the chosen battle.
            LoadingScreen.AddTask(new LoadInstantly(LoadingScreen.DisplayStyle.FullScreen, () =>
            {
                saveManager.EnableTestScenario(battle, battleName == "CheatCommandEmptyLevel");
                LoadingScreen.AddTask(new LoadTrainAssets(LoadingScreen.DisplayStyle.Spinner, null));
                LoadingScreen.AddTask(new LoadClassAssets(LoadingScreen.DisplayStyle.Spinner, null));
                LoadingScreen.AddTask(new LoadScenarioAssets(
                    saveManager.GetCurrentScenarioData(),
                    saveManager.GetCurrentScenarioBossCharacter(),
                    LoadingScreen.DisplayStyle.Spinner,
                    () =>
                    {
                        // With the intro, IsBusy clears when the BattleIntro screen activates.
                        // Without it, the game sequence is set to InBattle and written to file,
                        // and IsBusy clears once the Game screen has been shown.
                        if (!skipBattleIntro)
                        {
                            screenManager.OnScreenActivated(ScreenName.BattleIntro, (_) => IsBusy = false);
                            screenManager.ShowScreen(ScreenName.BattleIntro);
                        }
                        else
                        {
                            saveManager.SetGameSequence(SaveData.GameSequence.InBattle, writeToFile: true);
                            screenManager.ShowScreen(ScreenName.Game, (_) => IsBusy = false);
                            LogSuccess($"Started battle scenario <b>{battle.name}</b>");
                        }
                    }), true);
            }, flushable: false), true);
        }
    }

    [CheatCommand("EndlessDraft", "Show an endless run mutator draft")]
    static void Command_EndlessDraft()
    {
        // The draft is shown only when a map screen exists. Otherwise the command logs an error
        // and nothing else happens.
        MapScreen mapScreen = screenManager.GetMapScreen();
        mapScreen?.Cheat_ShowEndlessMutatorDraft();

        if (mapScreen == null)
        {
            LogError("Must be in the run map");
        }
    }

    [CheatCommand("ListEvents", "List all events.", CheatManager.CheatCommandFlag.DontSaveToReplay)]
    static void Command_ListAllEvents()
    {
        foreach (StoryEventData eventData in saveManager.GetAllGameData().GetAllStoryEventData())
        {
            LogDebug($"{eventData.Cheat_GetNameEnglish()} ({eventData.name})");
        }
    }

    [CheatCommand("Event", "Start an event. Parameter is either <b>GUID</b> or <b>Asset Name</b>.")]
    static void Command_StartEvent(string eventName)
    {
        // Requires active gameplay. IsBusy stays set until the story event screen's callback runs,
        // and the console closes so the event screen is visible.
        if (!saveManager.IsInActiveGameplay())
        {
            LogError("You must be in a run to open a story event.");
            return;
        }
        if (TrySearchForGameData<StoryEventData>(eventName, out var data, logError: true, "story events"))
        {
            IsBusy = true;
            screenManager.ShowStoryEventScreen(data, saveManager.IsRegionRun, () =>
            {
                IsBusy = false;
            });
            DevConsole.singleton.Close();
        }
    }

    [CheatCommand("Kill", "Kill a unit of the given ID. See IDs by using the command <b>unitinfo</b>.")]
    static void Command_KillUnit(string unitId)
    {
        // Unit markers are uppercased, so "e1" and "E1" address the same unit. The battle check
        // comes before IsBusy is set, so an early exit leaves the flag untouched.
        unitId = unitId.ToUpperInvariant();

        if (!saveManager.IsInBattle())
        {
            LogError("Cannot kill a unit when not in battle.");
            return;
        }

        IsBusy = true;
        // On success IsBusy is cleared by doneCallback. On a failure result the callback may never
        // fire, so each failure branch clears IsBusy itself to keep scripts from stalling.
        saveManager.Cheat_KillUnit(unitId, doneCallback: () =>
        {
            IsBusy = false;
        }, out var result);
        if (result == CheatTestResult.UnitNotFound)
        {
            IsBusy = false;
            LogError($"Could not find unit with marker {unitId}");
            return;
        }
        if (result == CheatTestResult.UnitMarkerParseError)
        {
            IsBusy = false;
            LogError($"Unit marker '{unitId}' not in the right format. Should be E<index> (e.g. E1) for enemies, P<index> for friendly units (P0 for pyre, P1 for first unit, etc).");
            return;
        }
        LogSuccess($"Killing unit with marker {unitId}");
    }

    [CheatCommand("Ability", "Activate the ability of a unit of the given ID. See IDs by using the command <b>unitinfo</b>.")]
    static void Command_UnitActivateAbility(string unitId)
    {
        // Same flow as Kill: the marker is uppercased, IsBusy is cleared by the done callback, and
        // each failure result clears IsBusy itself before returning.
        unitId = unitId.ToUpperInvariant();
        if (!saveManager.IsInBattle())
        {
            LogError("Must be in battle to activate an ability.");
            return;
        }

        IsBusy = true;
        saveManager.Cheat_UnitActivateAbility(unitId, doneCallback: () =>
        {
            IsBusy = false;
        }, out var result);
        if (result == CheatTestResult.UnitNotFound)
        {
            IsBusy = false;
            LogError($"Could not find unit with marker {unitId}");
            return;
        }
        if (result == CheatTestResult.UnitMarkerParseError)
        {
            IsBusy = false;
            LogError($"Unit marker '{unitId}' not in the right format. Should be E<index> (e.g. E1) for enemies, P<index> for friendly units (P0 for pyre, P1 for first unit, etc).");
            return;
        }
        LogSuccess($"Activating ability of {unitId}");
    }

    [CheatCommand("SetUnitAbility", "Adds an ability to a unit of the given ID. See IDs by using the command <b>unitinfo</b>.  Usage is <b> SetUnitAbility {unit} {card}</b>")]
    static void Command_SetUnitAbility(string unitId, string cardName)
    {
        unitId = unitId.ToUpperInvariant();

        if (!saveManager.IsInBattle())
        {
            LogError("Must be in battle to activate an ability.");
            return;
        }

        // The card search here has no filter, and the check below requires a unit ability. So this
        // command accepts exactly the cards that the Card command filters out.
        if (!TrySearchForGameData<CardData>(cardName, out var cardData, logError: true, "cards"))
        {
            return;
        }

        if (!cardData.IsUnitAbility())
        {
            LogError($"{cardData.name} must be marked as a unit ability");
            return;
        }

        IsBusy = true;
        saveManager.Cheat_SetUnitAbility(unitId, cardData, doneCallback: () =>
        {
            IsBusy = false;
        }, out var result);
        if (result == CheatTestResult.UnitNotFound)
        {
            IsBusy = false;
            LogError($"Could not find unit with marker {unitId}");
            return;
        }
        if (result == CheatTestResult.UnitMarkerParseError)
        {
            IsBusy = false;
            LogError($"Unit marker '{unitId}' not in the right format. Should be E<index> (e.g. E1) for enemies, P<index> for friendly units (P0 for pyre, P1 for first unit, etc).");
            return;
        }
        LogSuccess($"Setting ability of {unitId}");
    }

    [CheatCommand("RemoveUnitAbility", "Removes the ability of a unit of the given ID. See IDs by using the command <b>unitinfo</b>.")]
    static void Command_RemoveUnitAbility(string unitId)
    {
        unitId = unitId.ToUpperInvariant();

        if (!saveManager.IsInBattle())
        {
            LogError("Must be in battle to activate an ability.");
            return;
        }

        // Same IsBusy handling as Kill. Parse and not-found results clear the flag directly so a
        // waiting script can continue.
        IsBusy = true;
        saveManager.Cheat_RemoveUnitAbility(unitId, doneCallback: () =>
        {
            IsBusy = false;
        }, out var result);
        if (result == CheatTestResult.UnitNotFound)
        {
            IsBusy = false;
            LogError($"Could not find unit with marker {unitId}");
            return;
        }
        if (result == CheatTestResult.UnitMarkerParseError)
        {
            IsBusy = false;
            LogError($"Unit marker '{unitId}' not in the right format. Should be E<index> (e.g. E1) for enemies, P<index> for friendly units (P0 for pyre, P1 for first unit, etc).");
            return;
        }
        LogSuccess($"Removing ability of {unitId}");
    }

    [CheatCommand("ClearAllAbilityCooldowns", "Clears the ability cooldown status effect from all units.")]
    static void Command_ClearAllAbilityCooldowns()
    {
        if (!saveManager.IsInBattle())
        {
            LogError("Cannot clear ability cooldowns when not in battle");
            return;
        }

        // Two separate steps. First, the primary room attachment of each room has its ability
        // cooldown cleared directly. Second, the "cooldown" status effect is removed from every
        // unit. The room step has already run even if the status lookup fails.
        var roomManager = allGameManagers.GetRoomManager();
        for (var i = 0; i < roomManager.GetNumRooms(); i++)
        {
            var room = roomManager.GetRoom(i);
            if (room != null && room.TryGetFirstTrainRoomAttachment(out var attachState, TrainRoomAttachmentType.Primary))
            {
                attachState.ClearAbilityCooldown();
            }
        }
        IsBusy = true;
        saveManager.Cheat_AllUnitsClearStatus("cooldown", doneCallback: () =>
        {
            IsBusy = false;
        }, out var result);
        // A missing status effect is reported by result, so IsBusy is cleared here to avoid
        // stalling scripts.
        if (result == CheatTestResult.StatusEffectNotFound)
        {
            IsBusy = false;
            LogError($"Cannot find status effect for given parameter: <b>cooldown</b>");
            return;
        }
        LogSuccess($"Clearing <b>cooldown</b> from all units");
    }

    [CheatCommand("Wait", "Wait for the set amount of time in milliseconds. Parameter is an integer.")]
    static void Command_Wait(int time)
    {
        // Zero or negative times return before IsBusy is set, so a script continues at once.
        if (time <= 0)
        {
            return;
        }
        IEnumerator InnerDelay(int timeInMs)
        {
            // Milliseconds are converted to seconds, so 1500 becomes 1.5. WaitForSecondsRealtime
            // ignores Time.timeScale, so the delay holds even when game time is paused or sped up.
            float num = timeInMs / 1000f;
            yield return new WaitForSecondsRealtime(num);
            IsBusy = false;
        }
        IsBusy = true;
        saveManager.StartCoroutine(InnerDelay(time));
    }
}
