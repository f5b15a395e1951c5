/// <summary>
/// Modifier returning a modified energy value through GetModifiedEnergy.
/// </summary>
public interface IRoomStateEnergyModifier
{
	int GetModifiedEnergy();
}
