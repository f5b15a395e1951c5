/*
 * Builds a CardState from CardData, then optionally copies permanent upgrades from the starting
 * modifiers and applies the relic manager's modifiers, returning the new state.
 */
using System.Collections.Generic;

public static class CardStateHelper
{
	public static CardState CreateCardStateFromData(CardData cardData, CardStateModifiers startingModifiers, bool applyExistingRelicModifiers, bool setupStartingUpgrades, bool setPurified, RelicManager relicManager, SaveManager saveManager, AllGameData allGameData, List<string> ignoreUpgrades = null)
	{
		CardState cardState = new CardState(cardData, saveManager, setupStartingUpgrades, setPurified);
		// A null modifiers object skips the copy; ignoreUpgrades is passed through unchanged, even
		// when null.
		if (startingModifiers != null)
		{
			cardState.CopyPermanentUpgrades(startingModifiers, allGameData, saveManager, ignoreUpgrades);
		}
		// relicManager is only used when this flag is true.
		if (applyExistingRelicModifiers)
		{
			relicManager.ApplyCardStateModifiers(cardState, true);
		}
		return cardState;
	}
}
