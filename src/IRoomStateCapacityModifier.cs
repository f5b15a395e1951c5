/// <summary>
/// Modifier returning a modified room capacity through GetModifiedCapacity.
/// </summary>
public interface IRoomStateCapacityModifier
{
	int GetModifiedCapacity();
}
