/// <summary>
/// Phase timing hook for the start of a scenario.
/// </summary>
public interface ITurnPhaseStartOfScenarioRelicEffect : ITurnPhaseTimingRelicEffect
{
}
