/// <summary>
/// Relic effect that maps a draft class type to an override type.
/// </summary>
public interface IOverrideDraftClassTypeRelicEffect : IRelicEffect
{
	RunState.ClassType ApplyClassTypeOverride(RunState.ClassType classType);
}
