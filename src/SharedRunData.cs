/*
 * Serializable save record holding a set of share codes and the owning platform user ID. ToString
 * renders its serialized fields, including the private shareCodes array, as JSON through Unity's
 * JsonUtility.
 */
#define SHOW_DEBUG
#define LANSALIX_LOGGING_ENABLED

using LansaLix.Logging;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Logger = LansaLix.Logging.Log;

[System.Serializable]
public class SharedRunData : BaseSaveData
{
    [SerializeField] private string[] shareCodes;

    public string[] GetShareCodes()
    {
        return shareCodes;
    }
    
    public override string ToString()
    {
        return UnityEngine.JsonUtility.ToJson(this);
    }

    /// <summary>
    /// platformUserId defaults to null. The array reference is stored as given.
    /// </summary>
    public void Initialize(string[] shareCodes, string platformUserId = null)
    {
        this.platformUserId = platformUserId;
        this.shareCodes = shareCodes;
    }
}
