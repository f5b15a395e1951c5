/*
 * Records a run's replay as an ordered list of base64-encoded entry strings, together with undo
 * and restart counters, a build number and a language index, all serialized with Unity's
 * JsonUtility. AddToReplay appends entries, and the first in-battle append marks where the battle
 * began. SetLastEndTurnEntryIndex marks the last end-turn entry, and these two markers bound how
 * many trailing entries undo may remove. RevertAndSaveBattleReplayEntries cuts the battle's
 * entries off the list and keeps them in unserialized fields, so GetDuringBattleEntries can return
 * them while the list length is unchanged. Static helpers find the replayData object inside a
 * larger save JSON text and splice a fresh serialization in its place. ReplayDataNull, exposed as
 * ReplayData.Null, overrides the recording methods with no-ops.
 */
using LansaLix;
using LansaLix.Logging;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

[Serializable]
public class ReplayData : ReplayData.IExternalAccess
{
    public interface IExternalAccess
    {
        IReadOnlyList<string> GetReplayEntries();
        void AddToReplay( string replayEntryEncodedAsBase64, ReplayEntryType entryType, bool isInBattle );
        int SetLastEndTurnEntryIndex();
        void RevertLastReplayEntry();
        void RevertAndSaveBattleReplayEntries();
        IReadOnlyList<string> GetDuringBattleEntries();
        void FinalizeBattleReplayEntries();
        int GetNumEntriesUpUntilBattle();
        int GetNumUndoEntriesToRemoveFromEnd();
        string GetLastBuildNumber();
        void SetLastBuildNumber(string buildNumber);
        int GetLastLanguage();
        void SetLastLanguage( int languageIndex );
        int GetNumUndosUsedThisTurn();
        int GetNumRestartsUsedThisBattle();
        int GetNumUndosUsedThisRun();
        int GetNumRestartsUsedThisRun();
    }

    /// <summary>
    /// Shared instance whose overrides record nothing; its Copy returns this same object.
    /// </summary>
    public static readonly ReplayData Null = new ReplayDataNull();

    [SerializeField]
    private int version;

    [SerializeField]
    private int numUndosUsedThisTurn;

    [SerializeField]
    private int numRestartsUsedThisBattle;

    [SerializeField]
    [HideInInspector]    
    private int numRestartsUsedThisRun;

    [SerializeField]
    [HideInInspector]    
    private int numUndosUsedThisRun;

    [SerializeField]
    private List<string> replayEntries = new List<string>();

    /// <summary>
    /// Not serialized. This holds the list length right after RevertAndSaveBattleReplayEntries cut
    /// the battle entries off, and GetDuringBattleEntries uses it to check that the list has not
    /// changed since.
    /// </summary>
    private int numEntriesBeforeDuringBattle;
    private List<string> replayEntriesDuringBattle = new List<string>();
    
    [SerializeField]
    private int battleBeginEntryIndex = -1;

    [SerializeField]
    private int lastEndTurnEntryIndex = -1;
    
    [SerializeField]
    private string lastBuildNumber = string.Empty;
    
    [SerializeField]
    private int languageIndex = -1;
    
    public const int CurrentVersion = 0;

    public int GetVersion()
    {
        return version;
    }
    
    public IReadOnlyList<string> GetReplayEntries()
    {
        return replayEntries;
    }

    public string GetLastBuildNumber()
    {
        return lastBuildNumber;
    }
    
    public int GetLastLanguage()
    {
        return languageIndex;
    }

    public virtual int GetNumUndosUsedThisTurn()
    {
        return numUndosUsedThisTurn;
    }

    public virtual int GetNumRestartsUsedThisBattle()
    {
        return numRestartsUsedThisBattle;
    }

    public int GetNumUndosUsedThisRun()
    {
        return numUndosUsedThisRun;
    }

    public int GetNumRestartsUsedThisRun()
    {
        return numRestartsUsedThisRun;
    }

    /// <summary>
    /// Only the entries, the markers, the build number and the language are reset; the version, the
    /// undo and restart counters and any stashed battle entries keep their values.
    /// </summary>
    public void Clear()
    {
        replayEntries.Clear();
        battleBeginEntryIndex = -1;
        lastEndTurnEntryIndex = -1;
        lastBuildNumber = string.Empty;
        languageIndex = -1;
    }

    /// <summary>
    /// The entry list is copied into a new List, so appends to the copy do not affect this one; the
    /// undo and restart counters are not carried over and start at zero in the copy.
    /// </summary>
    public virtual ReplayData Copy()
    {
        return new ReplayData
        {
            version = version,
            replayEntries = new List<string>( replayEntries ),
            battleBeginEntryIndex = battleBeginEntryIndex,
            lastEndTurnEntryIndex = lastEndTurnEntryIndex,
            lastBuildNumber = lastBuildNumber,
            languageIndex = languageIndex,
        };
    }

    public virtual void AddToReplay( string replayEntryEncodedAsBase64, ReplayEntryType entryType, bool isInBattle )
    {
        // Only the first in-battle entry sets the marker, to the index it is about to take: with 5
        // entries already, it becomes 5.
        if ( battleBeginEntryIndex < 0 && isInBattle )
        {
            battleBeginEntryIndex = replayEntries.Count;
        }

        replayEntries.Add( replayEntryEncodedAsBase64 );
    }

