/*
 * Swaps the starting main-class champion for one from a pool of other classes, and remembers which
 * class it came from. Initialize loads the pool and, when a replacement class ID is already saved
 * in relic persistent state, restores the matching class data. PurgeStarterDeck chooses a new
 * champion and saves its class ID. GetReplacementMainClassData returns whichever class was last
 * set.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public sealed class RelicEffectReplaceChampion : RelicEffectBase, IRelicEffect, IPurgeDeckRelicEffect
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardPool),
				new PropDescription("Champion Pool", "")
			}
		};
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		this.championCards = relicEffectData.GetParamCardPool().GetAllChoices(new List<CardData>());
		// If AllGameManagers.Instance or its save manager is absent, no saved replacement is
		// restored.
		SaveManager saveManager = AllGameManagers.Instance?.GetSaveManager();
		
		RelicPersistentState relicPersistentState = saveManager?.GetRelicPersistentState();
		string replacementMainClassId;
		if (relicPersistentState == null)
		{
			replacementMainClassId = null;
		}
		else
		{
			replacementMainClassId = relicPersistentState.GetReplacementMainClassId();
		}
		string classId = replacementMainClassId;
		if (classId != null)
		{
			this.mainClassReplacement = saveManager?.GetAllGameData().FindClassData(classId);
		}
	}

	public void PurgeStarterDeck(RelicEffectParams relicEffectParams)
	{
		SaveManager saveManager = relicEffectParams.saveManager;
		RelicPersistentState relicPersistentState = saveManager.GetRelicPersistentState();
		ClassData primaryClass = saveManager.GetMainClass();
		ClassData secondaryClass = saveManager.GetSubClass();
		// Champions linked to the current main class or sub class are dropped, so the replacement
		// always comes from a different class.
		this.championCards = this.championCards.Where((CardData c) => c.GetLinkedClass() != primaryClass && c.GetLinkedClass() != secondaryClass).ToList<CardData>();
		List<CardState> deckState = saveManager.GetDeckState();
		// The deck is walked from the end so RemoveAt does not shift entries not yet visited. The
		// break limits the swap to the first matching champion found.
		for (int i = deckState.Count - 1; i >= 0; i--)
		{
			CardState cardState = deckState[i];
			if (cardState.IsChampionCard() && cardState.GetLinkedClassID() == primaryClass.GetID())
			{
				deckState.RemoveAt(i);
				this.championCards.Shuffle(RngId.SetupRun);
				// The last card of the shuffled pool is taken and then removed from the pool. The
				// pool must be non-empty at this point.
				int index = this.championCards.Count - 1;
				CardData cardData = this.championCards[index];
				this.mainClassReplacement = cardData.GetLinkedClass();
				relicPersistentState?.SetReplacementMainClassId(this.mainClassReplacement.GetID());
				saveManager.AddCardToDeck(cardData, null, false, 0, false, false, true, false, true);
				this.championCards.RemoveAt(index);
				break;
			}
		}
	}

	public ClassData GetReplacementMainClassData()
	{
		return this.mainClassReplacement;
	}

	private List<CardData> championCards;

	private ClassData mainClassReplacement;
}
