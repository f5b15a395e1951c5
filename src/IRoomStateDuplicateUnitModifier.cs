/// <summary>
/// Marks room modifiers that duplicate spawned units.
/// </summary>
public interface IRoomStateDuplicateUnitModifier
{
}
