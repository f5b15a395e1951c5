using System.Collections;
using System.Collections.Generic;

// adds specified status effect to first character of affected unit type that's spawned each turn
public sealed class RelicEffectAddStatusEffectOnFirstSpawn : RelicEffectAddStatusEffectOnSpawn, ITurnPhaseStartOfPlayerTurnAfterDrawRelicEffect, ITurnPhaseTimingRelicEffect, IRelicEffect, IStatusEffectRelicEffect {
	/// <summary>
	/// Reset at each turn-phase timing, so only the first qualifying unit after that gets the
	/// effect.
	/// </summary>
	private bool firstWasSummonedThisTurn;

	public bool TestEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers) {
		return true;
	}

	public IEnumerator ApplyEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers) {
		firstWasSummonedThisTurn = false;
		yield break;
	}

	public override IEnumerator OnCharacterAdded(CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers) {
		if (!targetTeam.HasFlag(character.GetTeamType())) {
			yield break;
		}
		if (firstWasSummonedThisTurn) {
			yield break;
		}
		// Excluded subtypes are checked before the flag is set, so an excluded unit does not use
		// up the turn's single application.
		foreach (SubtypeData excludeCharacterSubtype in excludeCharacterSubtypes) {
			if (character.GetHasSubtype(excludeCharacterSubtype)) {
				yield break;
			}
		}
		firstWasSummonedThisTurn = true;
		yield return base.OnCharacterAdded(character, fromCard, coreGameManagers);
	}
}
