/// <summary>
/// Try-style lookup of a text replacement by effect index; false means none found.
/// </summary>
public interface IEffectTextReplacementLookup
{
	bool TryGetEffectTextReplacement(int effectIndex, out IEffectTextReplacement value);
}
