/*
 * Refreshes moon phase resources when a card resolves: the card manager's update runs to
 * completion, then the monster manager's. Only when the effect's bool parameter is set does it
 * then walk every monster and hero and refresh each living one's moon phase understanding. The
 * effect is excluded from preview mode.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;

public class CardEffectUpdateMoonPhaseResource : CardEffectBase
{
	public override bool CanApplyInPreviewMode => false;

	public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
	{
		yield return coreGameManagers.GetCardManager().UpdateMoonPhasePlayerResource();
		yield return coreGameManagers.GetMonsterManager().UpdateMoonPhasePlayerResource();
		if (cardEffectState.GetParamBool())
		{
			yield return RefreshCharacters(coreGameManagers);
		}
	}

	private IEnumerator RefreshCharacters(ICoreGameManagers coreGameManagers)
	{
		// The pooled list is filled with monsters first, then heroes, and is returned to the pool
		// when the using block exits.
		using (LansaLix.UsingGenericPoolObject<List<CharacterState>> usingGenericPoolObject = LansaLix.GenericPools.GetList<CharacterState>(out var result))
		{
			coreGameManagers.GetMonsterManager().AddCharactersToList(result);
			coreGameManagers.GetHeroManager().AddCharactersToList(result);
			foreach (CharacterState item in result)
			{
				if (!item.IsDead)
				{
					yield return item.UpdateMoonPhaseUnderstanding();
				}
			}
		}
	}

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions propDescriptions = new PropDescriptions();
		propDescriptions[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool)] = new PropDescription("Requires Character Refresh", "Only required when the card is actually played. Indicates that a full character refresh is required.");
		return propDescriptions;
	}
}
