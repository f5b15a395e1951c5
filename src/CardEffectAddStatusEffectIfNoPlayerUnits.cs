/*
 * Passes its test only when the self target's room has no living hero characters, and can apply in
 * preview mode. Without a self target, the base CardEffectAddStatusEffect test decides instead.
 * Applying the status is inherited unchanged.
 */
using LansaLix;

public class CardEffectAddStatusEffectIfNoPlayerUnits : CardEffectAddStatusEffect
{
	public override bool CanApplyInPreviewMode => true;
	// ..................................................................................................................

	public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
	{
        if (cardEffectParams.selfTarget != null)
        {
            var roomState = cardEffectParams.selfTarget.GetCurrentRoom();
			
			// A self target that is not in a room fails the test.
			if(roomState == null)
			{
				return false;
			}

			using (GenericPools.GetList(out System.Collections.Generic.List<CharacterState> heroCharactersList))
			{
				// allowDead is false, so dead heroes in the room do not block the effect.
				roomState.AddCharactersToList(heroCharactersList, Team.Type.Heroes, allowDead: false);
				bool result = heroCharactersList.Count == 0;
				return result;
			}
		}

		return base.TestEffect(cardEffectState, cardEffectParams, coreGameManagers);
	}
	// ..................................................................................................................
}
