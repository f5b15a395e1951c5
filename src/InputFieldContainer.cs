/*
 * Wraps a text input field and its trigger button so screen input can enter, edit and leave the
 * field. ApplyScreenInput lets the button activate the field first. While the field is focused or
 * selected, it takes keyboard and gamepad input and leaves the field on a click, on Tab, Return or
 * Escape, or on Close or Cancel. Activation tries the platform virtual keyboard, which hands its
 * text back through a callback, and otherwise focuses the field itself. Leaving hands selection
 * back to the trigger button when navigation is in use or the field is still selected.
 */
using TMPro;
using UnityEngine;

public class InputFieldContainer
	: MonoBehaviour
{
	[SerializeField]
	private string fieldTitleLocalizationKey;
	[SerializeField]
	private string fieldDescriptionLocalizationKey;
	[SerializeField]
	private LansaLix.GameUISelectableInputField inputField;
	[SerializeField]
	private LansaLix.GameUISelectableButton triggerButton;

	private bool activated;
	private Color initialCaretColor;

	public LansaLix.GameUISelectableButton button => triggerButton;
	public TMP_InputField.OnChangeEvent onValueChanged => inputField.onValueChanged;

	public string text
	{
		get => inputField.text;
		set => inputField.text = value;
	}

	/// <summary>
	/// Returns true when this container handled the input and false when it did nothing with it.
	/// </summary>
	public bool ApplyScreenInput(LansaLix.CoreInputControlMapping mapping, LansaLix.IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		if (triggerButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
		{
			ActivateInputField();
			return true;
		}
		// A field that is selected but not focused skips this block for keyboard mappings where
		// IsNotHeld is true, so those reach the Return check below.
		if (inputField.isFocused || (InputManager.Inst.IsGameUIComponentSelected(inputField)
			&& !(mapping.deviceID == LansaLix.InputDeviceType.Keyboard && mapping.IsNotHeld())))
		{
			if (mapping.IsID(InputManager.Controls.Clicked))
			{
				DeactivateInputField();
				return true;
			}
			// Only reached while focused: every such keyboard input is consumed, but only Tab,
			// Return and Escape also leave the field.
			if (mapping.deviceID == LansaLix.InputDeviceType.Keyboard && mapping.IsNotHeld())
			{
				switch (mapping.keyCode)
				{
					case KeyCode.Tab:
					case KeyCode.Return:
					case KeyCode.Escape:
						DeactivateInputField();
						break;
				}
				return true;
			}
			if (mapping.deviceID == LansaLix.InputDeviceType.Gamepad)
			{
				if (triggeredMappingID == InputManager.Controls.Close
					|| triggeredMappingID == InputManager.Controls.Cancel)
				{
					DeactivateInputField();
				}
				return true;
			}
		}
		else if (!inputField.isFocused && mapping.deviceID == LansaLix.InputDeviceType.Keyboard && mapping.IsNotHeld() && InputManager.Inst.IsGameUIComponentSelected(inputField))
		{
			if (mapping.keyCode == KeyCode.Return)
				ActivateInputField();
			return true;
		}
		return false;
	}

	public void Clear()
	{
		text = null;
	}

	private void ActivateInputField()
	{
		// If the platform shows no virtual keyboard, the in-scene field takes focus instead. A
		// missing localization key passes a null title or description.
		if (!LansaLix.AppManager.PlatformServices.TryShowVirtualKeyboard(fieldTitleLocalizationKey?.Localize(), fieldDescriptionLocalizationKey?.Localize(), text, HandleVirtualKeyboardText))
		{
			inputField.ActivateInputField();
		}
	}

	private void DeactivateInputField()
	{
		if (InputManager.Inst.currentInputModeUsesNavigation)
		{
			InputManager.Inst.SelectGameUIComponent(triggerButton);
		}
		else
		{
			inputField.DeactivateInputField();
			if (InputManager.Inst.IsGameUIComponentSelected(inputField))
			{
				InputManager.Inst.SelectGameUIComponent(triggerButton);
			}
		}
	}

	/// <summary>
	/// Virtual keyboard callback: stores the entered text, then leaves the field as a Return press
	/// would.
	/// </summary>
	private void HandleVirtualKeyboardText(string text)
	{
		inputField.text = text;
		DeactivateInputField();
	}
}
