/*
 * Wraps one save payload for editor tooling. The raw JSON string is the serialized source of
 * truth, stored alongside a display name, a forced scenario name, creation and last-modified times
 * kept as strings, and a launch flag. SetSaveData detects by key whether the JSON is a SaveData or
 * a RunAggregateData, stores it, and parses it into at most one live object.
 * CreateJsonFromSaveData writes edits made on that object back into the string. The live objects
 * are not serialized, so after the wrapper is reloaded CreateSaveDataFromJson must run before the
 * typed getters return anything.
 */
using System;
using UnityEngine;
using LansaLix;
using LansaLix.Logging;

[Serializable]
public sealed class EditorManagedSaveData
{
    [SerializeField]
    private string managedSaveGameName = string.Empty;
    [SerializeField]
    private string managedSaveGameForceScenarioName = string.Empty;
    /// <summary>
    /// Times are stored as DateTime.ToString() text, which depends on the current culture.
    /// DateTime.MinValue is the "not set" marker that InitializeManagedSaveGameTime and the getters
    /// recognise.
    /// </summary>
    [SerializeField]
    private string managedSaveGameCreatedTime = DateTime.MinValue.ToString();
    [SerializeField]
    private string managedSaveGameLastModifiedTime = DateTime.MinValue.ToString();
    [SerializeField]
    private bool managedSaveGameLaunchOriginalRunType = false;
    /// <summary>
    /// Chooses which parse branch CreateSaveDataFromJson takes; None leaves both live objects null.
    /// </summary>
    [SerializeField]
    private SaveDataType saveDataType = SaveDataType.None;
    [SerializeField]
    private string saveDataJson = "";
    /// <summary>
    /// Unlike the fields above, this is not serialized and is rebuilt from saveDataJson. At most
    /// one of this and runAggregateData is non-null, because CreateSaveDataFromJson clears both
    /// before filling one.
    /// </summary>
    private SaveData saveData = null;
    private RunAggregateData runAggregateData = null;

    #region Managed Save Game Data
    public void SetManagedSaveGameName(string value)
    {
        managedSaveGameName = value;
    }

    public string GetManagedSaveGameName()
    {
        return managedSaveGameName;
    }

    public void SetManagedSaveGameForceScenarioName(string value)
    {
        managedSaveGameForceScenarioName = value;
    }

    public string GetManagedSaveGameForceScenarioName()
    {
        return managedSaveGameForceScenarioName;
    }

    /// <summary>
    /// Stamps both times with now if either string fails to parse or still holds MinValue, so a
    /// half-set pair is reset together. A pair that already parses to real times is left untouched,
    /// so repeated calls change nothing.
    /// </summary>
    public void InitializeManagedSaveGameTime()
    {
        DateTime now = DateTime.Now;
        DateTime createdTime, lastModifiedTime;
        if (!DateTime.TryParse(managedSaveGameCreatedTime, out createdTime) || createdTime == DateTime.MinValue ||
            !DateTime.TryParse(managedSaveGameLastModifiedTime, out lastModifiedTime) || lastModifiedTime == DateTime.MinValue)
        {
            managedSaveGameCreatedTime = now.ToString();
            managedSaveGameLastModifiedTime = now.ToString();
        }
    }

    public DateTime GetManagedSaveGameCreatedTime()
    {
        // An unparseable string yields MinValue instead of an exception, the same marker used for
        // an unset time.
        if (!DateTime.TryParse(managedSaveGameCreatedTime, out DateTime time))
        {
            return DateTime.MinValue;
        }

        return time;
    }

    public void UpdateManagedSaveGameLastModifiedTime()
    {
        managedSaveGameLastModifiedTime = DateTime.Now.ToString();
    }

    public DateTime GetManagedSaveGameLastModifiedTime()
    {
        if (!DateTime.TryParse(managedSaveGameLastModifiedTime, out DateTime time))
        {
            return DateTime.MinValue;
        }
        
        return time;
    }

    public bool ShouldLaunchOriginalRunType
    {
        get { return managedSaveGameLaunchOriginalRunType; }
        set { managedSaveGameLaunchOriginalRunType = value; }
    }
    #endregion

    #region SaveData/ RunAggregateData Management
    public string GetSaveDataJson()
    {
        return saveDataJson;
    }

    public SaveDataType GetSaveDataType()
    {
        return saveDataType;
    }

    public SaveData GetSaveData()
    {
        return saveData;
    }
    public RunAggregateData GetRunAggregateData()
    {
        return runAggregateData;
    }

    /// <summary>
    /// Returns whichever object is loaded, checking SaveData first. The result is null when nothing
    /// parsed, for example with type None or after a failed load.
    /// </summary>
    public BaseSaveData GetBaseSaveData()
    {
        if (saveData != null)
        {
            return saveData;
        }

        return runAggregateData;
    }

    public bool TryGetSaveData(out SaveData saveDataResult)
    {
        saveDataResult = saveData;
        return saveDataResult != null;
    }

    public bool TryGetRunAggregateData(out RunAggregateData runAggregateDataResult)
    {
        runAggregateDataResult = runAggregateData;
        return runAggregateDataResult != null;
    }

