/// <summary>
/// Relic effect that can force the trial to be active through a property.
/// </summary>
public interface IModifyTrialRelicEffect : IRelicEffect
{
	bool ForceTrialActive { get; }
}
