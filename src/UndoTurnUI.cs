/*
 * Holds the state of an undo-turn button. It stores the undo counts, can block presses with a
 * mutator-named tooltip, and toggles interactability and navigation on the button component.
 */
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

public sealed class UndoTurnUI : MonoBehaviour, IGameUISubComponent
{
	[SerializeField]
	[AssertNotNull]
	private LocalizedTooltipProvider tooltip;

	private GameUISelectableButton button;

	/// <summary>
	/// Looked up once and then cached on first use.
	/// </summary>
	public GameUISelectableButton Button => button ?? (button = GetComponent<GameUISelectableButton>());

	public bool Active { get; private set; }

	private int numUndosUsed;
	private int numUndosMax;
	private bool isDisabledByMutator;

	public bool HasUndos() {
		return true;
	}

	public void SetUndos(int setNumUndosUsed, int setNumUndosMax)
	{
		numUndosUsed = setNumUndosUsed;
		numUndosMax = setNumUndosMax;
	}

	public void SetDisabledByMutator(MutatorState mutatorState)
	{
		// Any non-null mutator disables pressing; the tooltip body is the localized text formatted
		// with that mutator's name.
		isDisabledByMutator = mutatorState != null;
		tooltip.SetTitleOverrideText(isDisabledByMutator, string.Empty);
		tooltip.SetBodyOverrideText(isDisabledByMutator, isDisabledByMutator ? string.Format("HudTooltip_UndoDisabled_Body".Localize(), mutatorState.GetName()) : string.Empty);
		Button.SetDisablePressed(isDisabledByMutator);
	}

	public void SetActive(bool active)
	{
		// We need to do this check since we can have this set up and turn off canInteract
		bool alreadyActive = true;
		if (Button)
		{
			alreadyActive = Button.interactable == active;
		}
		// Returns early only when both the Active flag and the button's interactable state already
		// match. A mismatch, such as interactable changed elsewhere, is reapplied.
		if (active == Active && alreadyActive) { return; }

		if (Button)
		{
			Button.interactable = active;
		}
		Active = active;
	}

	public void ToggleNavigation(bool isActive)
	{
		if (Button != null)
		{
			Button.ToggleNavigation(isActive);
			Button.interactable = isActive;
			Button.enabled = isActive;
		}
	}
}
