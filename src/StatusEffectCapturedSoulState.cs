/// <summary>
/// Declares the captured_soul status id in the Clan category with no behaviour of its own.
/// </summary>
[SearchWindowPath(nameof(StatusEffectCategories.Clan))]
public sealed class StatusEffectCapturedSoulState : StatusEffectState {
	public const string StatusId = "captured_soul";
}
