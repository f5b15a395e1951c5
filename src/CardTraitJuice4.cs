/// <summary>
/// Juice variant whose multiplier of 4 also selects the Juice4 card text.
/// </summary>
public sealed class CardTraitJuice4 : CardTraitJuice
{
	public override int StackMultiplier => 4;
}
