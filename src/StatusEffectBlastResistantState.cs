/// <summary>
/// Declares the blastresistant status id with no overridden behaviour.
/// </summary>
public class StatusEffectBlastResistantState : StatusEffectState {
	public const string StatusId = "blastresistant";
}
