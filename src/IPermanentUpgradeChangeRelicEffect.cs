/*
 * Relic effect tied to permanent card upgrades: checks applied modifiers, previews them into an
 * optional list, and reacts to applied upgrades.
 */
using System.Collections.Generic;

public interface IPermanentUpgradeChangeRelicEffect : IRelicEffect
{
	bool HasAppliedCardStateModifiers(CardState cardState);

	bool PreviewPermanentCardStateModifiers(CardState cardState, RelicManager relicManager, SaveManager saveManager, List<CardUpgradeState> cardUpgradeStatesPreview = null);

	void OnPermanentCardUpgradeApplied(CardState cardState, CardManager cardManager);
}
