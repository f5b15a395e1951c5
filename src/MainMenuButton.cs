/*
 * Plays animator triggers for a main-menu button when its state changes, and also holds its lock
 * state, label, menu sprites, slot type and tutorial highlight rect. The listener is added in
 * Start and removed in OnDestroy. A button that can be locked plays no trigger until SetLocked has
 * run once, so it never animates a guessed lock state. Locked plays "Disabled". Otherwise the
 * trigger is Pressed, then Highlighted (hover without navigation, selection with navigation), then
 * Normal.
 */
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Manages the MainMenuButton button object on Main Menu
public sealed class MainMenuButton
	: MonoBehaviour
{
	[SerializeField, AssertNotNull]
	private GameUISelectableButton button;
	[SerializeField]
	private RectTransform tutorialHighlightRect;
	[SerializeField]
	private TextMeshProUGUI label;
	[SerializeField]
	private Image imageMenuUnlocked;
	[SerializeField]
	private Image imageMenuActive;
	[SerializeField]
	private DialogueSlotType dialogueSlotType;
	[SerializeField]
	private bool canBeLocked;

	/// <summary>
	/// Set by the first SetLocked call and never cleared.
	/// </summary>
	private bool isLockedStateInitialized;

	public GameUISelectableButton Button => button;

	void Start()
	{
		button.StateChangedSignal.AddListener(OnButtonsStateChanged);
	}

	void OnDestroy()
	{
		button.StateChangedSignal.RemoveListener(OnButtonsStateChanged);
	}

	public void ResetButton()
	{
		// Makes the button visible, interactable and its label opaque again without changing the
		// lock state.
		button.gameObject.SetActive(true);
		button.interactable = true;
		if (label != null)
		{
			label.alpha = 1;
		}
	}

	public void SetLocked(bool locked)
	{
		isLockedStateInitialized = true;
		button.SetState(locked
			? GameUISelectableButton.State.Locked
			: GameUISelectableButton.State.Normal
			, forceRefresh: false);
	}

	public bool IsLocked()
	{
		return button.state == GameUISelectableButton.State.Locked;
	}

	private void OnButtonsStateChanged()
	{
		var shouldActuallyShowCurrentState = !canBeLocked || isLockedStateInitialized;
		var animator = button.animator;
		if (animator
			&& shouldActuallyShowCurrentState)
		{
			if (IsLocked())
			{
				animator.SetTrigger("Disabled");
				return;
			}

			if (button.IsSelectionStatePressed())
			{
				animator.SetTrigger("Pressed");
			}
			else if ((!InputManager.Inst.currentInputModeUsesNavigation && button.IsCurrentlyHighlighted())
				|| (InputManager.Inst.currentInputModeUsesNavigation && button.IsCurrentlySelected()))
			{
				animator.SetTrigger("Highlighted");
			}
			else
			{
				animator.SetTrigger("Normal");
			}
		}
	}

	public DialogueSlotType GetSlotType()
	{
		return dialogueSlotType;
	}

	public RectTransform GetTutorialHighlightRect()
	{
		return tutorialHighlightRect;
	}

	public void SetMenuImages(Sprite unlockedSprite, Sprite activeSprite)
	{
		// Both images must be assigned. If only one is set, neither sprite changes.
		if (imageMenuUnlocked != null && imageMenuActive != null)
		{
			imageMenuUnlocked.sprite = unlockedSprite;
			imageMenuActive.sprite = activeSprite;
		}
	}
}
