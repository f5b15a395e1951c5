/// <summary>
/// Map element that reports whether it has already been claimed by the player.
/// </summary>
public interface IMapStateClaimable
{
	bool Claimed { get; }
}
