/*
 * One soul slot in the HUD: fills the icons and tooltips from a soul state and can show a bouncing
 * prompt asking the player to equip the soul. Set activates the object, then clears and hides it
 * when the save manager, the soul state or its soul data is missing. Otherwise it asks SoulHelper
 * whether the soul is attached and whether the player can attach it, and builds the tooltip list
 * from those answers. The prompt's anchored position is captured in Awake and restored whenever
 * the prompt is shown or hidden.
 */
using UnityEngine;
using UnityEngine.UI;
using LansaLix;
using DG.Tweening;
using IEVO.UI.uGUIDirectedNavigation;

public class SoulHudItemUI : MonoBehaviour, IDataView<SoulState, SaveManager>
{
	[SerializeField][AssertNotNull]
	private GameUISelectableButton soulItemButton = null;
	public GameUISelectableButton SoulItemButton => soulItemButton;
	[SerializeField][AssertNotNull]
	private Image soulIcon = null;
	[SerializeField][AssertNotNull]
	private Image soulTypeIcon = null;
	[SerializeField][AssertNotNull]
	private TooltipProviderComponent soulTooltipProvider = null;
	[SerializeField][AssertNotNull]
	private GameObject soulEquipPrompt = null;

	[SerializeField]
	[LocalizedTextKey]
	[Space(10)]
	private string notEquippedKey = string.Empty;
	[SerializeField]
	[LocalizedTextKey]
	private string equippedToKey = string.Empty;
	[SerializeField]
	[LocalizedTextKey]
	private string noEligibleCardsKey = string.Empty;

	[SerializeField][AssertNotNull]
	private RectTransform soulEquipPromptTransform = null;
	[SerializeField][AssertNotNull]
	private DirectedNavigation directedNavigation = null;
	public DirectedNavigation DirectedNavigation => directedNavigation;
	[SerializeField]
	private float promptBounceHeight;
	[SerializeField]
	private float promptBounceDuration;
	private SoulState soulState = null;
	private Vector2 originalPromptPosition;

	void Awake()
	{
		// Recorded once, so the relative bounce always starts from the same spot.
		originalPromptPosition = soulEquipPromptTransform.anchoredPosition;
	}
	
	public void Set(SoulState setSoulState, SaveManager setSaveManager, int index)
	{
		gameObject.SetActive(true);

		if (setSaveManager == null)
		{
			Clear();
			return;
		}

		if (setSoulState == null)
		{
			Clear();
			return;
		}
		
		// Stored before the soul data check, so GetSoulState still returns this state if the item
		// then clears for missing data; the earlier returns leave the previous state in place.
		soulState = setSoulState;

		var soulData = setSoulState.GetSoulData();
		if (soulData == null)
		{
			Clear();
			return;
		}

		soulIcon.sprite = soulData.GetIconSmall();
		soulTypeIcon.sprite = soulData.GetSoulTypeIcon();

		// cardState is the out value used below for the card name when the soul is equipped.
		var isSoulEquipped = SoulHelper.GetIsSoulEffectAttached(setSoulState, setSaveManager, out var cardState);
		var canPlayerAttachSoul = SoulHelper.CanPlayerAttachSoulEffect(setSoulState, setSaveManager);
		SetupTootips(setSoulState, cardState, isSoulEquipped, canPlayerAttachSoul);
	}

	public void Clear()
	{
		gameObject.SetActive(false);
		soulIcon.sprite = null;
		soulTypeIcon.sprite = null;
		soulTooltipProvider.ClearTooltips();
		soulEquipPrompt.SetActive(false);
	}

	public void ShowPromptToEquipSoul(bool prompt)
	{
		soulEquipPrompt.SetActive(prompt);
		if(prompt)
		{
			// Killing first stops any running loop, so repeated calls do not stack two bounces.
			soulEquipPromptTransform.DOKill();
			soulEquipPromptTransform.anchoredPosition = originalPromptPosition;
			// A relative yoyo loop with no end: it moves up by promptBounceHeight and back, one
			// leg per promptBounceDuration, until it is killed.
			soulEquipPromptTransform.DOAnchorPosY(promptBounceHeight, promptBounceDuration).SetLoops(-1, LoopType.Yoyo).SetEase(Ease.OutBack).SetRelative(true);
		}
		else
		{
			soulEquipPromptTransform.DOKill();
			soulEquipPromptTransform.anchoredPosition = originalPromptPosition;
		}
	}

	public SoulState GetSoulState()
	{
		return soulState;
	}

	public GameUISelectableButton GetSoulItemButton()
	{
		return soulItemButton;
	}

	private void SetupTootips(SoulState setSoulState, CardState cardState, bool isSoulEquipped, bool canPlayerAttachSoul)
	{
		// Clearing first means each Set rebuilds the tooltip list from scratch instead of
		// appending to the old one.
		soulTooltipProvider.ClearTooltips();

		if (setSoulState != null)
		{
			string soulName = setSoulState.GetName();
			string soulDescription = setSoulState.GetDescription();
			soulTooltipProvider.SetTooltipLocalized(soulName, soulDescription);
		}

		// Three outcomes follow: not equipped and not attachable gives a negative
		// no-eligible-cards entry plus a positive not-equipped entry; not equipped but attachable
		// gives only the not-equipped entry; equipped with a known card gives an equipped-to entry
		// with that card's localized title.
		if (!isSoulEquipped && !canPlayerAttachSoul)
		{
			string noEligibleCards = noEligibleCardsKey.Localize();
			soulTooltipProvider.AddTooltip(new TooltipContent(noEligibleCards, string.Empty, TooltipDesigner.TooltipDesignType.Negative));
		}

		if (!isSoulEquipped)
		{
			string notEquipped = notEquippedKey.Localize();
			soulTooltipProvider.AddTooltip(new TooltipContent(notEquipped, string.Empty, TooltipDesigner.TooltipDesignType.Positive));
		}
		else if (cardState != null)
		{
			string cardName = cardState.GetTitleKey().Localize();
			string equippedTo = string.Format(equippedToKey.Localize(), cardName);
			soulTooltipProvider.AddTooltip(new TooltipContent(equippedTo, string.Empty, TooltipDesigner.TooltipDesignType.Positive));
		}
	}
}