    public bool TryGetBaseSaveData(out BaseSaveData baseSaveDataResult)
    {
        baseSaveDataResult = GetBaseSaveData();
        return baseSaveDataResult != null;
    }

    public void SetSaveData(string setSaveDataJson)
    {
        // The type must be detected before CreateSaveDataFromJson runs, because that method
        // branches on saveDataType instead of inspecting the JSON itself.
        saveDataType = DetectSaveDataType(setSaveDataJson);
        saveDataJson = setSaveDataJson;
        CreateSaveDataFromJson();
    }

    public void CreateSaveDataFromJson()
    {
        // Both are cleared first so that a failed or None load never leaves the previous payload's
        // object in place.
        saveData = null;
        runAggregateData = null;
        if (saveDataType == SaveDataType.SaveData)
        {
            try
            {
                SaveData saveDataTemp = new SaveData();
                // FromJsonOverwrite fills a fresh instance. If it throws, the assignment is
                // skipped and saveData stays null for the check below.
                JsonUtility.FromJsonOverwrite(saveDataJson, saveDataTemp);
                saveData = saveDataTemp;
            }
            catch
            {
            }

            // A parse whose starting conditions have no class id also counts as a failure, for
            // example JSON that contains the detection key but not the expected data. Only objects
            // with a class id are kept.
            if (saveData == null || string.IsNullOrEmpty(saveData.GetStartingConditions().ClassId))
            {
                LansaLix.Logging.Log.Warning(LogGroups.Tools, "EditorManagedSaveData: Failed to load SaveData");
                saveData = null;
                return;
            }
        }
        else if (saveDataType == SaveDataType.RunAggregateData)
        {
            try
            {
                RunAggregateData runAggregateDataTemp = new RunAggregateData();
                JsonUtility.FromJsonOverwrite(saveDataJson, runAggregateDataTemp);
                runAggregateData = runAggregateDataTemp;
            }
            catch
            {
            }

            if (runAggregateData == null || string.IsNullOrEmpty(runAggregateData.GetStartingConditions().ClassId))
            {
                LansaLix.Logging.Log.Warning(LogGroups.Tools, "EditorManagedSaveData: Failed to load RunAggregateData");
                runAggregateData = null;
            }
        }
    }

    public void CreateJsonFromSaveData()
    {
        // Serializes only when the loaded object matches the recorded type, so with nothing loaded
        // the existing JSON is kept.
        if ((saveDataType == SaveDataType.SaveData && saveData != null) ||
            (saveDataType == SaveDataType.RunAggregateData && runAggregateData != null))
        {
            string result = "";
            try
            {
                result = JsonUtility.ToJson(saveData == null ? runAggregateData : saveData);
            }
            catch
            {
            }

            // An exception or an empty result logs a warning and keeps the previous JSON instead
            // of blanking it.
            if (string.IsNullOrEmpty(result))
            {
                LansaLix.Logging.Log.Warning(LogGroups.Tools, "EditorManagedSaveData: Failed to serialize save data to json");
                return;
            }

            saveDataJson = result;
        }
    }

    /// <summary>
    /// Classifies by key presence alone. The SaveData key is tested first, so text containing both
    /// keys counts as SaveData. The second key matches the numBattlesWon field of RunAggregateData.
    /// Expects a non-null string.
    /// </summary>
    private static SaveDataType DetectSaveDataType(string json)
    {
        if (json.Contains("\"gameSequence\":"))
        {
            return SaveDataType.SaveData;
        }

        if (json.Contains("\"numBattlesWon\":"))
        {
            return SaveDataType.RunAggregateData;
        }

        return SaveDataType.None;
    }
    #endregion

    
    public string GetID()
    {
        BaseSaveData baseSaveData = GetBaseSaveData();
        // Falls back to the literal unknownId when nothing is loaded or the loaded object returns
        // a null id.
        return baseSaveData?.GetID() ?? "unknownId";
    }

    public RunType GetRunTypeEnum()
    {
        BaseSaveData baseSaveData = GetBaseSaveData();
        // With nothing loaded, the run type defaults to RunType.Class.
        return baseSaveData == null ? RunType.Class : baseSaveData.GetRunTypeEnum();
    }

    public string GetShareCode()
    {
        BaseSaveData baseSaveData = GetBaseSaveData();
        return baseSaveData?.GetShareCode() ?? "";
    }

    public BuildVersion GetBuildVersion()
    {
        BaseSaveData baseSaveData = GetBaseSaveData();
        return baseSaveData?.GetBuildVersion() ?? BuildVersion.CreateUnknownVersion();
    }

    /// <summary>
    /// A SaveData counts as endless once its loop index is above zero. A RunAggregateData uses its
    /// stored endless flag, which ResetData copies from SaveData.IsEndless.
    /// </summary>
    public bool IsEndlessRun()
    {
        if (saveData != null)
        {
            return saveData.GetRunState().GetLoopIndex() > 0;
        }
        else if (runAggregateData != null)
        {
            return runAggregateData.IsEndless();
        }

        return false;
    }

    public void MakeEndless()
    {
    }

    public void ReplaceReplayData(ReplayData replayDataNew)
    {
    }
}
