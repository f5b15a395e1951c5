/*
 * A button that holds an on/off value, moving a handle and dimming labels to show it, and
 * announcing changes through OnToggle.
 */
using TMPro;
using UnityEngine;

namespace LansaLix {
    public class GameUISelectableToggle : GameUISelectableButton {
        public Signal<bool> OnToggle { get; } = new Signal<bool>();

        [SerializeField]
        private RectTransform handle;
        
        [SerializeField]
        private TMP_Text onLabel;
        
        [SerializeField]
        private TMP_Text offLabel;

        [SerializeField]
        private bool _isOn;
        public bool isOn
        {
            get { return _isOn; }
            // Every assignment refreshes the visuals and dispatches OnToggle, even when the value
            // does not change.
            set
            {
                _isOn = value;
                RefreshToggle();
                OnToggle.Dispatch(_isOn);
            }
        }
        
        [SerializeField]
        private string ToggleOnSFXCue;
        
        [SerializeField]
        private string ToggleOffSFXCue;
        
        public bool Toggle() {
            isOn = !isOn;
            // The cue is chosen from the new value, so switching off plays ToggleOffSFXCue.
            SoundManager.PlaySfxSignal.Dispatch(isOn ? ToggleOnSFXCue : ToggleOffSFXCue);
            return isOn;
        }

        private const float DISABLED_TEXT_ALPHA = 0.333f;
        
        public void RefreshToggle()
        {
            if (handle != null)
            {
                // Pivot and both anchors share this x, pinning the handle to the left edge when on
                // (0) and the right edge when off (1) while stretching it over the full height.
                float target = (isOn ? 0f : 1f);
                handle.pivot           = new Vector2(target, 0.5f);
                handle.anchorMin       = new Vector2(target, 0f);
                handle.anchorMax       = new Vector2(target, 1f);
            }

            if (onLabel != null)
            {
                onLabel.color = ColorUtil.SetAlpha(onLabel.color, isOn ? 1f : DISABLED_TEXT_ALPHA);
            }

            if (offLabel != null)
            {
                offLabel.color = ColorUtil.SetAlpha(offLabel.color, isOn ? DISABLED_TEXT_ALPHA : 1f);
            }
        }
    }
}
