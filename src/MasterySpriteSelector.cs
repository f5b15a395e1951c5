/*
 * Chooses a mastery frame sprite from a card type, a champion flag and a mastery frame type. It
 * searches a reorderable list of containers, each holding per-mastery sprite dictionaries for
 * normal and champion cards.
 */
using System;
using Malee;
using RotaryHeart.Lib.SerializableDictionary;
using UnityEngine;

public sealed class MasterySpriteSelector : AbstractSpriteSelector
{
	[Serializable]
	public sealed class MasteryVariant : SerializableDictionaryBase<MasteryFrameType, Sprite> { }

	[Serializable]
	public sealed class SpriteContainer
	{
		[SerializeField] public CardType cardType;
		[SerializeField] public MasteryVariant masteredVariants;
		[SerializeField] public MasteryVariant masteredChampionVariants;
	}

	[Serializable]
	public sealed class ReorderableSpriteContainerList : ReorderableArray<SpriteContainer> { }
	[SerializeField][Reorderable] private ReorderableSpriteContainerList spriteContainers;

	public void SetMastery(CardType cardType, bool isChampion, MasteryFrameType masteryType)
	{
		SetSprite(GetSprite(cardType, isChampion, masteryType));
	}

	private Sprite GetSprite(CardType cardType, bool isChampion, MasteryFrameType masteryType)
	{
		foreach (SpriteContainer spriteContainer in spriteContainers)
		{
			// A container typed Invalid matches every card type, so list order decides precedence.
			// If a matching container has neither the requested sprite nor a None entry, the
			// search moves on to the next container.
			if (spriteContainer.cardType == cardType || spriteContainer.cardType == CardType.Invalid)
			{
				MasteryVariant masteryContainer = isChampion && cardType == CardType.Monster ? spriteContainer.masteredChampionVariants : spriteContainer.masteredVariants;
				if (masteryContainer.TryGetValue(masteryType, out var container))
				{
					return container;
				}
				else if (spriteContainer.masteredVariants.TryGetValue(MasteryFrameType.None, out var result))
				{
					return result;
				}
			}
		}

		return null;
	}
}
