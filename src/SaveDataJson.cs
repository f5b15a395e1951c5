/*
 * Holds a save as JSON text and finds where its replay section begins and ends. The indices are
 * worked out on first read and cached until Set replaces the text and clears the cache flag.
 */
using System;
using LansaLix.Logging;
using UnityEngine;

public sealed class SaveDataJson
{
    public string JsonText => jsonText;
    public int ReplayBegIndex
    {
        get
        {
            RefreshReplayIndexes();
            return replayBegIndex;
        }
    }
    public int ReplayEndIndex
    {
        get
        {
            RefreshReplayIndexes();
            return replayEndIndex;
        }
    }

    private string jsonText = "";
    private bool hasRefreshedReplayIndexes;
    private int replayBegIndex, replayEndIndex;

    public void Clear()
    {
        Set(string.Empty);
    }

    public void Set(string setJsonText)
    {
        jsonText = setJsonText;
        hasRefreshedReplayIndexes = false;
    }

    public void Set(SaveData saveData)
    {
        // Clearing first means a null save or a failed serialization leaves empty text rather than
        // the previous save.
        Clear();

        if (saveData == null)
        {
            return;
        }
        
        try
        {
            string payload = JsonUtility.ToJson(saveData);
            Set(payload);
        }
        catch (Exception exception)
        {
            Log.Error(LogGroups.Engine, $"SetSaveData failed: [DDI] {exception}");
        }
    }

    public bool IsValid()
    {
        // Reading the index properties starts the scan; text with no replay section gets 0 and 0,
        // so it is invalid.
        return !string.IsNullOrEmpty(jsonText) && ReplayBegIndex > 0 && ReplayEndIndex > ReplayBegIndex;
    }

    private void RefreshReplayIndexes()
    {
        if (hasRefreshedReplayIndexes)
        {
            return;
        }

        if (!ReplayData.TryFindReplayInJson(jsonText, out replayBegIndex, out replayEndIndex))
        {
            // Zero marks the section as not found, which IsValid rejects.
            replayBegIndex = 0;
            replayEndIndex = 0;
        }

        hasRefreshedReplayIndexes = true;
    }
}
