/// <summary>
/// Receiver of rich presence data updates through a single method.
/// </summary>
public interface IRichPresenceReceiver
{
	void UpdatePresence(RichPresenceManager.RichPresenceData data);
}
