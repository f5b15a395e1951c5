/*
 * A button with a checked flag whose setter shows or hides the check mark. Toggle flips the flag
 * and plays the on or off sound cue.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LansaLix
{
    public class GameUISelectableCheckbox : GameUISelectableButton
    {
        /// <summary>
        /// The serialized value is not applied to checkMark on load; the mark reflects it only
        /// after the setter or RefreshChecked runs.
        /// </summary>
        [SerializeField]
        private bool _isChecked;

        public bool isChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                _isChecked = value;
                RefreshChecked();
            }
        }

        [SerializeField]
        private Image checkMark;

        [SerializeField]
        private string ToggleOnSFXCue;

        [SerializeField]
        private string ToggleOffSFXCue;

        public bool Toggle()
        {
            isChecked = !isChecked;

            SoundManager.PlaySfxSignal.Dispatch(_isChecked? ToggleOnSFXCue : ToggleOffSFXCue);
            return _isChecked;
        }

        public void RefreshChecked()
        {
            checkMark.gameObject.SetActive(_isChecked);
        }
    }
}
