/*
 * Tracks only keys registered through AddKeyData, polling each with Input.GetKey every late update
 * and feeding the result into that key's cached button state. Any held key stamps lastInputTime
 * with the current time; keys never registered read as invalid data or not signaled.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LansaLix
{
    public class CoreInputDriverKeyboard : CoreInputDriver
    {
        private Dictionary<KeyCode, CoreInputDataButton> _keyData = new Dictionary<KeyCode, CoreInputDataButton>();

        private CoreInputDataButton _cachedButton;
        private bool _isActive;

        public override void Initialize()
        {
            lastInputTime = Time.time;
        }

        public override void Dispose()
        {
        }

        /// <summary>
        /// Repeat registrations are ignored, so each key keeps one state object across frames.
        /// </summary>
        public void AddKeyData(KeyCode code)
        {
            if (_keyData.ContainsKey(code) == false)
            {
                _keyData.Add(code, new CoreInputDataButton());
            }
        }

        public override CoreInputDataButton GetButton(KeyCode code)
        {
            if (_keyData.TryGetValue(code, out CoreInputDataButton button))
            {
                return button;
            }

            return CoreInput.invalidButtonData;
        }

        public override bool IsButtonSignaled(KeyCode code, InputGesture gesture)
        {
            CoreInputDataButton button;
            if (_keyData.TryGetValue(code, out button))
            {
                return button.IsGestureSignaled(gesture, InputFilter.None);
            }

            return false;
        }

        public override void OnLateUpdate()
        {
            foreach (var keyData in _keyData)
            {
                _cachedButton = keyData.Value;
                _isActive = Input.GetKey(keyData.Key);
                // A held key refreshes the time on every frame it stays down, not only on the
                // frame it is pressed.
                if (_isActive)
                {
                    lastInputTime = Time.time;
                }

                _cachedButton.UpdateButtonParams(_isActive);
            }
        }
    }
}
