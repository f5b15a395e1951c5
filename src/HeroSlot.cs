/// <summary>
/// A hero slot: a placeholder in the heroes' list, not a unit, that the death checks leave out.
/// </summary>
public interface HeroSlot
{
}
