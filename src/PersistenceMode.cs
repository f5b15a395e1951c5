/// <summary>
/// Two serializable persistence scopes, one run or one battle; their values are implicit, so
/// SingleRun is 0 and SingleBattle is 1.
/// </summary>
[System.Serializable]
public enum PersistenceMode
{
    SingleRun,
    SingleBattle
}
