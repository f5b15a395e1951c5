/*
 * Chooses a frame sprite from a card's type and class style. The inspector list holds one
 * container per card type, each with a sprite for every class style plus a no-class fallback.
 * SetStyle passes the matching sprite to the base SetSprite.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

public sealed class ClassSpriteSelector : AbstractSpriteSelector
{
	[Serializable]
	public sealed class SpriteContainer
	{
		[SerializeField] public CardType cardType;
		[SerializeField] public Sprite noClass;

		/// <summary>
		/// FormerlySerializedAs keeps sprites that were saved under the older field names attached
		/// to these renamed fields.
		/// </summary>
		[FormerlySerializedAs("class1")]
		[SerializeField] public Sprite hellhornedSprite;
		[FormerlySerializedAs("class2")]
		[SerializeField] public Sprite awokenSprite;
		[FormerlySerializedAs("class3")]
		[SerializeField] public Sprite remnantSprite;
		[FormerlySerializedAs("class4")]
		[SerializeField] public Sprite stygianSprite;
		[FormerlySerializedAs("class5")]
		[SerializeField] public Sprite umbraSprite;
		[FormerlySerializedAs("class6")]
		[SerializeField] public Sprite wurmkinSprite;

		[SerializeField] public Sprite banishedSprite;
		[SerializeField] public Sprite pyreborneSprite;
		[SerializeField] public Sprite lunacovenSprite;
		[SerializeField] public Sprite underlegionSprite;
		[SerializeField] public Sprite lazarusleagueSprite;
		[SerializeField] public Sprite railforgedSprite;
	}
	
	[SerializeField] private List<SpriteContainer> spriteContainers = new List<SpriteContainer>();

	public void SetStyle(CardType cardType, ClassCardStyle classCardStyle)
	{
		SetSprite(GetSprite(cardType, classCardStyle));
	}

	private Sprite GetSprite(CardType cardType, ClassCardStyle classCardStyle)
	{
		// The first container whose card type matches decides the result, and later containers
		// with the same type are never read. If no container matches, the result is null.
		foreach (SpriteContainer spriteContainer in spriteContainers)
		{
			if (spriteContainer.cardType == cardType)
			{
				switch (classCardStyle) 
				{ 
					case ClassCardStyle.Hellhorned: return spriteContainer.hellhornedSprite; 
					case ClassCardStyle.Awoken: return spriteContainer.awokenSprite;
					case ClassCardStyle.Remnant: return spriteContainer.remnantSprite;
					case ClassCardStyle.Stygian: return spriteContainer.stygianSprite;
					case ClassCardStyle.Umbra: return spriteContainer.umbraSprite;
					case ClassCardStyle.Wurmkin: return spriteContainer.wurmkinSprite;
					case ClassCardStyle.Banished: return spriteContainer.banishedSprite;
					case ClassCardStyle.Pyreborne: return spriteContainer.pyreborneSprite;
					case ClassCardStyle.LunaCoven: return spriteContainer.lunacovenSprite;
					case ClassCardStyle.Underlegion: return spriteContainer.underlegionSprite;
					case ClassCardStyle.LazarusLeague: return spriteContainer.lazarusleagueSprite;
					case ClassCardStyle.Railforged: return spriteContainer.railforgedSprite;

					// Any style without a case of its own falls back to that container's noClass
					// sprite.
					default: return spriteContainer.noClass;
				}
			}
		}

		return null;
	}
}
