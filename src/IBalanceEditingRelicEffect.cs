/// <summary>
/// Changes a balance rule: Value is applied to the rule named by Condition as Type says.
/// </summary>
public interface IBalanceEditingRelicEffect : IRelicEffect
{
    MutableRules.Type Type { get; }
    MutableRules.Condition Condition { get; }
    float Value { get; }
}
