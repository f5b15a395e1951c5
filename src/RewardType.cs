/// <summary>
/// Reward kinds with explicit values from Gold 0 to Soul 10, none skipped.
/// </summary>
public enum RewardType
{
    Gold = 0,
    Health = 1,
    Card = 2,
    Relic = 3,
    Generic = 4,
    Enhancer = 5,
    EnemyRelic = 6,
    Mutator = 7,
    DragonsHoard = 8,
    TfbUnlock = 9,
    Soul = 10
}
