using LansaLix;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Manages the color of the various buttons in the footers across the game to match the input device mode
/// </summary>
public sealed class UIFooter : MonoBehaviour
{
	private readonly List<GameUISelectableButton> footerButtons = new List<GameUISelectableButton>();

	[SerializeField]
	private Sprite defaultSprite;
	[SerializeField]
	private Sprite navSprite;

	private void Awake()
	{
		footerButtons.Clear();
		// Includes inactive children so footer buttons hidden at Awake still get their sprite
		// swapped when the input mode changes.
		footerButtons.AddRange(GetComponentsInChildren<GameUISelectableButton>(true));
		// Subscribed here and removed in OnDestroy; without the removal the signal would keep
		// calling into a destroyed footer.
		CoreSignals.InputModeChanged.AddListener(HandleInputModeChanged);

		// make sure its initializes properly
		InnerInputModeChanged();
	}

	private void OnDestroy()
	{
		CoreSignals.InputModeChanged.RemoveListener(HandleInputModeChanged);
	}

	private void HandleInputModeChanged(InputDeviceType deviceType, InputDeviceType previousDeviceType)
	{
		InnerInputModeChanged();
	}

	private void InnerInputModeChanged()
	{
		var useNavSprite = InputManager.Inst.currentInputModeUsesNavigation;		
		foreach (GameUISelectableButton button in footerButtons)
		{
			Selectable isButton = button;
			// In navigation mode the button keeps a fixed navSprite and sprite swap is turned off,
			// so focus is shown by other means rather than hover sprites.
			isButton.image.sprite = useNavSprite ? navSprite : defaultSprite;
			isButton.transition = useNavSprite ? Selectable.Transition.None : Selectable.Transition.SpriteSwap;
		}
	}
}
