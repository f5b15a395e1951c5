/*
 * Shows a placeholder for a card the player cannot see. Set picks a title, message, lock icon and
 * label from the card's linked class and unlock level, stores them as the only tooltip entry, and
 * chooses a silhouette by card type and rarity. There are three cases: a card with no class, or
 * one flagged unlocked, gets the unknown-card text; otherwise an unlock level of 2 or more gives
 * the level-locked text and anything lower the class-locked text. Tooltip settings are fixed:
 * always enabled, on the right, centred, with no offset or delay. Clear only hides the object.
 */
using System.Collections.Generic;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LockedCardUI : MonoBehaviour, ITooltipProvider
{
    [SerializeField] private Image cardBackground;
    [SerializeField] private Image lockedCardHighlight;

    [SerializeField] private GameObject classIconRoot;
    [SerializeField] private Image classIcon;

    [SerializeField] private Image lockIcon;
    [SerializeField] private TMP_Text lockLabel;

    [Space]
    [SerializeField] private Sprite lockedSprite;
    [SerializeField] private Sprite undiscoveredSprite;

    [Space]
    [SerializeField] private Sprite championSilhouette;
    [SerializeField] private Sprite unitSilhouette;
    [SerializeField] private Sprite spellSilhouette;
    [SerializeField] private Sprite equipmentSilhouette;
    [SerializeField] private Sprite junkSilhouette;
    [SerializeField] private Sprite blightSilhouette;
    [SerializeField] private Sprite roomSilhouette;

    /// <summary>
    /// Localization keys; the localized title and message strings are used as format patterns.
    /// </summary>
    private static string UNKNOWN_TITLE_KEY = "Compendium_UnknownCardTitle";
    private static string UNKNOWN_MESSAGE_KEY = "Compendium_UnknownCardMessage";
    private static string LOCKED_TITLE_KEY = "Compendium_LockedCardTitle";
    private static string LOCKED_LEVEL_MESSAGE_KEY = "Compendium_LockedCardMessage_Level";
    private static string LOCKED_CLASS_MESSAGE_KEY = "Compendium_LockedCardMessage_Class";
    private static string LOCKED_LABEL_KEY = "Compendium_LockedCardLabel";
    private static string UNKNOWN_LABEL_KEY = "Compendium_UnknownCardLabel";
    private static string CLASSLESS_KEY = "NonClass";

	public List<TooltipContent> Tooltips { get; } = new List<TooltipContent>();

	public Signal ClearTooltipsSignal { get; } = new Signal();

	public bool TooltipsEnabled => true;

	public TooltipSide TooltipSide => TooltipSide.Right;

	public float TooltipSidePivot => 0.5f;

	public float TooltipAdditionalOffset => 0f;

	public float TooltipDelay => 0f;

	private IGameUIComponent _selectableUI;
	/// <summary>
	/// Looked up on first access and cached; while nothing is found the lookup repeats on each
	/// access.
	/// </summary>
	public IGameUIComponent SelectableUI => (_selectableUI != null) ? _selectableUI : (_selectableUI = GetComponent<IGameUIComponent>());

	public void Set(CardData data, bool unlocked)
	{
        gameObject.SetActive(true);

		// Unknown
		ClassData classData = data.GetLinkedClass();
		string titleText;
		string messageText;
        // An unlocked card takes this branch too, so only locked cards that have a class reach the
        // lock messages.
        if (classData == null || unlocked)
        {
            // Argument {0} is the class title, or the localized classless name when the card has
            // no linked class.
            titleText = string.Format(UNKNOWN_TITLE_KEY.Localize(), classData?.GetTitle() ?? CLASSLESS_KEY.Localize());
			messageText = UNKNOWN_MESSAGE_KEY.Localize();
            if (lockIcon)
            {
                lockIcon.sprite = undiscoveredSprite;
            }

			if (lockLabel)
			{
                lockLabel.SetTextSafe(UNKNOWN_LABEL_KEY.Localize());
			}
        }
		// Locked by Level
		else if (data.GetUnlockLevel() >= 2)
		{
			titleText = string.Format(LOCKED_TITLE_KEY.Localize(), classData.GetTitle());
			messageText = string.Format(LOCKED_LEVEL_MESSAGE_KEY.Localize(), classData.GetTitle(), data.GetUnlockLevel());
			if (lockIcon)
			{
                lockIcon.sprite = lockedSprite;
            }

			if (lockLabel)
			{
                lockLabel.SetTextSafe(LOCKED_LABEL_KEY.Localize());
			}
		}
		// Locked by Class
		else
		{
			titleText = string.Format(LOCKED_TITLE_KEY.Localize(), classData.GetTitle());
			messageText = string.Format(LOCKED_CLASS_MESSAGE_KEY.Localize(), classData.GetTitle());
			if (lockIcon)
			{
                lockIcon.sprite = lockedSprite;
            }

			if (lockLabel)
			{
                lockLabel.SetTextSafe(LOCKED_LABEL_KEY.Localize());
			}
		}

        // Cleared first so reusing this object for another card replaces the tooltip instead of
        // adding a second one.
        Tooltips.Clear();
        Tooltips.Add(new TooltipContent(titleText, messageText));

		if (cardBackground)
        {
			// Rarity only matters for monsters, where a champion gets its own silhouette.
			bool champion = data.GetRarity() == CollectableRarity.Champion;
            if (data.GetCardType() == CardType.Monster)
            {
                cardBackground.sprite = champion ? championSilhouette : unitSilhouette;
            }
            else if (data.GetCardType() == CardType.Spell)
            {
                cardBackground.sprite = spellSilhouette;
            }
            else if (data.GetCardType() == CardType.Equipment)
            {
                cardBackground.sprite = equipmentSilhouette;
            }
            else if (data.GetCardType() == CardType.Blight)
            {
                cardBackground.sprite = blightSilhouette;
            }
            else if (data.GetCardType() == CardType.TrainRoomAttachment)
            {
                cardBackground.sprite = roomSilhouette;
            }
            else
            {
                // Every other card type falls back to the junk silhouette.
                cardBackground.sprite = junkSilhouette;
            }
            // The highlight copies the background shape, and is only updated when a background
            // image is assigned.
            lockedCardHighlight.sprite = cardBackground.sprite;
		}

		// Hides the class icon area for classless cards.
		classIconRoot?.SetActive(classData != null);
		if (classIcon)
		{
			// Null for a classless card, which clears the sprite.
			classIcon.sprite = classData?.GetIconSilhouette();
		}
	}

	public void Clear()
	{
        gameObject.SetActive(false);
	}
}
