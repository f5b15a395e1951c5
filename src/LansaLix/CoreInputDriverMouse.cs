/*
 * Polls Unity's legacy Input API in OnLateUpdate and feeds three mouse buttons and two mouse axes
 * into CoreInputDataAxis slots. Buttons go through the axis form of UpdateButtonParams with the
 * pointer position, so tap, drag and the other axis gestures work on them. Axis 0 receives the
 * pointer position, and axis 1 receives the scroll amount captured by OnGUI, which is cleared
 * after each publish. Any detected activity moves lastInputTime to Time.time. Lookups by KeyCode
 * or MouseButton index these slots and return CoreInput's invalid data objects outside their
 * range.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace LansaLix
{
    public class CoreInputDriverMouse : CoreInputDriver
    {
        private const int _maxBtnCount = 3;
        private const int _maxAxisCount = 2;

        private CoreInputDataAxis _cachedAxisButton;
        private bool _isActive;
        private float _scrollDeltaY;

        private CoreInputDataAxis[] _mouseButton = new CoreInputDataAxis[_maxBtnCount]
        {
            new CoreInputDataAxis(),
            new CoreInputDataAxis(),
            new CoreInputDataAxis()
        };

        private CoreInputDataAxis[] _mouseAxis = new CoreInputDataAxis[_maxAxisCount]
        {
            new CoreInputDataAxis(),
            new CoreInputDataAxis()
        };

        public static bool IsSupportedButton(KeyCode code)
        {
            // Covers KeyCode.Mouse0 to Mouse2 (323 to 325) inclusive, the three mouse button codes;
            // GetButton and IsButtonSignaled subtract Mouse0 to index _mouseButton, so Mouse0 maps
            // to slot 0 and Mouse2 to slot 2.
            return CoreUtil.INRANGE((int) code, (int) KeyCode.Mouse0, (int) KeyCode.Mouse2);
        }

        public override CoreInputDataButton GetButton(KeyCode code)
        {
            if (IsSupportedButton(code))
            {
                int index = (int) code - (int) KeyCode.Mouse0;
                return _mouseButton[index];
            }

            return CoreInput.invalidButtonData;
        }

        public override bool IsButtonSignaled(KeyCode code, InputGesture gesture)
        {
            if (IsSupportedButton(code))
            {
                int index = (int) code - (int) KeyCode.Mouse0;
                return _mouseButton[index].IsGestureSignaled(gesture, InputFilter.None);
            }

            return false;
        }

        public virtual CoreInputDataButton GetButton(MouseButton buttonID)
        {
            // MouseButton values are used directly as slot indices, so only values below 3 reach a
            // button.
            int index = (int) buttonID - 0;
            if (index < _mouseButton.Length)
                return _mouseButton[index];
            return CoreInput.invalidButtonData;
        }

        public virtual bool IsButtonSignaled(MouseButton buttonID, InputGesture gesture)
        {
            int index = (int) buttonID - 0;
            return index < _mouseButton.Length && _mouseButton[index].IsGestureSignaled(gesture, InputFilter.None);
        }

        public bool IsAnyButtonPressed()
        {
            for (int index = 0; index < _mouseButton.Length; ++index)
            {
                if (_mouseButton[index].IsGestureSignaled(InputGesture.Pressed, InputFilter.None))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Axis 0 holds the pointer position and axis 1 the scroll delta, as OnLateUpdate writes
        /// them.
        /// </summary>
        public virtual CoreInputDataAxis GetAxis(MouseAxis axis)
        {
            if ((int) axis < _mouseAxis.Length)
                return _mouseAxis[(int) axis];
            return CoreInput.invalidAxisData;
        }

        public virtual bool IsAxisSignaled(MouseAxis axis, InputGesture gesture)
        {
            return (int) axis < _mouseAxis.Length && _mouseAxis[(int) axis].IsGestureSignaled(gesture, InputFilter.None);
        }

        public override void Initialize()
        {
            lastInputTime = Time.time;
        }

        public override void Dispose()
        {
        }

        /// <summary>
        /// Stores the negated vertical delta of a ScrollWheel event. Several events before the next
        /// OnLateUpdate overwrite rather than add, so only the last one is published.
        /// </summary>
        private void OnGUI()
        {
            Event current = Event.current;
            if (current.type != EventType.ScrollWheel)
                return;
            _scrollDeltaY = current.delta.y * -1f;
        }
        
        /// <summary>
        /// Button i reads Input.GetMouseButton(i) into slot i, and all buttons share the current
        /// pointer position. Direction is always 0, so a direction change never resets repeat
        /// timing.
        /// </summary>
        public override void OnLateUpdate()
        {
            for (int index = 0; index < _maxBtnCount; ++index)
            {
                _cachedAxisButton = _mouseButton[index];
                _isActive = Input.GetMouseButton(index);
                if (_isActive)
                    lastInputTime = Time.time;
                _cachedAxisButton.UpdateButtonParams(_isActive, Input.mousePosition, 0);
            }

            if (CoreUtil.DidChange(_mouseAxis[0].position, Input.mousePosition))
                lastInputTime = Time.time;
            _mouseAxis[0].position = Input.mousePosition;
            Vector2 scrollDelta = new Vector2(0.0f, _scrollDeltaY);
            // Because the scroll value returns to zero after each publish, the frame after a
            // scroll also counts as a change and moves lastInputTime.
            if (CoreUtil.DidChange(_mouseAxis[1].position, scrollDelta))
                lastInputTime = Time.time;
            _mouseAxis[1].position = scrollDelta;
            _scrollDeltaY = 0.0f;
        }
    }
}
