/// <summary>
/// A platform service that records achievements; registered as a provider.
/// </summary>
public interface IAchievementReceiver
{
    void FireAchievement(AchievementManager.AchievementPlatformKey achievementKey);
}
