/*
 * Serializable struct holding a share code and the platform user id and display name of whoever
 * started a run. Because it is a value type, setters called on a copy change only that copy.
 */
using UnityEngine; 

[System.Serializable]
public struct InitiatorData
{
    [SerializeField]
    private string shareCode;
    [SerializeField]
    private string platformUserId;
    [SerializeField]
    private string platformUserDisplayName;

    public string ShareCode
    {
        get { 
            return shareCode; 
        }
    }
    public string GetPlatformUserId()
    {
        return platformUserId;
    }
    public string GetPlatformUserDisplayName()
    {
        return platformUserDisplayName;
    }
    public void SetShareCode(string shareCode)
    {
        this.shareCode = shareCode;
    }
    public void SetPlatformUserDisplayName(string name)
    {
        platformUserDisplayName = name;
    }
}
