/*
 * Wraps one mode's play button, routing input, spinner and interactability to the same
 * ProcessingSpinnerButton. TryTrigger reports whether this input activated the button.
 */
using LansaLix;
using UnityEngine;

public class GameModeOption : MonoBehaviour
{
	[SerializeField, AssertNotNull]
	private ProcessingSpinnerButton playButton;
	
	public IGameUIComponent GetDefaultGameUISelectable()
	{
		return playButton.Button;
	}

	public bool TryTrigger(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		return playButton.Button.TryTrigger(mapping, triggeredUI, triggeredMappingID);
	}

	public void ToggleSpinner(bool active)
	{
		playButton.ToggleSpinner(active);
	}

	public void SetInteractable(bool interactable)
	{
		playButton.Interactable = interactable;
	}
}
