/// <summary>
/// What a step of the story unlocks.
/// </summary>
public enum StoryProgressionRewardType
{
    None,
    UnlockChallengeRuns,
    UnlockCrew,
    UnlockCosmetic,
    UnlockTrueFinalBoss
}
