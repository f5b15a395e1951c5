using UnityEngine;
using LansaLix;

// Interface that dispatches volumeSetSignal anytime a change to either the value OR mute status is made.
public class VolumeControl : MonoBehaviour {

    const int SLIDER_INCREMENTS = 100;

	[SerializeField] SelectableSliderHelper slider;
	[SerializeField] GameUISelectableButton muteButton;
	[SerializeField] SpriteSwapper muteIcon;
	[SerializeField] GameObject muteButtonSizeExpander;
    
    /// <summary>
    /// Kept apart from the slider value so that unmuting restores the previous level instead of
    /// zero.
    /// </summary>
    bool muted; // Save state color the slider's state correctly.

    public Signal<bool, float> volumeSetSignal {
        get;
    } = new();

    void Start() {

        this.slider.ValueChangedSignal.AddListener(this.HandleSliderValueSet);
    }

    void OnDestroy() {

        this.slider.ValueChangedSignal.RemoveListener(this.HandleSliderValueSet);
    }

    /// <summary>
    /// Volume is on a 0 to 1 scale and the slider is on 0 to 100. For example, 0.37 becomes 37, and
    /// 0.005 rounds to 0 or 1 under Unity's banker's rounding.
    /// </summary>
    public void Set(bool muted, float volume){

        this.muted = muted;
        // Setting the slider here may raise ValueChangedSignal, depending on the slider helper. If
        // it does, a muted state would be cleared in HandleSliderValueSet before RefreshMuted
        // runs.
        this.slider.Set(Mathf.RoundToInt(volume * SLIDER_INCREMENTS), 0, SLIDER_INCREMENTS);
        this.RefreshMuted();
    }

    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID) {

        // Check either sub-element of the component, and return early if they handle the event.
        if(this.slider.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID)) {
		
            return true;
        }

        if(this.muteButton.TryTrigger(mapping, triggeredUI, triggeredMappingID)) {

            this.ToggleMuted();
            return true;
        }

        // Input on the Gamepad "A" button should just trigger the mute button when slider is selected.
        if(triggeredMappingID == InputManager.Controls.ContextAction && this.slider.IsSelected()) {

            this.ToggleMuted();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Dispatches even when only mute changes, so listeners get the stored slider value with the
    /// new mute flag.
    /// </summary>
    void ToggleMuted() {

        this.muted = !this.muted;
        this.RefreshMuted();

        this.DispatchSignal();

        SoundManager.PlayButtonActivatedSfxSignal.Dispatch(this.muteButton);
    }

    void RefreshMuted() {

        this.muteIcon.SetAlternativeSprite(this.muted);
        this.muteButtonSizeExpander.SetActive(this.muted);

        this.slider.SetDisabled(this.muted);
        if(this.muted) {

            // While muted the slider shows 0, but its real value is kept for when mute is turned
            // off.
            this.slider.SetOverrideValue(0);
        }
        else {

            this.slider.ClearOverrideValue();
        }
    }

    void HandleSliderValueSet(int value) {

        // We're updating the slider value, so the volume isn't muted.
        if(this.muted) {

            this.muted = false;
            this.RefreshMuted();
        }

        this.DispatchSignal();
    }

    void DispatchSignal() {

        // The output is back on the 0 to 1 scale. For example, a slider value of 50 gives 0.5.
        this.volumeSetSignal.Dispatch(this.muted, this.slider.Value / (float)SLIDER_INCREMENTS);
    }
}
