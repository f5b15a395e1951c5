/// <summary>
/// A platform service that tracks the player's activities (runs of the campaign); registered as
/// a provider.
/// </summary>
public interface IActivityState
{
    void TriggerPlayCampaignSetActivityStarted();

    void TriggerPlayCampaignSetActivityComplete();

    void TriggerPlayCampaignSetActivityAbandoned();

    void TriggerPlayCampaignSetActivityFailed();

    void TriggerResetAllActivities();
}
