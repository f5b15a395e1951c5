/// <summary>
/// How upgrades are taken from an enhancer pool.
/// </summary>
public enum UnitEnhancerPoolSelection
{
    Random,
    RandomNoRepeat,
    SelectAll
}
