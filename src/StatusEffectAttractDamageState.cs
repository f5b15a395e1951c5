/// <summary>
/// Declares the attractdamage status id and adds no behaviour beyond the base state.
/// </summary>
public sealed class StatusEffectAttractDamageState : StatusEffectState {
	public const string StatusId = "attractdamage";
}
