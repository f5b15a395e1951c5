/*
 * Configures a card frame's visuals from card data. SetUpFrame pushes the card type, rarity,
 * mastery, class style and size into each sprite selector according to its runtime type, sets the
 * four resizers and readies the capacity highlighter. SetTextContent fills the name, card text and
 * faction labels. Three cached strings hold the last text written, so unchanged text is not
 * rewritten. Monster cards use their own name label, every other type uses the non-monster one,
 * and SetTextContent disables whichever label is not in use.
 */
using System.Collections.Generic;
using ExtendedTMPro;
using UnityEngine;

public sealed class CardFrameUI : MonoBehaviour
{
	[SerializeField] private Transform nameplatesTransform;
	[SerializeField] private ExtendedTextMeshProUGUI nameLabelMonster;
	[SerializeField] private ExtendedTextMeshProUGUI nameLabelNonMonster;
	[SerializeField] private GameObject cardTextBacking;
	[SerializeField] private TMPro.TMP_Text cardTextLabel;
	[SerializeField] private TMPro.TMP_Text factionLabel;
	[SerializeField] private LansaLix.TransformResizer cardTextResizer;
	[SerializeField] private LansaLix.TransformResizer capacityResizer;
	[SerializeField] private LansaLix.TransformResizer capacityGlowResizer;
	[SerializeField] private LansaLix.TransformResizer cardImageResizer;
	[Space]
	[SerializeField] private List<AbstractSpriteSelector> spriteSelectors = new List<AbstractSpriteSelector>();
	[SerializeField] private CapacityChangeHighlighter capacityChangeHighlighter;

	/// <summary>
	/// These are the last values written by SetTextContent, compared before each write so that an
	/// unchanged string skips the text update.
	/// </summary>
	private string _cardNameLabelText;
	private string _cardTextLabelText;
	private string _factionLabelText;

	public void SetUpFrame(CardState cardState, bool isChampion, CardUI.MasteryType masteryType, MasteryFrameType masteryFrameType)
	{
		CardType cardType = cardState.GetCardType();

		// Each selector receives only the call that matches its runtime type, and a selector of
		// any other subclass is left unchanged.
		for (int i = 0; i < spriteSelectors.Count; i++)
		{
			if (spriteSelectors[i] is RaritySpriteSelector raritySpriteSelector)
			{
				raritySpriteSelector.SetRarity(cardType, cardState.GetRarityType(), masteryFrameType);
			}
			else if (spriteSelectors[i] is MasterySpriteSelector masterySpriteSelector)
			{
				masterySpriteSelector.SetMastery(cardType, isChampion, masteryFrameType);
			}
			else if (spriteSelectors[i] is ClassSpriteSelector classSpriteSelector)
			{
				classSpriteSelector.SetStyle(cardType, cardState.GetClassStyle());
			}
			else if (spriteSelectors[i] is CapacityMasterySpriteSelector capacityMasterySpriteSelector)
			{
				// Any mastery frame other than None counts as mastered for the capacity sprite.
				capacityMasterySpriteSelector.SetCapacityMastery(cardState.GetSize(), masteryFrameType != MasteryFrameType.None);
			}
			else if (spriteSelectors[i] is CardTypeSpriteSelector cardTypeSpriteSelector)
			{
				cardTypeSpriteSelector.SetCardType(cardType, isChampion);
			}
		}

		// Spells and train room attachments pass 0 as the first dimension and every other type
		// passes 1. The two capacity resizers below pass 0 only for champion monsters, and the
		// card image resizer passes 1 only for spells.
		cardTextResizer.ApplyDimensions(cardType == CardType.Spell || cardType == CardType.TrainRoomAttachment ? 0 : 1, 0, 0, 0);
		capacityResizer.ApplyDimensions((cardType == CardType.Monster && isChampion) ? 0 : 1, 0, 0, 0);
		capacityGlowResizer.ApplyDimensions((cardType == CardType.Monster && isChampion) ? 0 : 1, 0, 0, 0);
		cardImageResizer.ApplyDimensions(cardType != CardType.Spell ? 0 : 1, 0, 0, 0);

		capacityChangeHighlighter.SetUp(cardState);
	}

	private ExtendedTextMeshProUGUI GetNameLabel(CardType cardType)
	{
		if (cardType == CardType.Monster)
		{
			return nameLabelMonster;
		}
		return nameLabelNonMonster;
	}

	public void SetTextContent(CardType cardType, string name, string cardText, string faction = null)
	{
		ExtendedTextMeshProUGUI nameLabel = GetNameLabel(cardType);
		if (nameLabelMonster && nameLabel != nameLabelMonster)
		{
			nameLabelMonster.enabled = false;
		}
		if (nameLabelNonMonster && nameLabel != nameLabelNonMonster)
		{
			nameLabelNonMonster.enabled = false;
		}
		if (nameLabel)
		{
			// A disabled label is rewritten even when the cached name matches, and the redraw call
			// then re-enables it.
			if (!nameLabel.enabled || !string.Equals(_cardNameLabelText, name))
			{
				TextMeshProHelper.SetTextSafe(nameLabel, name);
				_cardNameLabelText = name;

				ForceCurvedTextRedraw(cardType);
			}
		}

		bool hasText = !string.IsNullOrWhiteSpace(cardText);
		if (cardTextLabel)
		{
			// Empty or whitespace text hides the label but keeps both the cache and the old
			// content, so showing the same text again later only reactivates the label.
			if (hasText && !string.Equals(_cardTextLabelText, cardText))
			{
				TextMeshProHelper.SetTextSafe(cardTextLabel, cardText);
				_cardTextLabelText = cardText;
			}

			cardTextLabel.gameObject.SetActive(hasText);
		}

		// Null counts as a value here: switching from a faction to null still writes null and
		// activates the label, and nothing in this method deactivates it.
		if (factionLabel && !string.Equals(_factionLabelText, faction))
		{
			TextMeshProHelper.SetTextSafe(factionLabel, faction);
			factionLabel.gameObject.SetActive(true);
			_factionLabelText = faction;
		}

	}

	public void ForceCurvedTextRedraw(CardType cardType)
	{
		//HACK: Hack fix
		// The curved text has a bug with the initial setting of text that seems to only affect exporting to unique pngs.
		// It's more pronounced when the UI camera swaps between perspective and orthographic, causing the text to look weird.
		// This 'caps' the issue by forcing a redraw of the text when it's time to export cards.
		ExtendedTextMeshProUGUI nameLabel = GetNameLabel(cardType);
		// Besides the redraw, this always sets the label's spacing to -6 and activates its
		// GameObject, so any call makes the name label visible.
		if (nameLabel)
		{
			nameLabel.characterSpacing = -6f; // Forces a redraw cause it makes the text occupy different spacing than originally setup
			nameLabel.enabled = false;
			nameLabel.enabled = true;
			nameLabel.gameObject.SetActive(true);
		}
	}
}
