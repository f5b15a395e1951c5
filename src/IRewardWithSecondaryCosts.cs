/// <summary>
/// Reward that carries an int array of secondary costs through a property.
/// </summary>
public interface IRewardWithSecondaryCosts
{
	int[] SecondaryCosts { get; }
}
