/// <summary>
/// Marks traits that act on a moon phase; their int param is the phase.
/// </summary>
public interface IMoonPhaseCardTrait : ICardTraitDataOrState
{
}
