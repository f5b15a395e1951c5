/*
 * Developer console commands that read and rewrite metagame save state: dialogue completion, story
 * progression, clan, challenge and feature unlocks, discoveries, card mastery, and run control.
 * Each command is a static method tagged with a CheatCommand attribute that works through the
 * shared saveManager and screenManager, and most carry the DontSaveToReplay flag. Commands that
 * change class or challenge unlocks dispatch the matching save manager signals afterward so
 * listeners see the change. Several take a DLC name string parsed case-insensitively, and the
 * composite UnlockAll just calls the single-purpose commands in sequence. Commands that start a
 * coroutine set IsBusy until it or its callback finishes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using I2.Loc;
using LansaLix;
using LansaLix.Logging;
using Spine;
using Spine.Unity;
using UnityEngine;

public static partial class CheatManager
{
    [CheatCommand("ClearCompletedDialogues", "Resets all the character dialogues so that they will show up again.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_ClearCompletedDialogues()
    {
        // Only the optional outpost appearance pool is cleared; dialogues in other pools keep
        // their completion flags.
        var dialoguePool = saveManager.GetAllGameData().GetDialogueCollectionData().GetDialoguePool(LansaLix.DialogueTriggerType.OptionalOutpostAppearance);
        if (dialoguePool.IsNotNull())
        {
            foreach (var dialogue in dialoguePool.GetDialogues())
            {
                // Completion is stored per DLC, so a Railforged dialogue is cleared under
                // DLC.Railforged and every other dialogue type under DLC.None.
                var dlc = dialogue.GetDialogueType() == DialogueData.DialogueType.Railforged ? DLC.Railforged : DLC.None;
                saveManager.GetMetagameSave().ClearDialogueCompleted(dialogue.GetID(), dlc);
            }
        }
        LogSuccess("Completed character dialogues cleared.");
    }

    [CheatCommand("PrintAvailableDialogues", "Logs a list of all the dialogues currently available to the player.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_PrintAvailableDialogues()
    {
        var allDialogueCollectionData = saveManager.GetAllGameData().GetDialogueCollectionData();
        // A dialogue can sit in more than one pool; the set makes each one print once and makes
        // the final count a count of distinct dialogues.
        var printedData = new HashSet<DialogueData>();

        foreach (var dialoguePool in allDialogueCollectionData.GetDialoguePools())
        {
            foreach (var dialogue in dialoguePool.GetDialogues())
            {
                var dlc = dialogue.GetDialogueType() == DialogueData.DialogueType.Railforged ? DLC.Railforged : DLC.None;
                // A dialogue is listed only if it is not yet completed and its conditions pass
                // with priorityOnly false; the same type-to-DLC rule as above picks which
                // completion record is checked.
                if (!printedData.Contains(dialogue) &&
                    !saveManager.GetMetagameSave().IsDialogueCompleted(dialogue.GetID(), dlc) &&
                    dialogue.DoesMeetConditions(saveManager, priorityOnly:false, dlc))
                {
                    printedData.Add(dialogue);
                    // Dialogues of any type other than Clan are tagged " (priority)".
                    Log.Info(LogGroups.Tools, dialogue.name + (dialogue.GetDialogueType() == DialogueData.DialogueType.Clan ? "" : " (priority)"));
                }
            }
        }
        LogSuccess($"Logged available dialogues: {printedData.Count}");
    }

    [CheatCommand("PrintCompletedDialogues", "Logs a list of all the dialogues that have been completed (seen) by the player.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_PrintCompletedDialogues(string dlcName = "None")
    {
        // Parsing ignores case; an unrecognized name leaves dlc at the enum's default value and
        // logs no error.
        Enum.TryParse(dlcName, true, out DLC dlc);

        foreach (var dialogueId in saveManager.GetMetagameSave().GetCompletedDialogues(dlc))
        {
            // Ids with no matching dialogue data are still listed, prefixed with "Didn't find".
            var dialogue = saveManager.GetAllGameData().FindDialogueData(dialogueId);
            Log.Info(LogGroups.Tools, dialogue != null ? dialogue.name : "Didn't find: " + dialogueId);
        }
        // The total is read from the save again rather than counted in the loop.
        LogSuccess($"Logged completed dialogues: {saveManager.GetMetagameSave().GetCompletedDialogues(dlc).Count}");
    }

    [CheatCommand("RollDialogues", "Re-rolls the dialogues the way it does at run end.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_RollDialogues(string dlcName = "None")
    {
        // Same case-insensitive DLC parse as the other dialogue commands.
        Enum.TryParse(dlcName, true, out DLC dlc);
        saveManager.RollCharacterDialogue(dlc);
        LogSuccess("Re-rolled character dialogue");
    }

    [CheatCommand("ClearStoryProgression", "Sets the story progression back to the start.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_ClearStoryProgression(int numRemaining = 0, string dlcName = "None")
    {
        Enum.TryParse(dlcName, true, out DLC dlc);
        // Progression is reset first, then completion flags are cleared for the chosen DLC's story
        // dialogues after the first numRemaining entries; with 5 entries and numRemaining 2,
        // entries 3 to 5 are cleared while 1 and 2 stay completed.
        saveManager.GetMetagameSave().ClearStoryProgression();
        foreach (var storyProgressionData in saveManager.GetAllGameData().GetDialogueCollectionData().GetStoryProgressionDatas(dlc).Skip(numRemaining))
        {
            // Story entries without a dialogue have no completion flag to clear.
            if (storyProgressionData.GetDialogue().IsNotNull())
            {
                saveManager.GetMetagameSave().ClearDialogueCompleted(storyProgressionData.GetDialogue().GetID(), dlc);
            }
        }
        LogSuccess("Cleared story progression");
    }

    [CheatCommand("CompleteAllStoryProgression", "Completes all the story.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_CompleteAllStoryProgression()
    {
        var baseGameStarts = saveManager.GetAllGameData().GetDialogueCollectionData().GetStoryProgressionDatas(DLC.None);
        // Advances one step at a time until the counter equals the number of story entries, e.g.
        // from 2 of 6 it advances four times; a counter already at or past the count is left
        // alone.
        while (saveManager.GetMetagameSave().GetStoryProgression(DLC.None) < baseGameStarts.Count)
        {
            saveManager.GetMetagameSave().AdvanceStoryProgression(DLC.None);
        }

        var railforgedStarts = saveManager.GetAllGameData().GetDialogueCollectionData().GetStoryProgressionDatas(DLC.Railforged);
        while (saveManager.GetMetagameSave().GetStoryProgression(DLC.Railforged) < railforgedStarts.Count)
        {
            saveManager.GetMetagameSave().AdvanceStoryProgression(DLC.Railforged);
        }

        // Every story dialogue of both DLCs is then marked completed.
        foreach (var storyProgressionData in baseGameStarts)
        {
            if (storyProgressionData.GetDialogue().IsNotNull())
            {
                saveManager.GetMetagameSave().SetDialogueCompleted(storyProgressionData.GetDialogue().GetID(), DLC.None);
            }
        }
        foreach (var storyProgressionData in railforgedStarts)
        {
            if (storyProgressionData.GetDialogue().IsNotNull())
            {
                saveManager.GetMetagameSave().SetDialogueCompleted(storyProgressionData.GetDialogue().GetID(), DLC.Railforged);
            }
        }
        
        // Then every story entry's reward is granted, in list order, base game first and
        // Railforged after.
        foreach (var storyProgressionData in saveManager.GetAllGameData().GetDialogueCollectionData().GetStoryProgressionDatas(DLC.None))
        {
            saveManager.GiveStoryProgressionReward(storyProgressionData.GetReward());
        }
        foreach (var storyProgressionData in saveManager.GetAllGameData().GetDialogueCollectionData().GetStoryProgressionDatas(DLC.Railforged))
        {
            saveManager.GiveStoryProgressionReward(storyProgressionData.GetReward());
        }

        LogSuccess("Complete story progression");
    }

    [CheatCommand("ResetSave", "Deletes all save progress.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_ResetSave()
    {
        // The callback resets platform activities when the platform services implement
        // IActivityState, then shows the intro start screen.
        saveManager.StartResetAll(false,
            () =>
            {
                var activityState = AppManager.PlatformServices as IActivityState;
                if (activityState != null)
                {
                    activityState.TriggerResetAllActivities();
                }
                screenManager.ShowScreen(ScreenName.IntroStart);
            });
        LogSuccess("Save reset");
    }

    [CheatCommand("AdvanceStoryProgression", "Advances to the next story dialogue without the criteria being met.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_AdvanceStoryProgression(string dlcName = "None")
    {
        Enum.TryParse(dlcName, true, out DLC dlc);
        // The counter doubles as the index of the next story entry: at 3 of 10, entry 3 is applied
        // and the counter moves to 4; at 10 of 10 nothing changes.
        var totalStoryProgressions = saveManager.GetAllGameData().GetDialogueCollectionData().GetStoryProgressionDatas(dlc).Count;
        var progression = saveManager.GetMetagameSave().GetStoryProgression(dlc);
        if (progression >= totalStoryProgressions)
        {
            LogSuccess("Already at end of story progression");
            return;
        }

        var storyProgression = saveManager.GetAllGameData().GetDialogueCollectionData().GetStoryProgressionDatas(dlc)[progression];
        // Advances without checking the entry's criteria, then marks its dialogue completed and
        // grants its reward.
        saveManager.GetMetagameSave().AdvanceStoryProgression(dlc);

        if (storyProgression.GetDialogue().IsNotNull())
        {
            saveManager.GetMetagameSave().SetDialogueCompleted(storyProgression.GetDialogue().GetID(), dlc);
        }
        saveManager.GiveStoryProgressionReward(storyProgression.GetReward());

        LogSuccess($"Advanced story progression from {progression} to {saveManager.GetMetagameSave().GetStoryProgression(dlc)}");
    }

    [CheatCommand("UnlockAll", "Unlock all clans, challenges, pyre hearts, train cosmetics, and card frames.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_UnlockAll()
    {
        // Runs the single-purpose unlock commands in order and ends by completing all story
        // progression, so each command's own signals and logs still fire.
        Command_UnlockAllClasses();
        Command_UnlockAllChallenges();
        Command_UnlockAllPyreHearts();
        Command_UnlockAllRoomCosmetics();
        Command_UnlockAllCardFrames();
        Command_UnlockAllFeatures();
        Command_CompleteAllStoryProgression();
    }

    [CheatCommand("UnlockAllClasses", "Unlock all classes.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_UnlockAllClasses()
    {
        // UnlockNewClasses takes this same path with onlyCrew true.
        UnlockAllClasses(onlyCrew:false);
    }

    [CheatCommand("UnlockNewClasses", "Unlock the MT2 classes.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_UnlockNewClasses()
    {
        UnlockAllClasses(onlyCrew:true);
    }

    private static void UnlockAllClasses(bool onlyCrew)
    {
        // After the save change, an unlock signal goes out for every class the metagame now
        // reports unlocked, including ones unlocked before; nothing is dispatched if
        // unlockClassSignal is null.
        saveManager.GetMetagameSave().Cheat_UnlockAllClasses(saveManager, onlyCrew);
        foreach (var classData in saveManager.GetBalanceData().GetClassDatas())
        {
            if (saveManager.IsClassUnlockedInMetagame(classData, skipClassUnlockedCheck:false))
            {
                saveManager.unlockClassSignal?.Dispatch(classData);
            }
        }
    }

    [CheatCommand("SetClanLevel", "Unlocks the clan and sets its level.", CheatCommandFlag.DontSaveToReplay)]
    private static void SetClanLevel(string clanName, int level)
    {
        // Nothing changes when the search does not succeed.
        if (TrySearchForGameData(clanName, out ClassData classData, logError: true, "clans"))
        {
            saveManager.GetMetagameSave().Cheat_UnlockClass(saveManager, classData, level);
        }
    }

    [CheatCommand("UnlockCovenant", "Unlock a covenant level.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_UnlockCovenant(int level = MetagameSaveData.MAX_ASCENSION_LEVEL)
    {
        saveManager.GetMetagameSave().Cheat_SetMaxAscension(level);
    }

    [CheatCommand("WinWithAllClassCombos", "Win with all class combos.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_WinWithAllClassCombos()
    {
        saveManager.GetMetagameSave().Cheat_WinWithAllClassCombos(saveManager.GetBalanceData().GetClassDatas());
    }

    [CheatCommand("UnlockAllChallenges", "Unlock all challenges.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_UnlockAllChallenges()
    {
        saveManager.GetMetagameSave().Cheat_UnlockAllChallenges(saveManager);
        // Union merges the base and echo challenge lists without duplicates, so each challenge
        // gets one unlock signal.
        foreach (var challengeData in saveManager.GetBalanceData().GetSpChallenges().Union(saveManager.GetBalanceData().GetSpChallengesEchoes()))
        {
            saveManager.unlockChallengeSignal?.Dispatch(challengeData);
        }
    }

    [CheatCommand("LockAllChallenges", "Lock all challenges.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_LockAllChallenges()
    {
        saveManager.GetMetagameSave().Cheat_LockAllChallenges();
        // Same merged list as the unlock command, dispatching lock signals instead.
        foreach (var challengeData in saveManager.GetBalanceData().GetSpChallenges().Union(saveManager.GetBalanceData().GetSpChallengesEchoes()))
        {
            saveManager.lockChallengeSignal?.Dispatch(challengeData);
        }
    }

    [CheatCommand("UnlockChallengeByName", "Unlock challenge by name.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_UnlockChallengeByName(string challengeNameToUnlock)
    {
        saveManager.GetMetagameSave().Cheat_UnlockChallengeByName(saveManager, challengeNameToUnlock);
    }

    [CheatCommand("LockChallengeByName", "Lock challenge by name.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_LockChallengeByName(string challengeNameToUnlock)
    {
        saveManager.GetMetagameSave().Cheat_LockChallengeByName(saveManager, challengeNameToUnlock);
    }

    [CheatCommand("UnlockAllFeatures", "Unlock the features: SP Challenges, Challenge Runs, True Final Boss, Original Clans", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_UnlockAllFeatures()
    {
        saveManager.GetMetagameSave().Cheat_UnlockAllFeatures();
    }

    [CheatCommand("LockAllFeatures", "Lock the features: SP Challenges, Challenge Runs, True Final Boss, Original Clans", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_LockAllFeatures()
    {
        saveManager.GetMetagameSave().Cheat_LockAllFeatures();
    }

    [CheatCommand("UnlockFeature", "Unlock a feature from ListFeatures", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_UnlockFeature(string feature)
    {
        // Unlike the DLC arguments, feature names are matched case-sensitively; an unknown name
        // logs an error and changes nothing.
        if (!Enum.TryParse(feature, out MetagameSaveData.UnlockedFeature unlockedFeature))
        {
            LogError($"Unknown feature: {feature}");
            return;
        }

        saveManager.GetMetagameSave().UnlockFeature(unlockedFeature);
        LogSuccess($"Feature unlocked: {feature}");
    }

    [CheatCommand("LockFeature", "Lock a feature from ListFeatures", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_LockFeature(string feature)
    {
        // Same case-sensitive parse as UnlockFeature.
        if (!Enum.TryParse(feature, out MetagameSaveData.UnlockedFeature unlockedFeature))
        {
            LogError($"Unknown feature: {feature}");
            return;
        }

        saveManager.GetMetagameSave().Cheat_LockFeature(unlockedFeature);
        LogSuccess($"Feature locked: {feature}");
    }

    [CheatCommand("ListFeatures", "List the unlocks that are 'features'", CheatCommandFlag.DontSaveToReplay)]
    public static void Command_ListFeatures()
    {
        // Only these three features are reported, each with its current unlocked state.
        PrintFeature(MetagameSaveData.UnlockedFeature.SpChallenges);
        PrintFeature(MetagameSaveData.UnlockedFeature.TrueFinalBoss);
        PrintFeature(MetagameSaveData.UnlockedFeature.Crew);
    }

    private static void PrintFeature(MetagameSaveData.UnlockedFeature feature)
    {
        LogSuccess($"{feature}: {saveManager.GetMetagameSave().IsFeatureUnlocked(feature)}", log: true);
    }

    [CheatCommand("ListClanLevels", "List the metagame level of each clan", CheatCommandFlag.DontSaveToReplay)]
    public static void Command_ListClanLevels()
    {
        foreach (var classData in saveManager.GetBalanceData().GetClassDatas())
        {
            // Locked clans print "Locked" in place of a level.
            if (saveManager.IsClassUnlockedInMetagame(classData, skipClassUnlockedCheck:false))
            {
                LogSuccess($"{classData.GetTitle()}: {saveManager.GetClassLevelInMetagame(classData.GetID())}", log: true);
            }
            else
            {
                LogSuccess($"{classData.GetTitle()}: Locked", log: true);
            }
        }
    }

    [CheatCommand("ListRunClanLevels", "List the level of each clan in the starting conditions of this run", CheatCommandFlag.DontSaveToReplay)]
    public static void Command_ListRunClanLevels()
    {
        // Levels are read from the current run, so outside active gameplay the command logs an
        // error and stops.
        if (!saveManager.IsInActiveGameplay())
        {
            LogError("Must be in a run.");
            return;
        }

        foreach (var classData in saveManager.GetBalanceData().GetClassDatas())
        {
            if (saveManager.IsClassUnlockedInRun(classData))
            {
                LogSuccess($"{classData.GetTitle()}: {saveManager.GetClassLevelInRun(classData.GetID())}", log: true);
            }
            else
            {
                // Locked clans still show their run level, in parentheses.
                LogSuccess($"{classData.GetTitle()}: Locked ({saveManager.GetClassLevelInRun(classData.GetID())})", log: true);
            }
        }
        // The TFB flag is read from a copy of the starting conditions' unlock info.
        var unlockingConditions = saveManager.GetStartingConditions().GetUnlockInfoCopy();
        LogSuccess($"TFB unlocked: {unlockingConditions.tfb}", log: true);
    }

    [CheatCommand("UnlockAllCardFrames", "Unlock all card frames.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_UnlockAllCardFrames()
    {
        // Enum.GetValues covers every defined frame type, so added values are unlocked without
        // changing this loop.
        foreach (MasteryFrameType value in Enum.GetValues(typeof(MasteryFrameType)))
        {
            saveManager.GetMetagameSave().UnlockMasteryFrameType(value);
        }
    }

    [CheatCommand("EncounterAllEnemies", "Discover all enemies.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_DiscoverAllEnemies()
    {
        foreach (var enemyCharacterData in saveManager.GetAllGameData().CollectAllAccessibleEnemyCharacterDatas())
        {
            saveManager.GetMetagameSave().MarkCharacterDiscovered(enemyCharacterData);
        }

        LogSuccess("Marked all enemies as encountered.");
    }

    [CheatCommand("EncounterEnemy", "Discover enemy.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_DiscoverEnemy(string searchTerm)
    {
        List<CharacterData> matchingCharacterDatas = new List<CharacterData>();
        foreach (var enemyCharacterData in saveManager.GetAllGameData().CollectAllAccessibleEnemyCharacterDatas())
        {
            // Matches case-insensitively against either the asset name or the English display
            // name, so a partial term can hit several enemies.
            if (enemyCharacterData.name.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) || enemyCharacterData.Cheat_GetNameEnglish().Contains(searchTerm, StringComparison.OrdinalIgnoreCase))
            {
                matchingCharacterDatas.Add(enemyCharacterData);
            }
        }

        // Exactly one match is marked discovered; several matches are only listed so the term can
        // be narrowed, and no match logs an error.
        if (matchingCharacterDatas.Count == 0)
        {
            LogError($"Could not find a character with the specified name: {searchTerm}");
        }
        else if (matchingCharacterDatas.Count == 1)
        {
            LogSuccess($"Found character {matchingCharacterDatas[0].Cheat_GetNameEnglish()} ({matchingCharacterDatas[0].name}). Marking it as discovered.");
            saveManager.GetMetagameSave().MarkCharacterDiscovered(matchingCharacterDatas[0]);
        }
        else
        {
            LogError($"Found multiple characters that match the search term {searchTerm}:");
            foreach (var characterData in matchingCharacterDatas)
            {
                LogError($"{characterData.Cheat_GetNameEnglish()} ({characterData.name})");
            }
        }
    }

    [CheatCommand("ListEnemies", "List all enemies.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_ListAllEnemies()
    {
        foreach (var enemyCharacterData in saveManager.GetAllGameData().CollectAllAccessibleEnemyCharacterDatas())
        {
            // Prints the English name and then the asset name, the two forms EncounterEnemy
            // searches.
            LogDebug(enemyCharacterData.Cheat_GetNameEnglish() + " (" + enemyCharacterData.name + ")");
        }
    }

    [CheatCommand("ClearAllEncounteredEnemies", "Clear all discovered enemies.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_ClearAllDiscoveredEnemies()
    {
        saveManager.GetMetagameSave().Cheat_ClearAllDiscoveredCharacters();
        LogSuccess("Cleared all encountered enemies.");
    }

    [CheatCommand("SeeAllOneTimeMessages", "See all one-time messages", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_SeeAllOneTimeMessages()
    {
        foreach (OneTimeMessage enumValue in Enum.GetValues(typeof(OneTimeMessage)))
        {
            // Every defined message except NONE is marked complete.
            if (enumValue != OneTimeMessage.NONE)
            {
                saveManager.GetMetagameSave().MarkOneTimeMessageComplete(enumValue);
            }
        }
    }

    [CheatCommand("UnseeAllOneTimeMessages", "Unsee all one-time messages", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_UnseeAllOneTimeMessages()
    {
        foreach (OneTimeMessage enumValue in Enum.GetValues(typeof(OneTimeMessage)))
        {
            // Mirror of SeeAllOneTimeMessages, marking each message incomplete.
            if (enumValue != OneTimeMessage.NONE)
            {
                saveManager.GetMetagameSave().MarkOneTimeMessageIncomplete(enumValue);
            }
        }
    }

    /// <summary>
    /// WinRun, GameOver, EndBattle, UpgradeCard and the map commands are the ones here without the
    /// DontSaveToReplay flag.
    /// </summary>
    [CheatCommand("WinRun", "Win the current run.")]
    private static void Command_WinRun()
    {
        saveManager.Cheat_WinRun(true);
    }

    [CheatCommand("CompleteFTUE", "Complete the First Time User Experience.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_CompleteFTUE()
    {
        saveManager.GetMetagameSave().SetHasSeenFtueScenario();
    }

    [CheatCommand("ResetStory", "Reset the story state.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_ResetStory()
    {
        // Needs the gameplay screen active; otherwise only an error is logged.
        if (!screenManager.IsGameplayScreenActive())
        {
            LogError("Must have an active save");
            return;
        }

        saveManager.Cheat_ResetStory();
    }

    [CheatCommand("GameOver", "End the current run - go to 'Game Over' with a loss.")]
    private static void Command_GameOver()
    {
        saveManager.Cheat_GameOver();
    }

    [CheatCommand("DeleteLocalRunHistory", "Delete run history on the local file system.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_DeleteLocalRunHistory()
    {
        saveManager.Cheat_DeleteLocalRunHistory();
    }

    [CheatCommand("BundledAssetsReport", "Prints a report to the log of the state of AssetLoadingManager.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_BundledAssetsReport()
    {
        saveManager.Cheat_BundledAssetsReport();
    }

    [CheatCommand("EndBattle", "End the current battle.")]
    private static void Command_EndBattle()
    {
        // IsBusy stays set until Cheat_EndBattle invokes the callback; the coroutine runs on
        // saveManager.
        IsBusy = true;
        saveManager.StartCoroutine(saveManager.Cheat_EndBattle(()=>{IsBusy = false;}));
    }

    [CheatCommand("MasterAllCards", "Add mastery for all accessible cards", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_MasterAllCards()
    {
        foreach (var cardData in allGameData.CollectAllAccessibleCardDatas())
        {
            // A fresh CardState is built for each accessible card and recorded as a win for
            // mastery tracking.
            saveManager.GetMetagameSave().TrackCardWinMastery(new CardState(cardData, saveManager, true), allGameData);
        }
    }

    [CheatCommand("ListCardUpgrades", "List card upgrades", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_ListCardUpgrades()
    {
        foreach (var enhancerData in saveManager.GetAllGameData().GetAllEnhancerData())
        {
            LogDebug(enhancerData.Cheat_GetNameEnglish() + " (" + enhancerData.name + ")");
        }
    }

    [CheatCommand("UpgradeCard", "Upgrade a card")]
    private static void Command_UpgradeCard(string enhancerName)
    {
        // Requires the gameplay screen; the enhancer is then found by name, its reward flow
        // started as a coroutine on saveManager, and the console closed.
        if (!screenManager.IsGameplayScreenActive())
        {
            LogError("Must have an active save");
            return;
        }
        if (!TrySearchForGameData(enhancerName, out EnhancerData enhancerData, logError: true, "enhancers"))
        {
            return;
        }
        saveManager.StartCoroutine(UpgradeCardCoroutine(enhancerData));
        SickDev.CommandSystem.DevConsole.singleton.Close();
    }

    static IEnumerator UpgradeCardCoroutine(EnhancerData enhancerData)
    {
        // Both flags stay set from before the reward is granted until, after a one-second pause,
        // the deck screen is no longer active.
        IsBusy = true;
        IsWaitingForPlayerInput = true;
        // The reward data is created at runtime as a ScriptableObject instance wrapping the chosen
        // enhancer.
        var enhancerRewardData = ScriptableObject.CreateInstance<EnhancerRewardData>();
        enhancerRewardData.SetEnhancerData(enhancerData);
        enhancerRewardData.GrantReward(new GrantableRewardData.GrantParams(){systemManagers = allGameManagers.GetSystemManagers(), coreGameManagers = allGameManagers.GetGameRunManagers()});
        yield return new WaitForSeconds(1);
        yield return new WaitUntil(()=>
        {
            return !allGameManagers.GetScreenManager().GetScreenActive(ScreenName.Deck);
        });
        IsWaitingForPlayerInput = false;
        IsBusy = false;
    }

    [CheatCommand("UnMasterAllCards", "Remove mastery from all cards", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_UnMasterAllCards()
    {
        saveManager.GetMetagameSave().Cheat_ClearAllCardMastery();
    }

    [CheatCommand("DiscoverAll", "Discover all champion upgrades, relics, cards, and enemies.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_DiscoverAll()
    {
        var classDatas = saveManager.GetBalanceData().GetClassDatas();
        foreach (var classData in classDatas)
        {
            // Indexes 0 and 1 are the two upgrade trees queried for each class; every card upgrade
            // in them is marked discovered.
            for (int i = 0; i < 2; i++)
            {
                foreach (var cardUpgradeTree in classData.GetUpgradeTree(i).GetUpgradeTrees())
                {
                    foreach (var cardUpgradeData in cardUpgradeTree.GetCardUpgrades())
                    {
                        saveManager.GetMetagameSave().MarkChampionUpgradeDiscovered(cardUpgradeData);
                    }
                }
            }
        }

        // Then relics, cards by id, and enemies are marked discovered, each from the accessible
        // lists in all game data.
        var relicDatas = saveManager.GetAllGameData().CollectAllAccessibleRelicDatas(saveManager);
        foreach (var relicData in relicDatas)
        {
            saveManager.GetMetagameSave().MarkRelicDiscovered(relicData);
        }

        var cardDatas = allGameData.CollectAllAccessibleCardDatas();
        foreach (var cardData in cardDatas)
        {
            saveManager.GetMetagameSave().MarkCardDiscovered(cardData.GetID());
        }

        var characterDatas = saveManager.GetAllGameData().CollectAllAccessibleEnemyCharacterDatas();
        foreach (var characterData in characterDatas)
        {
            saveManager.GetMetagameSave().MarkCharacterDiscovered(characterData);
        }
    }

    [CheatCommand("NextNode", "Go to the next node in the map.")]
    private static void Command_NextNode()
    {
        // The map navigation commands all forward their own name unchanged to
        // ExecuteRegisteredCommand.
        ExecuteRegisteredCommand("NextNode");
    }

    [CheatCommand("PreviousNode", "Go to the previous node in the map.")]
    private static void Command_PreviousNode()
    {
        ExecuteRegisteredCommand("PreviousNode");
    }

    [CheatCommand("FinalNode", "Go to the final node in the map.")]
    private static void Command_FinalNode()
    {
        ExecuteRegisteredCommand("FinalNode");
    }

    [CheatCommand("SkipToTFB", "Go to the TFB fight.")]
    private static void Command_JumpToTFB()
    {
        ExecuteRegisteredCommand("SkipToTFB");
    }

    [CheatCommand("SkipToLifemother", "Go to the Lifemother fight.")]
    private static void Command_JumpToLifemother()
    {
        ExecuteRegisteredCommand("SkipToLifemother");
    }

    [CheatCommand("ResetNode", "Reset the state of the POIs on this node.")]
    private static void Command_ResetNode()
    {
        ExecuteRegisteredCommand("ResetNode");
    }

    [CheatCommand("ChangeSides", "Go to the other path in this node.")]
    private static void Command_ChangeSides()
    {
        ExecuteRegisteredCommand("ChangeSides");
    }

    [CheatCommand("Man", "Look up information about other commands by typing <b>man {command}</b>", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_Manual(string command = "")
    {
        // An empty string is the default command text.
        InnerManual(command, false);
    }

    /// <summary>
    /// Looks the name up in ManualEntries and calls InnerManual with that entry's alias and true,
    /// where Man passes the raw text with false.
    /// </summary>
    private static void ForceManual(string name) => InnerManual(ManualEntries[name].alias, true);
}
