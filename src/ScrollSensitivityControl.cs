/*
 * Wraps a slider for scroll sensitivity in the range 1 to 120 and re-broadcasts each slider change
 * as an int signal.
 */
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

public class ScrollSensitivityControl : MonoBehaviour
{
	public Signal<int> scrollSensitivitySetSignal { get; } = new Signal<int>();
	[SerializeField]
	private SelectableSliderHelper slider;

	private const int SLIDER_MIN = 1;

	private const int SLIDER_MAX = 120;

	private void Start()
	{
		slider.ValueChangedSignal.AddListener(HandleSliderValueSet);
	}

	private void OnDestroy()
	{
		// Removes the listener that Start added, so a destroyed control stops receiving slider
		// changes.
		slider.ValueChangedSignal.RemoveListener(HandleSliderValueSet);
	}

	public void Set(int scrollSensitivity)
	{
		// Out-of-range values are clamped, so 0 becomes 1 and 200 becomes 120.
		scrollSensitivity = CoreUtil.Clamp(scrollSensitivity, 1, SLIDER_MAX);
		slider.Set(scrollSensitivity, 1, SLIDER_MAX);
	}

	public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		if (slider.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
		{
			return true;
		}

		return false;
	}

	private void HandleSliderValueSet(int value)
	{
		DispatchSignal();
	}

	private void DispatchSignal()
	{
		// Sends the slider's current value rather than the value the change handler was given.
		scrollSensitivitySetSignal.Dispatch(slider.Value);
	}
}
