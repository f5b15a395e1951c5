/// <summary>
/// Marks status effects that deal damage.
/// </summary>
public interface IDamageStatusEffect
{
}
