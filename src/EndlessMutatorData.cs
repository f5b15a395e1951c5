/// <summary>
/// Relic data for endless mutators that meets the unlockable and rarity interfaces with fixed
/// answers: no linked class, empty class ID, unlock level 0, common rarity.
/// </summary>
public sealed class EndlessMutatorData : RelicData, IUnlockableData, IHasRarity
{
    public ClassData GetLinkedClass()
    {
        return null;
    }

    public string GetLinkedClassID()
    {
        return string.Empty;
    }

    public int GetUnlockLevel()
    {
        return 0;
    }

    public CollectableRarity GetRarity()
    {
        return CollectableRarity.Common;
    }
}
