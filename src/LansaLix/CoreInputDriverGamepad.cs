/*
 * Reads gamepads through a manager and copies their state into per-pad caches so queries in the
 * same frame see a fixed snapshot. Initialize creates the manager only when the serialized config
 * list is non-empty; without one, queries return invalid data, false, zero, null or the value
 * passed in. Each OnLateUpdate updates the manager, then for up to eight pads copies every button
 * and rescales each stick and trigger past a dead zone into the cache at that pad's index. Add and
 * remove events are forwarded as signals and trigger an icon-set refresh, which signals a type
 * change only when the set differs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LansaLix
{
    public class CoreInputDriverGamepad : CoreInputDriver
    {
        /// <summary>
        /// Only checked for being non-empty; that alone decides whether Initialize creates a
        /// manager.
        /// </summary>
        [SerializeField]
        private List<UnGamepadConfig> _unGamepadConfigs;

        [SerializeField]
        private GamepadLayout _xGamepadLayout;

        [SerializeField]
        private GamepadLayout _switchLayout;

        /// <summary>
        /// Handed to the manager's constructor.
        /// </summary>
        [SerializeField]
        private GamepadLayout _nullLayout;

        /// <summary>
        /// Limits how many pads OnLateUpdate copies, matching the eight cache entries below.
        /// </summary>
        private const int _maxPadCount = 8;

        private class PadDataCache
        {
            public int buttonCount;
            public CoreInputDataButton[] buttonList;

            public int axisCount;
            public CoreInputDataAxis[] axisList;

            public PadDataCache()
            {
                // There is one slot fewer than the enum has names, so 5 names would give 4 slots,
                // indices 0 to 3; buttons are looked up by their int value, which must be below
                // this count.
                buttonCount = Enum.GetNames(typeof(GamepadButton)).Length - 1;
                buttonList = new CoreInputDataButton[buttonCount];
                for (int i = 0; i < buttonCount; i++)
                {
                    buttonList[i] = new CoreInputDataButton();
                }

                // Same sizing rule as the buttons: one slot fewer than the number of GamepadAxis
                // names.
                axisCount = Enum.GetNames(typeof(GamepadAxis)).Length - 1;
                axisList = new CoreInputDataAxis[axisCount];
                for (int i = 0; i < axisCount; i++)
                {
                    axisList[i] = new CoreInputDataAxis();
                }
            }
        }

        /// <summary>
        /// One cache per possible pad, built once and reused every frame; entry i mirrors the pad
        /// at index i in the manager's list.
        /// </summary>
        private PadDataCache[] _gamePadDataCacheList = new PadDataCache[]
        {
            new PadDataCache(),
            new PadDataCache(),
            new PadDataCache(),
            new PadDataCache(),
            new PadDataCache(),
            new PadDataCache(),
            new PadDataCache(),
            new PadDataCache()
        };

        private GamepadManager _manager;
        /// <summary>
        /// Scratch fields reused by OnLateUpdate's loops; they hold nothing meaningful between
        /// calls.
        /// </summary>
        private GamepadDevice _cachedGamepad;
        private CoreInputDataButton _cachedButton;
        private CoreInputDataAxis _cachedAxis;
        private bool _isActive;
        /// <summary>
        /// Last icon set seen, compared in RefreshIconSet to decide whether to signal.
        /// </summary>
        private GamepadIconSet _iconSet;
        /// <summary>
        /// Magnitudes at or below this map to zero for every stick and trigger; set in Initialize.
        /// </summary>
        private float _valueDeadZone;
        private float _valueCurrent;

        /// <summary>
        /// Null rather than empty when no manager exists.
        /// </summary>
        public List<GamepadDevice> gamepads
        {
            get
            {
                if (_manager == null)
                {
                    return null;
                }

                return _manager.gamepads;
            }
        }

        public virtual CoreInputDataButton GetButton(GamepadButton button, int gamepadIndex)
        {
            // Only the upper bound is checked, so callers must pass an index from zero that is
            // below both the pad count and eight; the result is the snapshot from the last
            // OnLateUpdate, not a live reading.
            if (_manager != null && gamepadIndex < _manager.gamepads.Count)
            {
                return _gamePadDataCacheList[gamepadIndex].buttonList[(int)button];
            }

            return CoreInput.invalidButtonData;
        }

        public virtual bool IsButtonSignaled(int gamepadIndex, GamepadButton button, InputGesture gesture)
        {
            if (_manager != null && gamepadIndex < _manager.gamepads.Count)
            {
                var cached = _gamePadDataCacheList[gamepadIndex].buttonList[(int)button];
                return cached.IsGestureSignaled(gesture, InputFilter.None);
            }

            return false;
        }

        public virtual CoreInputDataAxis GetAxis(GamepadAxis axis, int gamepadIndex)
        {
            if (_manager != null && gamepadIndex < _manager.gamepads.Count)
            {
                return _gamePadDataCacheList[gamepadIndex].axisList[(int)axis];
            }

            return CoreInput.invalidAxisData;
        }

        public virtual bool IsAxisSignaled(GamepadAxis axis, InputGesture gesture)
        {
            return false;
        }

        // Utility function for getting if ANY button is pressed on ANY gamepad
        public bool IsAnyButtonPressed()
        {
            if (_manager != null)
            {
                // Walks pads from the last one down, skips indices beyond the caches, and returns
                // on the first button found in the Pressed gesture.
                for (int i = _manager.gamepads.Count - 1; i >= 0; i--)
                {
                    if (i < _gamePadDataCacheList.Length)
                    {
                        for (int b = _gamePadDataCacheList[i].buttonCount - 1; b >= 0; b--)
                        {
                            if (_gamePadDataCacheList[i].buttonList[b].IsGestureSignaled(InputGesture.Pressed, InputFilter.None))
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        public virtual int GetGamepadCount()
        {
            if (_manager == null)
            {
                return 0;
            }

            return _manager.gamepads.Count;
        }

        public override float ModifyAxisRaw(string axisName, float unmodifiedValue)
        {
            if (_manager == null)
            {
                return unmodifiedValue;
            }

            return _manager.ModifyAxisRaw(axisName, unmodifiedValue);
        }

        public override bool ModifyButtonDown(string buttonName, bool unmodifiedValue)
        {
            if (_manager == null)
            {
                return unmodifiedValue;
            }

            return _manager.ModifyButtonDown(buttonName, unmodifiedValue);
        }

        public override void Initialize()
        {
            // Gives OnLateUpdate a baseline; a pad's time replaces it only when later.
            lastInputTime = Time.time;
            if (_unGamepadConfigs != null && _unGamepadConfigs.Count > 0)
            {
                _manager = new XGamepadManager(_nullLayout);
                _manager.OnGamepadAdded += GamepadAdded;
                _manager.OnGamepadRemoved += GamepadRemoved;
                _manager.Init();
                // The Held gesture's dead zone is reused as the analog dead zone for all sticks
                // and triggers.
                GestureSensitivity gestureSensitivity = CoreInput.GetGestureSensitivity(InputGesture.Held);
                _valueDeadZone = gestureSensitivity.distEventDeadzone;

                // Stored now so the first refresh signals only on a real change.
                _iconSet = _manager.GetGamepadIconSet();
            }
        }

        public override void Dispose()
        {
            if (_manager == null)
            {
                return;
            }

            // The manager itself is kept, so queries still use it after Dispose.
            _manager.OnGamepadAdded -= GamepadAdded;
            _manager.OnGamepadRemoved -= GamepadRemoved;
        }

        private void GamepadAdded(GamepadDevice gamepadDevice)
        {
            CoreSignals.GamepadAdded.Dispatch(gamepadDevice);
            RefreshIconSet();
        }

        private void GamepadRemoved(GamepadDevice gamepadDevice)
        {
            CoreSignals.GamepadRemoved.Dispatch(gamepadDevice);
            RefreshIconSet();
        }

        private void RefreshIconSet()
        {
            // Without a manager the Null set is used, so a missing manager counts as a change only
            // if the stored set was not already Null.
            var activeSet = _manager?.GetGamepadIconSet() ?? GamepadIconSet.Null;

            if (activeSet != _iconSet)
            {
                _iconSet = activeSet;
                CoreSignals.GamepadTypeChanged.Dispatch();
            }
        }

        public GamepadIconSet GetGamepadIconSet()
        {
            return _iconSet;
        }

        public bool TryGetSpriteForControlMapping(CoreInputControlMapping mapping, out Sprite sprite)
        {
            // Assigned first so the out parameter is set on the early return.
            sprite = null;

            if (_manager == null)
            {
                return false;
            }

            return _manager.TryGetSpriteForControlMapping(mapping, out sprite);
        }

        public override void OnLateUpdate()
        {
            if (_manager == null)
            {
                return;
            }

            // Runs before the copy loops so the pads carry this frame's readings.
            _manager.Update();

            // Stops at whichever is smaller, the pad count or eight.
            for (int i = 0; i < _manager.gamepads.Count && i < _maxPadCount; i++)
            {
                _cachedGamepad = _manager.gamepads[i];
                // lastInputTime only moves forward, taking the latest time across pads.
                if (_cachedGamepad.lastInputTime > lastInputTime)
                {
                    lastInputTime = _cachedGamepad.lastInputTime;
                }

                for (int c = 0; c < _gamePadDataCacheList[i].buttonCount; c++)
                {
                    _cachedButton = _gamePadDataCacheList[i].buttonList[c];
                    // Slot c holds the button whose int value is c.
                    _isActive = _cachedGamepad.GetButton((GamepadButton)c);

                    _cachedButton.UpdateButtonParams(_isActive);
                }

                for (int c = 0; c < _gamePadDataCacheList[i].axisCount; c++)
                {
                    _cachedAxis = _gamePadDataCacheList[i].axisList[c];
                    switch ((GamepadAxis)c)
                    {
                        case GamepadAxis.LeftStickX:
                        case GamepadAxis.RightStickX:
                        {
                            _valueCurrent = _cachedGamepad.GetAxis((GamepadAxis)c);
                            // Rescales past the dead zone keeping the sign: with a dead zone of
                            // 0.2, a reading of -0.6 gives InverseLerp(0.2, 1, 0.6) = 0.5, times
                            // -1 = -0.5; any magnitude at or below 0.2 gives 0.
                            _cachedAxis.position.x = Mathf.InverseLerp(_valueDeadZone, 1.0f, Mathf.Abs(_valueCurrent)) * Mathf.Sign(_valueCurrent);
                            bool isPositive = _cachedAxis.position.x < 0f;
                            _isActive = _cachedAxis.position.x != 0;

                            // Yields -1 when the position is below zero, 1 when above, and 0
                            // inside the dead zone.
                            int direction = _isActive == false ? 0 : isPositive ? -1 : 1;

                            // The whole position vector is passed, though this case writes only x.
                            _cachedAxis.UpdateButtonParams(_isActive, _cachedAxis.position, direction);
                            break;
                        }

                        case GamepadAxis.LeftStickY:
                        case GamepadAxis.RightStickY:
                        {
                            _valueCurrent = _cachedGamepad.GetAxis((GamepadAxis)c);
                            // Y axes write only position.y, with the same rescale and direction
                            // rule as the X axes.
                            _cachedAxis.position.y = Mathf.InverseLerp(_valueDeadZone, 1.0f, Mathf.Abs(_valueCurrent)) * Mathf.Sign(_valueCurrent);
                            bool isPositive = _cachedAxis.position.y < 0f;
                            _isActive = _cachedAxis.position.y != 0;

                            int direction = _isActive == false ? 0 : isPositive ? -1 : 1;

                            _cachedAxis.UpdateButtonParams(_isActive, _cachedAxis.position, direction);
                            break;
                        }

                        case GamepadAxis.LeftTrigger:
                        case GamepadAxis.RightTrigger:
                        {
                            _valueCurrent = _cachedGamepad.GetAxis((GamepadAxis)c);
                            // Triggers use the same rescale as the X axes, stored in position.x;
                            // axis values not named in this switch leave their cache slot
                            // untouched.
                            _cachedAxis.position.x = Mathf.InverseLerp(_valueDeadZone, 1.0f, Mathf.Abs(_valueCurrent)) * Mathf.Sign(_valueCurrent);
                            bool isPositive = _cachedAxis.position.x < 0f;
                            _isActive = _cachedAxis.position.x != 0;

                            int direction = _isActive == false ? 0 : isPositive ? -1 : 1;

                            _cachedAxis.UpdateButtonParams(_isActive, _cachedAxis.position, direction);
                            break;
                        }
                    }
                }
            }
        }
    }
}
