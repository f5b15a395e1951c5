/*
 * Holds a platform user's identity plus an optional API key, session ticket and build version in
 * Unity-serialized fields, compared by value across all six. Getters expose platform, user id,
 * display name and session ticket, while apiKey and buildVersion are read only by equality and
 * hashing.
 */
using System;

public class ApiAuthorizationData : IEquatable<ApiAuthorizationData>
{
    [UnityEngine.SerializeField] private string apiKey;
    [UnityEngine.SerializeField] private string platform;
    [UnityEngine.SerializeField] private string platformUserId;
    [UnityEngine.SerializeField] private string platformUserDisplayName;
    [UnityEngine.SerializeField] private string sessionTicket;
    [UnityEngine.SerializeField] private string buildVersion;
    public string GetPlatform() => platform;
    public string GetPlatformUserId() => platformUserId;
    public string GetPlatformUserDisplayName() => platformUserDisplayName;
    public string GetSessionTicket() => sessionTicket;
    public override bool Equals(object obj) => Equals(obj as ApiAuthorizationData);
    /// <summary>
    /// String == compares contents, so two null fields match; a null argument, or an object that is
    /// not this type after the cast above, gives false.
    /// </summary>
    public bool Equals(ApiAuthorizationData other) => other != null && apiKey == other.apiKey && platform == other.platform && platformUserId == other.platformUserId && platformUserDisplayName == other.platformUserDisplayName && sessionTicket == other.sessionTicket && buildVersion == other.buildVersion;
    /// <summary>
    /// Hashes the same six fields that Equals compares, so equal instances hash alike as keys.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(apiKey, platform, platformUserId, platformUserDisplayName, sessionTicket, buildVersion);
    public ApiAuthorizationData(string platform, string platformUserId, string platformUserDisplayName, string apiKey = null, string sessionTicket = null, string buildVersion = null)
    {
        this.apiKey = apiKey;
        this.platform = platform;
        this.platformUserId = platformUserId;
        this.platformUserDisplayName = platformUserDisplayName;
        this.sessionTicket = sessionTicket;
        this.buildVersion = buildVersion;
    }
}
