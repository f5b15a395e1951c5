/*
 * Picks a frame sprite by card type and hands it to the base SetSprite.
 */
using UnityEngine;

public sealed class CardTypeSpriteSelector : AbstractSpriteSelector
{
	[SerializeField] private Sprite spell;
	[SerializeField] private Sprite monster;
	[SerializeField] private Sprite champion;
	[SerializeField] private Sprite blight;
	[SerializeField] private Sprite junk;
	[SerializeField] private Sprite equipment;
	[SerializeField] private Sprite trainRoom;

	public void SetCardType(CardType cardType, bool isChampion)
	{
		SetSprite(GetSprite(cardType, isChampion));
	}

	private Sprite GetSprite(CardType cardType, bool isChampion)
	{
		switch (cardType) 
		{
			case CardType.Spell: return spell;
			// The champion flag matters only for monsters, and other types ignore it. Types
			// without a case of their own, such as Invalid, pass null to SetSprite.
			case CardType.Monster: return isChampion ? champion : monster;
			case CardType.Blight: return blight;
			case CardType.Junk: return junk;
			case CardType.Equipment: return equipment;
			case CardType.TrainRoomAttachment: return trainRoom;
			default: return null;
		}
	}
}
