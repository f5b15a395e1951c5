using System;
using System.Collections.Generic;
using UnityEngine;

namespace LansaLix
{
    /// <summary>
    /// The button and axis names of one kind of pad, set in the editor.
    /// </summary>
    [CreateAssetMenu(menuName = "LansaLix/Gamepad Layout")]
    public class GamepadLayout : ScriptableObject
    {
    }

    /// <summary>
    /// A gamepad configuration that the gamepad driver is given in the editor; with none, the
    /// driver reads no gamepads.
    /// </summary>
    [Serializable]
    public class UnGamepadConfig
    {
    }

    /// <summary>
    /// One connected pad: the state of its buttons and axes as last read by Update.
    /// </summary>
    public abstract class GamepadDevice
    {
        public int deviceId;
        public float lastInputTime;

        private readonly bool[] _buttons = new bool[(int)GamepadButton.None];
        private readonly float[] _axes = new float[(int)GamepadAxis.None];

        public bool GetButton(GamepadButton button)
        {
            return button >= 0 && button < GamepadButton.None && _buttons[(int)button];
        }

        public float GetAxis(GamepadAxis axis)
        {
            return axis >= 0 && axis < GamepadAxis.None ? _axes[(int)axis] : 0f;
        }

        public abstract void Update();

        /// <summary>
        /// For Update: a button pressed or an axis moved counts as input now.
        /// </summary>
        protected void SetButton(GamepadButton button, bool down)
        {
            if (down)
                lastInputTime = Time.time;
            _buttons[(int)button] = down;
        }

        protected void SetAxis(GamepadAxis axis, float value)
        {
            if (value != _axes[(int)axis])
                lastInputTime = Time.time;
            _axes[(int)axis] = value;
        }
    }

    /// <summary>
    /// Finds the pads of one input system, keeps them in gamepads and tells when one comes or
    /// goes.
    /// </summary>
    public abstract class GamepadManager
    {
        public readonly List<GamepadDevice> gamepads = new List<GamepadDevice>();

        public event Action<GamepadDevice> OnGamepadAdded;
        public event Action<GamepadDevice> OnGamepadRemoved;

        public abstract void Init();
        public abstract void Update();
        public abstract GamepadIconSet GetGamepadIconSet();

        public virtual float ModifyAxisRaw(string axisName, float unmodifiedValue)
        {
            return unmodifiedValue;
        }

        public virtual bool ModifyButtonDown(string buttonName, bool unmodifiedValue)
        {
            return unmodifiedValue;
        }

        /// <summary>
        /// A manager with its own button art returns it here; none does by default.
        /// </summary>
        public virtual bool TryGetSpriteForControlMapping(CoreInputControlMapping mapping, out Sprite sprite)
        {
            sprite = null;
            return false;
        }

        protected void AddDevice(GamepadDevice device)
        {
            gamepads.Add(device);
            OnGamepadAdded?.Invoke(device);
        }

        protected void RemoveDevice(GamepadDevice device)
        {
            if (gamepads.Remove(device))
                OnGamepadRemoved?.Invoke(device);
        }
    }
}