    public virtual int SetLastEndTurnEntryIndex()
    {
        // On an empty list this stores -1, which is the same value as unset.
        lastEndTurnEntryIndex = replayEntries.Count - 1;
        return lastEndTurnEntryIndex;
    }

    public virtual void RevertLastReplayEntry()
    {
        // Markers that point at the entry being removed are cleared first. The list must not be
        // empty, because RemoveAt(-1) throws.
        if ( battleBeginEntryIndex == replayEntries.Count - 1 )
        {
            battleBeginEntryIndex = -1;
        }
        if ( lastEndTurnEntryIndex == replayEntries.Count - 1 )
        {
            lastEndTurnEntryIndex = -1;
        }

        replayEntries.RemoveAt( replayEntries.Count - 1 );
    }

    public virtual void RevertAndSaveBattleReplayEntries()
    {
        // Example: with 10 entries and the battle starting at 7, entries 7 to 9 are stashed, 7
        // entries remain, numEntriesBeforeDuringBattle becomes 7 and both markers reset. With no
        // battle started, the stash stays empty.
        numEntriesBeforeDuringBattle = 0;
        replayEntriesDuringBattle.Clear();
        if ( battleBeginEntryIndex >= 0 )
        {
            replayEntriesDuringBattle.AddRange( replayEntries.GetRange( battleBeginEntryIndex, replayEntries.Count - battleBeginEntryIndex ) );
            
            replayEntries.RemoveRange( battleBeginEntryIndex, replayEntries.Count - battleBeginEntryIndex );

            numEntriesBeforeDuringBattle = replayEntries.Count;

            battleBeginEntryIndex = -1;
            lastEndTurnEntryIndex = -1;
        }
    }

    public virtual bool RevertBattleReplayEntries()
    {
        // Returns true only if there was a stash or a battle in progress. The battle entries are
        // then cut off and the stash is discarded, so nothing is kept for GetDuringBattleEntries.
        if ( numEntriesBeforeDuringBattle > 0 || replayEntriesDuringBattle.Count > 0 || battleBeginEntryIndex >= 0 )
        {
            RevertAndSaveBattleReplayEntries();

            numEntriesBeforeDuringBattle = 0;
            replayEntriesDuringBattle.Clear();

            return true;
        }

        return false;
    }

    public virtual IReadOnlyList<string> GetDuringBattleEntries()
    {
        // The stash is returned only while the list length still equals the length recorded after
        // the cut; any later append or removal makes this return a new empty list.
        if ( numEntriesBeforeDuringBattle != replayEntries.Count )
        {
            // Invalid state. This could happen during undo. Return an empty list.
            return new List<string>( 0 );
        }

        return replayEntriesDuringBattle;
    }

    public virtual void FinalizeBattleReplayEntries()
    {
        // The entries stay in the list; once the markers are dropped,
        // GetNumUndoEntriesToRemoveFromEnd returns 0 for them.
        battleBeginEntryIndex = -1;
        lastEndTurnEntryIndex = -1;
    }

    public int GetNumEntriesUpUntilBattle()
    {
        // Without a battle marker, every entry counts as coming before the battle.
        if ( battleBeginEntryIndex < 0 )
        {
            return replayEntries.Count;
        }
            
        return battleBeginEntryIndex;
    }

    public int GetNumUndoEntriesToRemoveFromEnd()
    {
        // Example: with 12 entries and the last end turn at 8, entries 9 to 11 can go, giving 3.
        // Otherwise, with the battle beginning at 7, the result is 12 - 7 = 5. Math.Max keeps the
        // result from going negative.
        if ( lastEndTurnEntryIndex >= 0 )
        {
            return Math.Max( 0, replayEntries.Count - lastEndTurnEntryIndex - 1 );
        }
        else if ( battleBeginEntryIndex >= 0 )
        {
            return Math.Max( 0, replayEntries.Count - battleBeginEntryIndex );
        }

        // Don't do any undoing while not in a battle since we can't revert run entries like card rewards.
        return 0;
    }

    public virtual void SetLastBuildNumber( string buildNumber )
    {
        lastBuildNumber = buildNumber;
    }
    
    public virtual void SetLastLanguage( int setLanagueIndex )
    {
        languageIndex = setLanagueIndex;
    }

