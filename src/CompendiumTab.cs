/*
 * A logbook tab that carries the Section it opens. CompendiumScreen finds it by that Section and
 * calls SetSelected, and the tab's button state changes drive its animator triggers.
 */
using UnityEngine;
using UnityEngine.UI;
using LansaLix;

public sealed class CompendiumTab : MonoBehaviour
{
	[SerializeField]
	[UnityEngine.Serialization.FormerlySerializedAs("_section")]
	private CompendiumScreen.Section section;

	[SerializeField]
	[AssertNotNull]
	private GameUISelectableButton button;

	public CompendiumScreen.Section Section => section;

	public GameUISelectableButton Button => button;

	private void Start()
	{
		// Hooked in Start and unhooked in OnDestroy to match.
		button.StateChangedSignal.AddListener(OnButtonsStateChanged);
	}

	private void OnDestroy()
	{
		button.StateChangedSignal.RemoveListener(OnButtonsStateChanged);
	}

	public void SetSelected(bool selected)
	{
		// The current tab is made non-interactable so it cannot be clicked again.
		Button.interactable = !selected;
	}

	private void OnButtonsStateChanged()
	{
		Animator animator = button.animator;
		if (animator != null)
		{
			// Trigger priority: pressed first, then highlighted, then disabled, otherwise normal.
			// Highlighted means pointer hover in pointer mode and the current selection in
			// navigation mode.
			if (button.IsSelectionStatePressed())
			{
				animator.SetTrigger("Pressed");
			}
			else if ((!InputManager.Inst.currentInputModeUsesNavigation && button.IsCurrentlyHighlighted()) || (InputManager.Inst.currentInputModeUsesNavigation && button.IsCurrentlySelected()))
			{
				animator.SetTrigger("Highlighted");
			}
			else if (!button.interactable)
			{
				animator.SetTrigger("Disabled");
			}
			else if (button.interactable)
			{
				animator.SetTrigger("Normal");
			}
		}
	}
}
