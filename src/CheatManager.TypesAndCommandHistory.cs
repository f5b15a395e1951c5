/*
 * Holds the shared types and bookkeeping for the static CheatManager class. These are a method
 * attribute that tags cheat commands with a name, description and flags, the constant command
 * strings, private records for manual entries and debug windows, and a serializable bundle of
 * starting conditions, replay and save data. The console's command history is kept in a text file:
 * ReadCommandHistoryFile loads it into the dev console history, and AddCommandToHistoryFile marks
 * the save as cheated before rewriting it. ReplayRecordCheatCommand adds commands to the replay
 * once the game leaves its initial sequence. Coroutines at the end run one step at a time, gated
 * on the shared IsBusy flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LansaLix;
using LansaLix.Loading;
using LansaLix.Logging;
using SickDev.CommandSystem;
using SickDev.DevConsole;
using UnityEngine;

public static partial class CheatManager
{
    /// <summary>
    /// AttributeUsage limits this attribute to methods; its name, description and flags are set
    /// once in the constructor and exposed read-only.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CheatCommandAttribute : Attribute
    {
        public string Name { get; }
        public string Description { get; }
        public CheatCommandFlag Flags { get; }

        /// <summary>
        /// Flags defaults to None, so a command declared without it does not carry
        /// DontSaveToReplay.
        /// </summary>
        public CheatCommandAttribute(string name, string description, CheatCommandFlag flags = CheatCommandFlag.None)
        {
            this.Name = name;
            this.Description = description;
            this.Flags = flags;
        }
    }
    
    /// <summary>
    /// Marked as Flags so options combine bitwise; DontSaveToReplay is bit 0 (value 1), and
    /// ReplayRecordCheatCommand tests it with HasFlag.
    /// </summary>
    [Flags]
    public enum CheatCommandFlag
    {
        None = 0,
        DontSaveToReplay = 1 << 0,
    }
    
    public enum CheatTestResult
    {
        Pass,
        UnitNotFound,
        UnitMarkerParseError,
        StatusEffectNotFound,
        Fail
    }

    /// <summary>
    /// These are the command texts. For some fields the value is not the field name:
    /// DiscoverAllEnemies holds "EncounterAllEnemies" and JumpToTFB holds "SkipToTFB". Code should
    /// use the field rather than retype the string.
    /// </summary>
    public static class CommandName
    {
        public const string SpawnSpamFriendlies= "SpawnSpamFriendlies";
        public const string SpawnSpamEnemies = "SpawnSpamEnemies";
        public const string ToggleTrainChasis = "ToggleTrainChasis";
        public const string ToggleTrainChasisParticles = "ToggleTrainChasisParticles";
        public const string ToggleBackground = "ToggleBackground";
        public const string ToggleTrainRoomBackground = "ToggleTrainRoomBackground";
        public const string ToggleTrainRoomParticles = "ToggleTrainRoomParticles";
        public const string EnableAllGraphicsSettings = "EnableAllGraphicsSettings";
        public const string DisableAllGraphicsSettings = "DisableAllGraphicsSettings";
        public const string MSAA = "MSAA";
        public const string AmbientOcclusion = "AmbientOcclusion";
        public const string MotionBlur = "MotionBlur";
        public const string Bloom = "Bloom";
        public const string FastBloom = "FastBloom";
        public const string LightsCastShadows = "LightsCastShadows";
        public const string IceRefraction = "IceRefraction";
        
        // world
        public const string NextNode = "NextNode";
        public const string PreviousNode = "PreviousNode";
        public const string FinalNode = "FinalNode";
        public const string ResetNode = "ResetNode";
        public const string ChangeSides = "ChangeSides";

        // metagame
        public const string UnlockAllClasses = "UnlockAllClasses";
        public const string UnlockAllChallenges = "UnlockAllChallenges";
        public const string LockAllChallenges = "LockAllChallenges";
        public const string UnlockChallengeByName = "UnlockChallengeByName";
        public const string LockChallengeByName = "LockChallengeByName";
        public const string DiscoverAll = "DiscoverAll";
        public const string ListCardUpgrades = "ListCardUpgrades";
        public const string UpgradeCard = "UpgradeCard";
        public const string MasterAllCards = "MasterAllCards";
        public const string WinWithAllClassCombos = "WinWithAllClassCombos";
        public const string DeleteLocalRunHistory = "DeleteLocalRunHistory";
        public const string UnlockAllCardFrames = "UnlockAllCardFrames";
        public const string SeeAllOneTimeMessages = "SeeAllOneTimeMessages";
        public const string UnseeAllOneTimeMessages = "UnseeAllOneTimeMessages";
        public const string DiscoverAllEnemies = "EncounterAllEnemies";
        public const string DiscoverEnemy = "EncounterEnemy";
        public const string ListAllEnemies = "ListEnemies";
        public const string ListAllEvents = "ListEvents";
        public const string ClearAllDiscoveredEnemies = "ClearAllEncounteredEnemies";

        
        // run
        public const string WinRun = "WinRun";
        public const string GameOver = "GameOver";
        public const string PyreHP = "PyreHP";
        public const string PyreMaxHP = "PyreMaxHP";
        public const string Gold = "Gold";
        public const string XP = "XP";
        public const string ClassLevel = "ClassLevel";

        // battle
        public const string EndBattle = "EndBattle";
        public const string GetAllEquipment = "GetAllEquipment";
        public const string GetRandomArtifact = "GetRandomArtifact";
        public const string GetRandomCard = "GetRandomCard";
        public const string DrawCards = "DrawCards";
        public const string GodEmber = "GodEmber";
        public const string Ember = "Ember";
        public const string GodMonsters = "GodMonsters";
        public const string GodEnemies = "GodEnemies";
        public const string GodPyre = "GodPyre";
        public const string DiscardAll = "DiscardAll";
        public const string ClearAllAbilityCooldowns = "ClearAllAbilityCooldowns";


        // global
        public const string UnlockAll = "UnlockAll";

        public const string UnlockAllPyreHearts = "UnlockAllPyreHearts";
        public const string UnlockAllTrainCosmetics = "UnlockAllTrainCosmetics";
        public const string UnlockAllRoomCosmetics = "UnlockAllRoomCosmetics";
        
        public const string CompleteAllStoryProgression = "CompleteAllStoryProgression";
        public const string ResetSave = "ResetSave";
        public const string Exception = "Exception";
        public const string Warning = "Warning";
        public const string Feedback = "Feedback";
        public const string LoadAll = "LoadAll";
        public const string ShowBundles = "ShowBundles";
        public const string JumpToTFB = "SkipToTFB";
        public const string SoulSaviorWinRegion = "SoulSaviorWinRegion";
        public const string SelectSoul = "SelectSoul";
        public const string DeselectSoul = "DeselectSoul";
        public const string AttachSoul = "AttachSoul";
        public const string ListSouls = "ListSouls";
        
        public const string ListRegionMutators = "ListRegionMutators";
        public const string ListRegionRewards = "ListRegionRewards";
        
        public const string SetSoulSaviorNumBattlesCompleted = "SetSoulSaviorNumBattlesCompleted";
        public const string SoulSaviorUpgradeAllMajorNodes = "SoulSaviorUpgradeAllMajorNodes";
        public const string JumpToLifemother = "SkipToLifemother";
    }

    private enum SoakType
    {
        None,
        BattleInOut,
        BattleIntroToBattle,
    }

    private enum InputSign
    {
        Neutral,
        Positive,
        Negative
    }

    /// <summary>
    /// Pairs a command alias with its description, flags and the console Command object; the
    /// readonly fields cannot change after construction. Instances are kept in ManualEntries, keyed
    /// by string.
    /// </summary>
    private sealed class ManualEntry
    {
        public readonly string alias;
        public readonly string description;
        public readonly CheatCommandFlag flags;
        public readonly Command command; 

        public ManualEntry( string alias, string description, CheatCommandFlag flags, Command command)
        {
            this.alias = alias;
            this.description = description;
            this.flags = flags;
            this.command = command;
        }
    }

    /// <summary>
    /// Serializable lets Unity's serializer write this bundle. Replay and fullSaveData start as a
    /// new ReplayData and an empty string, so a fresh instance has no null members in those two
    /// fields.
    /// </summary>
    [Serializable]
    public sealed class StartingConditionsDebugFile
    {
        public StartingConditions startingConditions;
        public BuildVersion buildVersion;
        public RunType runType;
        public string sharecode;
        public ReplayData replay = new ReplayData();
        public string fullSaveData = "";
    }
    
    /// <summary>
    /// In the Initial sequence nothing is recorded. Later in the game, a command whose flags
    /// include DontSaveToReplay returns early; any other command is wrapped, as given, in a
    /// ReplayEntryCheatCommand and handed to the replay manager.
    /// </summary>
    private static void ReplayRecordCheatCommand( string command )
    {
        // Cheat commands can change the savedata payload, and we don't want to allow that after a run has started. We can allow it in the metagame since that payload doesn't get used in runs
        if (saveManager.GetGameSequence() != SaveData.GameSequence.Initial)
        {
            // skip this cheat in replays if the attribute has the DontSaveToReplay option
            if (GetCommandFlags( command ).HasFlag( CheatCommandFlag.DontSaveToReplay ))
                return;
            allGameManagers.GetReplayManager().RecordEntry(new ReplayEntryCheatCommand( command ));
        }
    }

    /// <summary>
    /// Read and write both build the path here, so they always use the same file under
    /// Application.persistentDataPath.
    /// </summary>
    private static string GetCommandHistoryFilePath()
    {
        return Path.Combine( Application.persistentDataPath, "DebugConsoleHistory.txt" );
    }

    /// <summary>
    /// If the read throws, for example because the file does not exist yet, the message is logged
    /// at Info level and lines stays empty. In that case the history gets only the trailing blank
    /// entry. Lines are added in file order.
    /// </summary>
    private static void ReadCommandHistoryFile()
    {
        var lines = Array.Empty<string>();
        try
        {
            lines = File.ReadAllLines( GetCommandHistoryFilePath() );
        }
        catch( Exception e)
        {
            Log.Info(LogGroups.Engine, "Debug console history file failed to read: " + e.Message );
        }

        foreach(var line in lines)
        {
            DevConsole.singleton.history.Add( line );
        }

        // always add an empty so that if you repeatedly press "up" in the command window it won't get stuck on your last command entered
        DevConsole.singleton.history.Add( string.Empty );
    }
    
    /// <summary>
    /// Rebuilds the whole file each call: the recent commands from the console history, limited by
    /// MaxNumCommandHistoryFileLines, are followed by additionalCommand as the final line.
    /// File.WriteAllLines then overwrites the old contents. Any exception is logged at Info level
    /// and swallowed, so a failed write never reaches the caller.
    /// </summary>
    private static void WriteCommandHistoryFile( string additionalCommand )
    {
        try
        {
            IEnumerable<string> commands = DevConsole.singleton.history.GetMostRecentCommands( MaxNumCommandHistoryFileLines );
            commands = commands.Concat( new[] { additionalCommand } );
            File.WriteAllLines( GetCommandHistoryFilePath(), commands );
        }
        catch( Exception e )
        {
            Log.Info(LogGroups.Engine, "Debug console history file failed to write: " + e.Message );
        }
    }

    /// <summary>
    /// The flag is set before the write, so the save is marked as having used a dev cheat even when
    /// writing the history file fails.
    /// </summary>
    private static void AddCommandToHistoryFile(string command)
    {
        SaveManager.WasDevCheatUsed = true;
        WriteCommandHistoryFile( command );
    }

    /// <summary>
    /// Shared entry options that colour success messages green in the console.
    /// </summary>
    private static readonly EntryOptions EntryOptionSuccess = new EntryOptions
    {
        color = Color.green
    };

    private static Coroutine chatterCoroutine = null;

    /// <summary>
    /// ManualEntries maps an alias to its ManualEntry; RegisteredCommandActions maps a name to a
    /// parameterless Action.
    /// </summary>
    private static readonly Dictionary< string, ManualEntry > ManualEntries = new Dictionary< string, ManualEntry >();
    private static readonly Dictionary< string, Action> RegisteredCommandActions = new Dictionary<string, Action>();

    private static bool isInitialized = false;
    
    static List<CheatManager.WindowDefinition> cachedWindows = new List<CheatManager.WindowDefinition>();

    static LastTimingInformation lastTimingInformation = new LastTimingInformation();

    /// <summary>
    /// Fields line up with what GUI.Window needs: a rect, a title and a GUI.WindowFunction to draw
    /// its contents. The enabled flag and the command string are kept alongside them.
    /// </summary>
    private sealed class WindowDefinition
    {
        public bool enabled;
        public Rect rect;
        public string title;
        public string command;
        public GUI.WindowFunction function;
    }

    /// <summary>
    /// The strings start empty rather than null, so they can be read before any timing has been
    /// stored.
    /// </summary>
    private sealed class LastTimingInformation
    {
        public string timingName = string.Empty;
        public string dateString = string.Empty;
        public SaveManager.GameSpeed activeGameSpeed;
        public float timingValue;
    };

    #region deterministic state stuff
    /// <summary>
    /// These cached scene objects and lists start as null until a cheat assigns them.
    /// </summary>
    private static GameObject chasisGameObject = null;
    private static GameObject frameGameObject = null;
    private static GameObject boneshakerGameObject = null;
    private static GameObject chasisParticlesGameObject = null;
    private static GameObject backgroundGameObject = null;
    private static List<GameObject> trainRoomBackgroundGameObjects = null;
    private static List<GameObject> trainRoomParticlesGameObjects = null;
    
    /// <summary>
    /// Both draw piles start as null until they are first filled.
    /// </summary>
    private static List<CollectableRelicData> randomArtifactsDrawPile = null;
    private static List<CardData> randomCardDrawPile = null;

    /// <summary>
    /// Spawns a unit in positions 0, 1 and 2 in turn. After each call it waits for IsBusy to clear,
    /// so the next spawn does not start while the previous one is still in progress.
    /// </summary>
    private static IEnumerator AddSpamUnitsToFriendlyTeam()
    {
        Command_SpawnUnit("Train Steward","player","0");
        yield return new WaitUntil( () => !IsBusy );
        Command_SpawnUnit("Train Steward","player","1");
        yield return new WaitUntil( () => !IsBusy );
        Command_SpawnUnit("Train Steward","player","2");
        yield return new WaitUntil( () => !IsBusy );
    }

    /// <summary>
    /// Same sequence as the friendly version, but with the enemy team and a different unit name;
    /// each spawn waits for IsBusy to clear before the next.
    /// </summary>
    private static IEnumerator AddSpamUnitsToEnemyTeam()
    {
        Command_SpawnUnit("Spearman", "enemy", "0");
        yield return new WaitUntil( () => !IsBusy );
        Command_SpawnUnit("Spearman", "enemy", "1");
        yield return new WaitUntil( () => !IsBusy );
        Command_SpawnUnit("Spearman", "enemy", "2");
        yield return new WaitUntil( () => !IsBusy );
    }

    /// <summary>
    /// First waits for any other busy operation to finish, then claims IsBusy itself. It then
    /// queues a LoadAdditionalCards task on the loading screen with a spinner.
    /// </summary>
    private static IEnumerator AddCardToHand(CardData cardData)
    {
        yield return new WaitUntil( () => !IsBusy );
        IsBusy = true;
        LoadingScreen.AddTask( new LoadAdditionalCards( cardData, true, LoadingScreen.DisplayStyle.Spinner, ()=>
        {
            // Inside the completion callback, the card is added to the deck, that exact card state
            // is drawn, and only then is IsBusy released. Other coroutines waiting on IsBusy stay
            // blocked until the card is in hand.
            CardState cardState = saveManager.AddCardToDeck( cardData, null, true, 0, false, true, true, false, true );
            saveManager.DrawSpecificCard( cardState );
            IsBusy = false;
            LogSuccess("Adding <b>" + cardData.Cheat_GetNameEnglish() + "</b> to hand.", false);
        }), true);
    }
    #endregion

    /// <summary>
    /// Runs the callback and returns true if it completes. If it throws, the exception is caught,
    /// logged as an error with a formatted message, and the method returns false instead of
    /// propagating it.
    /// </summary>
    private static bool TrySubmitFeedback(Action callback)
    {
        var succeeded = true;
        try
        {
            callback();
        }
        catch( Exception e )
        {
            Log.Error( LogGroups.Engine, CoreUtil.FormatExceptionString( "Cheat", "Exception caught when trying to submit feedback", e ) );
            succeeded = false;
        }

        return succeeded;
    }
}
