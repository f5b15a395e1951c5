/// <summary>
/// Holds the played card, defaulting to CardState.None rather than null.
/// </summary>
public sealed class CardTriggerEventParams {
	public CardState playedCard = CardState.None;
}
