/*
 * Shows four train stats, each as a number colored by whether its modified value is above, below
 * or equal to its base value. They sit inside a panel that is shown only while the pointer is over
 * this component. ApplyScreenInput shows the panel on pointer enter and hides it on pointer exit,
 * and Start and screen changes also hide it. Every visibility change dispatches a cursor style
 * request: examine when shown and default when hidden.
 */
using LansaLix;
using TMPro;
using UnityEngine;

public class TrainStatsUI : MonoBehaviour {
	[SerializeField]
	private GameObject contentRoot;

	[SerializeField]
	private TMP_Text energyPerTurnLabel;
	[SerializeField]
	private TMP_Text deploymentPhaseEnergyPerTurnLabel;
	[SerializeField]
	private TMP_Text cardsPerTurnLabel;
	[SerializeField]
	private TMP_Text capacityPerFloorLabel;

	[Space(10)]
	[SerializeField]
	private Color defaultTextColor;
	[SerializeField]
	private Color increasedTextColor;
	[SerializeField]
	private Color decreasedTextColor;

	private void Start() {
		ToggleVisibility(false);
	}

	public void SetEnergyPerTurn(int baseValue, int modifiedValue)
	{
		SetLabel(energyPerTurnLabel, baseValue, modifiedValue);
	}
	public void SetDeploymentPhaseEnergyPerTurn(int baseValue, int modifiedValue)
	{
		SetLabel(deploymentPhaseEnergyPerTurnLabel, baseValue, modifiedValue);
	}
	public void SetCardsPerTurn(int baseValue, int modifiedValue)
	{
		SetLabel(cardsPerTurnLabel, baseValue, modifiedValue);
	}
	public void SetCapacityPerFloor(int baseValue, int modifiedValue)
	{
		SetLabel(capacityPerFloorLabel, baseValue, modifiedValue);
	}

	public bool ApplyScreenInput(IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		// The input only counts when the triggered component's game object carries this very
		// TrainStatsUI instance.
		if (triggeredUI?.component?.GetComponent<TrainStatsUI>() == this)
		{
			switch (triggeredMappingID)
			{
				case InputManager.Controls.PointerEnter:
					ToggleVisibility(true);
					// Pointer enter reports the input as handled; pointer exit hides the panel but
					// still returns false.
					return true;
				case InputManager.Controls.PointerExit:
					ToggleVisibility(false);
					break;
				default:
					break;
			}
		}
		return false;
	}

	public void HandleScreenChanged()
	{
		ToggleVisibility(false);
	}

    private void ToggleVisibility(bool show) {
		// Skipping unchanged states keeps repeated hide calls from dispatching extra cursor
		// requests.
		if(contentRoot.activeSelf != show) {
			contentRoot.SetActive(show);
			InputManager.cursorStyleRequest.Dispatch(show ? InputManager.CursorStyle.Examine : InputManager.CursorStyle.Default);
		}
	}

	private void SetLabel(TMP_Text label, int baseValue, int modifiedValue) {
		// The label shows only the modified value; the base value only picks the color.
		label.SetTextSafe(LocalizationUtil.FormatNumber(modifiedValue));

		Color colorToUse = defaultTextColor;
		// For example, base 3 with modified 4 uses the increased color, 3 with 2 uses the
		// decreased color, and 3 with 3 uses the default.
		if (modifiedValue > baseValue) {
			colorToUse = increasedTextColor;
		} else if (modifiedValue < baseValue) {
			colorToUse = decreasedTextColor;
		}

		label.color = colorToUse;
	}
}
