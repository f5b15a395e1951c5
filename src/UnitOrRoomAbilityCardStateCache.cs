using System.Collections.Generic;

/// <summary>
/// The Hand script assumes that there is one CardState per CardUI.
/// When spawn abilities are present during combat, the ability card does not appear among the normal hand items, instead appearing at the top.
/// This is where unit abilities and room ability cards get their card state from. It's worth noting that they have a cache in order to prevent
/// recreation type problems.
/// </summary>
public sealed class UnitOrRoomAbilityCardStateCache
{
	/// <summary>
	/// This single static instance lives across scenes; Clear must be called to drop cached states.
	/// </summary>
	public static UnitOrRoomAbilityCardStateCache Instance { get; } = new UnitOrRoomAbilityCardStateCache();

	Dictionary<string, CardState> cardStates = new Dictionary<string, CardState>();

	public void Clear() { cardStates.Clear(); }

	public CardState Get(CardData cardData, RelicManager relicManager, SaveManager saveManager)
	{
		// Keyed by card ID, so each ability card gets one CardState that is reused instead of
		// recreated; relicManager is not used.
		if (!cardStates.TryGetValue(cardData.GetID(), out CardState cardState))
		{
			cardState = new CardState(cardData, saveManager, true, false);
			cardStates.Add(cardData.GetID(), cardState);
		}

		return cardState;
	}
}
