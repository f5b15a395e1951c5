/*
 * Shows the pyre heart chosen for a run: its name, hud icon, attack, starting health and artifact
 * description. The name and description are mirrored into two tooltip providers and, when one is
 * assigned, an external description label. Set is the entry point, and a null character switches
 * the panel to a random-pyre-heart display that hides ability and health and uses localized
 * fallback text. The canEditPyreHeart flag, written by Set, decides whether the edit button is
 * interactable, whether it is the default selectable and whether ApplyScreenInput lets it dispatch
 * EditButtonTriggeredSignal.
 */
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class PyreHeartInfoUI : MonoBehaviour
{
	[Header("Required Fields")]
	[SerializeField]
	[AssertNotNull]
	private TextMeshProUGUI titleLabel;

	[SerializeField]
	[AssertNotNull]
	private Image pyreHeartIcon;

	/// <summary>
	/// Optional. When assigned, it carries the random icon in place of the pyre heart icon.
	/// </summary>
	[SerializeField]
	private Image secondaryIcon;

	[SerializeField]
	[AssertNotNull]
	private PrimaryAbilityDisplay abilityUI;

	[SerializeField]
	[AssertNotNull]
	private GameObject healthUIObject;

	[SerializeField]
	[AssertNotNull]
	private TextMeshProUGUI healthUILabel;

	[SerializeField]
	[AssertNotNull]
	private TooltipProviderComponent tooltipProvider;

	[SerializeField]
	[AssertNotNull]
	private TooltipProviderComponent tooltipProviderSelectable;

	[SerializeField]
	private GameUISelectableButton editPyreHeartButton;

	[SerializeField]
	private GameUISelectableWithNavigation editPyreHeartSelectable;

	/// <summary>
	/// Overwritten by every Set call, so the inspector value only holds until the first Set.
	/// </summary>
	[SerializeField]
	private bool canEditPyreHeart;

	[SerializeField]
	private TextMeshProUGUI externalDescriptionLabel;

	[SerializeField]
	[LocalizedTextKey]
	private string randomTitleKey = "ScreenPyreHeartSelection_RandomPyreHeart_Title";

	[SerializeField]
	[LocalizedTextKey]
	private string randomDescriptionKey = "ScreenPyreHeartSelection_RandomPyreHeart_Description";

	[SerializeField]
	private Sprite randomIconSprite;

	/// <summary>
	/// Dispatched with the shown character data, which is null while the random display is up.
	/// </summary>
	public readonly Signal<CharacterData> EditButtonTriggeredSignal = new Signal<CharacterData>();

	private bool editable;

	public CharacterData PyreHeartCharacterData { get; private set; }

	/// <summary>
	/// Returns null when editing is off, so no selectable is offered as the default.
	/// </summary>
	public IGameUIComponent GetDefaultGameUISelectable()
	{
		if (!canEditPyreHeart)
		{
			return null;
		}
		return editPyreHeartButton;
	}

	public void Initialize(CharacterData pyreHeartCharacterData, bool editable = false)
	{
		this.editable = editable;
		Set(pyreHeartCharacterData, this.editable);
	}

	public void SetRandomPyreHeart()
	{
		// Clearing the data makes GetDescription fall back to the random description key.
		PyreHeartCharacterData = null;
		TextMeshProHelper.SetLocKey(titleLabel, randomTitleKey);
		abilityUI.gameObject.SetActive(value: false);
		healthUIObject.SetActive(value: false);
		// The random sprite is only shown when both the secondary image and its sprite are
		// assigned. Otherwise neither icon is visible, since the main icon is disabled just below.
		if (secondaryIcon != null && randomIconSprite != null)
		{
			secondaryIcon.enabled = true;
			secondaryIcon.sprite = randomIconSprite;
		}
		pyreHeartIcon.enabled = false;
		tooltipProvider.ClearTooltips();
		tooltipProvider.AddTooltip(new TooltipContent(randomTitleKey.Localize(), randomDescriptionKey.Localize(), TooltipDesigner.TooltipDesignType.Default));
		tooltipProviderSelectable.ClearTooltips();
		tooltipProviderSelectable.AddTooltip(new TooltipContent(randomTitleKey.Localize(), randomDescriptionKey.Localize(), TooltipDesigner.TooltipDesignType.Default));
	}

	public void Set(CharacterData pyreHeartCharacterData, bool setEditable = false)
	{
		canEditPyreHeart = setEditable;
		PyreHeartCharacterData = pyreHeartCharacterData;
		PyreHeartData pyreHeartData = (PyreHeartCharacterData != null) ? PyreHeartCharacterData.GetPyreHeartData() : null;
		if (editPyreHeartButton != null)
		{
			editPyreHeartButton.interactable = canEditPyreHeart;
		}
		if (editPyreHeartSelectable != null)
		{
			// The navigation selectable takes over when editing is off, so exactly one of the two
			// is interactable when both are assigned.
			editPyreHeartSelectable.interactable = !canEditPyreHeart;
		}
		if (pyreHeartCharacterData == null)
		{
			SetRandomPyreHeart();
			return;
		}
		abilityUI.gameObject.SetActive(value: true);
		healthUIObject.SetActive(value: true);
		string locKey = ((pyreHeartCharacterData != null) ? pyreHeartCharacterData.GetNameKey() : string.Empty);
		TextMeshProHelper.SetLocKey(titleLabel, locKey);
		if (externalDescriptionLabel != null)
		{
			TextMeshProHelper.SetTextSafe(externalDescriptionLabel, GetDescription());
		}
		pyreHeartIcon.enabled = true;
		if (secondaryIcon != null)
		{
			secondaryIcon.enabled = false;
		}
		Sprite sprite = (pyreHeartCharacterData != null) ? pyreHeartCharacterData.GetPyreHeartData().GetHudSprite() : null;
		pyreHeartIcon.sprite = sprite;
		if (pyreHeartData != null)
		{
			// Attack and starting HP are printed as plain integer strings, and the attack is drawn
			// in the normal attack color.
			Color color = abilityUI.GetColor(PrimaryAbilityDisplay.AttackColor.Normal);
			string attackString = pyreHeartData.GetAttack().ToString();
			abilityUI.Set(pyreHeartCharacterData, attackString, color);
			string text = pyreHeartData.GetStartingHP().ToString();
			TextMeshProHelper.SetTextSafe(healthUILabel, text);
		}
		if (pyreHeartCharacterData != null)
		{
			tooltipProvider.ClearTooltips();
			tooltipProvider.AddTooltip(new TooltipContent(pyreHeartCharacterData.GetName(), GetDescription(), TooltipDesigner.TooltipDesignType.Default));
			tooltipProviderSelectable.ClearTooltips();
			tooltipProviderSelectable.AddTooltip(new TooltipContent(pyreHeartCharacterData.GetName(), GetDescription(), TooltipDesigner.TooltipDesignType.Default));
		}
	}

	private string GetDescription()
	{
		if (PyreHeartCharacterData != null)
		{
			// Expects the character to have pyre heart data with an artifact, since each call in
			// this chain is made without a null check.
			return PyreHeartCharacterData.GetPyreHeartData().GetPyreArtifact().GetDescription();
		}
		return randomDescriptionKey.Localize();
	}

	public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		// A hidden panel declines all input and returns false so the caller can route it
		// elsewhere.
		if (!base.gameObject.activeSelf)
		{
			return false;
		}
		if (canEditPyreHeart && editPyreHeartButton != null && editPyreHeartButton.TryTrigger(mapping, triggeredUI, triggeredMappingID, false, false))
		{
			EditButtonTriggeredSignal.Dispatch(PyreHeartCharacterData);
			return true;
		}
		switch (triggeredMappingID)
		{
		case InputManager.Controls.PointerEnter:
			// With editing off, any hovered component plays the light highlight. With editing on,
			// only hovering the edit button plays the normal one.
			if (triggeredUI != null && (!canEditPyreHeart || triggeredUI.IsGameUIComponent(editPyreHeartButton)))
			{
				SoundManager.PlaySfxSignal.Dispatch(canEditPyreHeart ? "UI_HighlightNormal" : "UI_HighlightLight");
			}
			break;
		case InputManager.Controls.PointerExit:
			// Leaving a component restores the external label to this pyre heart's description and
			// consumes the event.
			if (triggeredUI != null && externalDescriptionLabel != null)
			{
				TextMeshProHelper.SetTextSafe(externalDescriptionLabel, GetDescription(), false);
				return true;
			}
			break;
		}
		return false;
	}
}
