/// <summary>
/// Relic effect returning attack and armor increases through two separate methods.
/// </summary>
public interface IRebalanceValorRelicEffect : IRelicEffect
{
	int AttackIncrease();

	int ArmorIncrease();
}
