/// <summary>
/// Relic effect that returns an amount for the tower's max health.
/// </summary>
public interface IModifyTowerMaxHealthRelicEffect : IRelicEffect
{
	int GetHealthAmount();
}
