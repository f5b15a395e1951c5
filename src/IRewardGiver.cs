/// <summary>
/// Object that identifies itself as a reward giver by a string ID.
/// </summary>
public interface IRewardGiver
{
	string GetRewardGiverID();
}
