/*
 * Error report payload built on BaseSaveData. Initialize copies the build version and records the
 * user id and error text, and ToString serializes the object to JSON.
 */
using UnityEngine; 

public class ErrorTrackingData : BaseSaveData
{
    [SerializeField]
    private string errorText;

    [SerializeField]
    private bool isDemo;

    [SerializeField]
    private string source = "Client";

    public override string ToString() {
        return JsonUtility.ToJson(this);
    }

    public void Initialize(string userId, string errorText, BuildVersion setBuildVersion) {
        this.buildVersion = setBuildVersion.Copy();
        this.platformUserId = userId;
        this.errorText = errorText;
    }
}
