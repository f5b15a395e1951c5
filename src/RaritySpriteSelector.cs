/*
 * Picks a frame sprite from the card type, the rarity and whether a mastery frame applies. It uses
 * an inspector list of containers that hold a plain and a mastered sprite for each rarity.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class RaritySpriteSelector : AbstractSpriteSelector
{
	[Serializable]
	public sealed class SpriteContainer
	{
		[SerializeField] public CardType cardType;
		[SerializeField] public Sprite common;
		[SerializeField] public Sprite commonMastered;
		[SerializeField] public Sprite uncommon;
		[SerializeField] public Sprite uncommonMastered;
		[SerializeField] public Sprite rare;
		[SerializeField] public Sprite rareMastered;
		[SerializeField] public Sprite champion;
		[SerializeField] public Sprite championMastered;
	}
	[SerializeField] private List<SpriteContainer> spriteContainers = new List<SpriteContainer>();

	public void SetRarity(CardType cardType, CollectableRarity rarity, MasteryFrameType masteryType)
	{
		SetSprite( GetSprite(cardType, rarity, masteryType));
	}

	private Sprite GetSprite(CardType cardType, CollectableRarity rarity, MasteryFrameType masteryType)
	{
		foreach (SpriteContainer spriteContainer in spriteContainers)
		{
			// Only the first container with a matching type is consulted. Its rarity switch
			// returns directly, so an unlisted rarity yields null instead of searching further.
			if (spriteContainer.cardType == cardType)
			{
				switch (rarity)
				{
					// Every mastery frame type other than None selects the mastered variant; for
					// example, a rare card with any mastery frame gets rareMastered.
					case CollectableRarity.Common: return masteryType == MasteryFrameType.None ? spriteContainer.common : spriteContainer.commonMastered;
					case CollectableRarity.Uncommon: return masteryType == MasteryFrameType.None ? spriteContainer.uncommon : spriteContainer.uncommonMastered;
					case CollectableRarity.Rare: return masteryType == MasteryFrameType.None ? spriteContainer.rare : spriteContainer.rareMastered;
					case CollectableRarity.Champion: return masteryType == MasteryFrameType.None ? spriteContainer.champion : spriteContainer.championMastered;
					// Starter cards share the common sprites.
					case CollectableRarity.Starter: return masteryType == MasteryFrameType.None ? spriteContainer.common : spriteContainer.commonMastered;
					default: return null;
				}
			}
		}

		return null;
	}
}
