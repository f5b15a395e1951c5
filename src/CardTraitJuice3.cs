/// <summary>
/// Juice variant whose multiplier of 3 also selects the Juice3 card text.
/// </summary>
public sealed class CardTraitJuice3 : CardTraitJuice
{
	public override int StackMultiplier => 3;
}
