/*
 * Relic effect that edits a caller's rarity ticket list for a ticket type.
 */
using System.Collections.Generic;

public interface IModifyDraftRarityRelicEffect : IRelicEffect
{
	void ApplyDraftRarityModifiers(RarityTicketType rarityTicketListType, List<RarityTicketFloat> raritiesToModify);
}
