/*
 * Builds a card set by running each configured card pull in order and appending its cards to the
 * caller's list. Cards from pulls flagged for showcase at run start are also added to the optional
 * showcase list.
 */
using System.Collections.Generic;
using UnityEngine;
using LansaLix;
using LansaLix.Logging;

[CreateAssetMenu(fileName = "CardSetBuilder", menuName = "Hades/CardSetBuilder", order = 2008)]
public class CardSetBuilder : ScriptableObject
{
	[SerializeField]
	private List<CardPull> paramCardPulls;

	public void CollectCards(List<CardData> collectedCards, SaveManager saveManager, RelicManager relicManager, List<CardData> showcaseCards = null)
	{
		// With no pulls configured, logs an error and leaves both lists unchanged.
		if (paramCardPulls.IsNullOrEmpty())
		{
			Log.Error(LogGroups.Gameplay, "Card set builder must have parameter card pulls, skipping building card set for - '" + base.name + "'");
			return;
		}
		using (GenericPools.GetList<CardData>(out var result))
		{
			foreach (CardPull paramCardPull in paramCardPulls)
			{
				if (paramCardPull != null)
				{
					// Clearing before each pull means the showcase list receives only that pull's
					// cards.
					result.Clear();
					paramCardPull.CollectCards(result, saveManager, relicManager);
					collectedCards.AddRange(result);
					if (paramCardPull.ShowcaseAtRunStart && showcaseCards != null)
					{
						showcaseCards.AddRange(result);
					}
				}
			}
		}
	}
}
