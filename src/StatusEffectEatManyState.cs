/// <summary>
/// Declares the "eatmany" status id and overrides nothing from the base state.
/// </summary>
[SearchWindowPath("Clan")]
public sealed class StatusEffectEatManyState : StatusEffectState
{
	public const string StatusId = "eatmany";
}
