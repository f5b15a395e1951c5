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
		foreach (SubtypeData excludeCharacterSubtype in excludeCharacterSubtypes) {
			if (character.GetHasSubtype(excludeCharacterSubtype)) {
				yield break;
			}
		}
		yield return base.OnCharacterAdded(character, fromCard, coreGameManagers);
	}

	// The flag is set only once the base has added the status, so a unit that fails any of its
	// filters does not use up the turn's single application.
	protected override void OnStatusEffectAddedOnSpawn() {
		firstWasSummonedThisTurn = true;
	}
}
