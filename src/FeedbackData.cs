/*
 * Player feedback payload built on BaseSaveData and serialized to JSON by ToString. Initialize
 * fills the inherited identity fields, the feedback text, the collected error hashes and the
 * current network environment. It then flattens the optional StartingConditions into separate
 * fields.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public sealed class FeedbackData : BaseSaveData
{
    [SerializeField]
    private string text;

    [SerializeField]
    private string networkEnvironment;

    [SerializeField]
    private bool isGameplayActive;

    // StartingConditions
    [SerializeField]
    private int ascensionLevel;

    /// <summary>
    /// Stays -1 when Initialize receives no starting conditions, alongside zero levels and null
    /// class ids.
    /// </summary>
    [SerializeField]
    private int seed = -1;

    [SerializeField]
    private string mainClassId;

    [SerializeField]
    private int mainClassChampionIndex;

    [SerializeField]
    private int mainClassLevel;

    [SerializeField]
    private string subclassId;

    [SerializeField]
    private int subclassChampionIndex;

    [SerializeField]
    private int subclassLevel;

    [SerializeField]
    private List<string> errorHashes;

    [SerializeField]
    private bool isDemo;

    public override string ToString() {
        return JsonUtility.ToJson(this);
    }

    public void Initialize(string platformUserId, string platformUserDisplayName, BuildVersion setBuildVersion, bool isGameplayActive, string saveId, StartingConditions? startingConditions, string feedbackText, List<string> collectedErrorHashes) {
        this.buildVersion = setBuildVersion.Copy();
        this.platformUserId = platformUserId;
        this.platformUserDisplayName = platformUserDisplayName;
        this.id = saveId;
        this.text = feedbackText;

        // The caller's list is stored by reference, so later changes to it appear when this object
        // is serialized.
        errorHashes = collectedErrorHashes;

        networkEnvironment = LansaLix.AppManager.EnvironmentConfig.Environment.ToString();

        this.isGameplayActive = isGameplayActive;
        // When the nullable struct is absent, every starting-condition field keeps its initial
        // value.
        if (startingConditions != null)
        {
            ascensionLevel = startingConditions.Value.AscensionLevel;
            seed = startingConditions.Value.Seed;
            mainClassId = startingConditions.Value.ClassId;
            mainClassChampionIndex = startingConditions.Value.MainChampionIndex;
            mainClassLevel = startingConditions.Value.ClassLevel;
            subclassId = startingConditions.Value.SubclassId;
            subclassChampionIndex = startingConditions.Value.SubChampionIndex;
            subclassLevel = startingConditions.Value.SubclassLevel;
        }
    }
}
