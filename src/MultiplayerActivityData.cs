/// <summary>
/// Plain data holder; both player counts stay -1 unless a caller assigns them.
/// </summary>
public class MultiplayerActivityData
{
	public string ConnectionString { get; set; }

	public string PlayerId { get; set; }

	public int CurrentPlayers { get; set; } = -1;

	public int MaxPlayers { get; set; } = -1;
}
