/// <summary>
/// Card effect reporting whether a given effect state is affected by moon phase.
/// </summary>
public interface IMoonPhaseCardEffect : ICardEffect
{
	bool GetIsAffectedByMoonPhase(CardEffectState effectState);
}
