/// <summary>
/// Declares the "equalizer" status id and overrides nothing from the base state.
/// </summary>
[SearchWindowPath("Core")]
public sealed class StatusEffectEqualizerState : StatusEffectState
{
	public const string StatusId = "equalizer";
}
