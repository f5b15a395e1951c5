/// <summary>
/// Replacement for effect text that supplies a single int power value.
/// </summary>
public interface IEffectTextReplacement
{
	int GetPowerValue();
}
