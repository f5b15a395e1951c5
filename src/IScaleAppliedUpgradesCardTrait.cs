/// <summary>
/// Marks traits that scale the upgrades applied to their card.
/// </summary>
public interface IScaleAppliedUpgradesCardTrait : ICardTraitDataOrState
{
}
