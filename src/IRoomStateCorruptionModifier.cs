/// <summary>
/// Modifier returning modified corruption and modified max corruption values.
/// </summary>
public interface IRoomStateCorruptionModifier
{
	int GetModifiedMaxCorruption();

	int GetModifiedCorruption();
}