    /// <summary>
    /// True only when the other replay is strictly longer and this list is a prefix of it, compared
    /// string by string. Equal lists return false.
    /// </summary>
    public bool IsFurtherReplay( ReplayData replayDataFurther )
    {
        if ( replayDataFurther.replayEntries.Count <= this.replayEntries.Count )
        {
            return false;
        }

        for ( int i = 0; i < this.replayEntries.Count; ++ i )
        {
            if ( this.replayEntries[i] != replayDataFurther.replayEntries[i] )
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// For performance reasons, returning inclusive indices.
    /// </summary>
    public static bool TryFindReplayInJson( string json, out int begIndex, out int endIndex )
    {
        // Example string: "replayData":{"version":-1,"numUndosUsedThisTurn":0,"numRestartsUsedThisBattle":0,"numRestartsUsedThisRun":0,"numUndosUsedThisRun":0,"replayEntries":["OwD4kCAAAAD0k/gwAAAAADY="],"battleBeginEntryIndex":-1,"lastEndTurnEntryIndex":-1,"lastBuildNumber":"2022.7.12-Project-Honeysuckle-Pax-Demo-1.01-gf22236e9d1","languageIndex":0},"playerData":

        begIndex = json.IndexOf("\"replayData\":{\"version\":");
        endIndex = -1;
        if ( begIndex >= 0 )
        {
            // "replayData": is 13 characters including its quotes, so begIndex lands on the
            // opening brace.
            begIndex += 13; // skip lead to find json text.
            // The first '}' found is taken as the end of the object, which holds only while the
            // replay object contains no nested object, as in the example.
            endIndex = json.IndexOf('}', begIndex);
        }
        return endIndex >= 0;
    }

    public string InsertIntoSaveDataJson( SaveDataJson jsonSrc )
    {
        // An invalid source gives an empty string, whereas the string overload below returns its
        // source unchanged when no replay is found.
        if ( !jsonSrc.IsValid() )
        {
            Log.Warning( LogGroups.Engine, "InsertIntoSaveDataJson: SaveDataJson not valid.  Replacement not done." );
            return string.Empty;
        }

        return InsertIntoSaveDataJson( jsonSrc.JsonText, jsonSrc.ReplayBegIndex, jsonSrc.ReplayEndIndex );
    }

    public string InsertIntoSaveDataJson( string jsonSrc )
    {
        if ( !TryFindReplayInJson(jsonSrc, out int begIndex, out int endIndex) )
        {
            Log.Warning( LogGroups.Engine, "InsertIntoSaveDataJson: replayData wasn't found in json source text.  Replacement not done." );
            return jsonSrc;
        }

        return InsertIntoSaveDataJson( jsonSrc, begIndex, endIndex );
    }

    private string InsertIntoSaveDataJson( string jsonSrc, int begIndex, int endIndex )
    {
        // ToJson output includes its own braces, so it replaces the inclusive range from the '{'
        // at begIndex to the '}' at endIndex.
        string replayAsJson = JsonUtility.ToJson( this );

        var sb = new StringBuilder( jsonSrc, jsonSrc.Length + replayAsJson.Length );
        // Truncating keeps only the text before the opening brace, and the following Append adds
        // everything after the closing brace.
        sb.Length = begIndex;
        sb.Append( replayAsJson );
        sb.Append( jsonSrc, endIndex + 1, jsonSrc.Length - ( endIndex + 1 ) );
        return sb.ToString();
    }

    public static bool TryExtractReplayFromJson( string jsonSrc, out string replayJson )
    {
        if ( TryFindReplayInJson( jsonSrc, out int begIndex, out int endIndex ) )
        {
            // The length (endIndex + 1) - begIndex includes both braces, for example 0 to 9 gives
            // 10 characters.
            replayJson = jsonSrc.Substring( begIndex, ( endIndex + 1 ) - begIndex );
            return true;
        }

        replayJson = "";
        return false;
    }

    public void SetUndosUsedThisTurn(int numUndos)
    {
        numUndosUsedThisTurn = numUndos;
    }

    public void SetRestartsUsedThisBattle(int numRestarts)
    {
        numRestartsUsedThisBattle = numRestarts;
    }

    /// <summary>
    /// The per-run counters only change through these increments, while the per-turn and per-battle
    /// values are set directly.
    /// </summary>
    public void IncrementRestartsUsedThisRun()
    {
        numRestartsUsedThisRun++;
    }

    public void IncrementUndosUsedThisRun()
    {
        numUndosUsedThisRun++;
    }
}

/// <summary>
/// Recording, reverting and setting calls do nothing, and the per-turn and per-battle counters read
/// as 0.
/// </summary>
public sealed class ReplayDataNull : ReplayData
{
    public override ReplayData Copy()
    {
        return this;
    }

    public override void AddToReplay( string replayEntryEncodedAsBase64, ReplayEntryType entryType, bool isInBattle )
    {
    }
    
    public override int SetLastEndTurnEntryIndex()
    {
        return -1;
    }
    
    public override void RevertLastReplayEntry()
    {
    }

    public override void RevertAndSaveBattleReplayEntries()
    {
    }

    public override bool RevertBattleReplayEntries()
    {
        return false;
    }

    public override IReadOnlyList<string> GetDuringBattleEntries()
    {
        // A new empty list is returned on each call.
        return new List<string>( 0 );
    }

    public override void FinalizeBattleReplayEntries()
    {
    }

    public override void SetLastBuildNumber( string buildNumber )
    {
    }
    
    public override void SetLastLanguage( int languageIndex )
    {
    }

    public override int GetNumUndosUsedThisTurn()
    {
        return 0;
    }

    public override int GetNumRestartsUsedThisBattle()
    {
        return 0;
    }
}
