/*
 * Holds per-control input state and the rules that turn that state into gestures. A driver
 * refreshes CoreInputDataButton once per frame through UpdateButtonParams, which records press,
 * release, hold and repeat times and frame numbers. Each gesture query compares those values with
 * Time.frameCount, Time.time and the thresholds from CoreInput.GetGestureSensitivity.
 * CoreInputDataAxis adds a current and a start position so gestures can test distance and sign,
 * and CoreInputDataTouch adds swipes. CoreInputControlMapping ties a mapping ID and one device
 * control to such a data object, and CoreInputControlMappingReplacementGroup folds a set of
 * mappings signaled together into one output.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;

namespace LansaLix
{
    /// <summary>
    /// Time window in seconds and distance deadzone for one gesture kind. Tap, drag and swipe
    /// checks compare distEventDeadzone with screen-normalised distances, while Tilt compares the
    /// squared deadzone with the raw axis position.
    /// </summary>
    [Serializable]
    public class GestureSensitivity
    {
        public float secEventWindow;
        public float distEventDeadzone;
        /// <summary>
        /// Only Set keeps this equal to distEventDeadzone squared, so assigning distEventDeadzone
        /// directly leaves it stale; for example Set(0.3f, 0.2f) stores 0.04 here.
        /// </summary>
        public float distSqrEventDeadzone;

        public GestureSensitivity()
        {
        }

        public GestureSensitivity(float secEventWindow, float distEventDeadzone)
        {
            Set(secEventWindow, distEventDeadzone);
        }

        public void Set(float secEventWindow, float distEventDeadzone)
        {
            this.secEventWindow = secEventWindow;
            this.distEventDeadzone = distEventDeadzone;
            distSqrEventDeadzone = distEventDeadzone * distEventDeadzone;
        }
    }

    /// <summary>
    /// Mapping identifier built on CoreSymbolName from a string or an enum value. The implicit
    /// conversions let either be passed wherever a MappingID is expected, and each conversion
    /// allocates a new instance.
    /// </summary>
    public class MappingID : CoreSymbolName
    {
        public MappingID() { }
        public MappingID(string value) { Set(value); }
        public MappingID(Enum value) { Set(value); }

        /// <summary>
        /// Calls ToString on the instance, so converting a null MappingID throws.
        /// </summary>
        public static implicit operator string(MappingID symbol) => symbol.ToString();
        public static implicit operator MappingID(string value) => new MappingID(value);
        public static implicit operator MappingID(Enum value) => new MappingID(value);

        /// <summary>
        /// Reports whether the base holds an enum value in m_evalue; the generic form also checks
        /// that value's type.
        /// </summary>
        public bool IsEnum() => m_evalue != null;
        public bool IsEnum<T>() where T : Enum => m_evalue is T;
    }

    /// <summary>
    /// PointerEventData built from any BaseEventData that keeps the source when it is an
    /// AxisEventData. HasAxisEventData and GetAxisEventData then report and return it, and they
    /// give false and null for any other source.
    /// </summary>
    public class FakePointerEventData : PointerEventData
    {
        private AxisEventData _axisEventData;

        public FakePointerEventData(BaseEventData baseEventData) : base(GetEventSystem(baseEventData))
        {
            if (baseEventData is AxisEventData axisEventData)
            {
                _axisEventData = axisEventData;
            }
        }

        public bool HasAxisEventData()
        {
            return _axisEventData != null;
        }

        public AxisEventData GetAxisEventData()
        {
            return _axisEventData;
        }

        /// <summary>
        /// Looks for the EventSystem on the GameObject of the source's current input module, and
        /// falls back to EventSystem.current when the source is null or that lookup finds no
        /// component.
        /// </summary>
        private static EventSystem GetEventSystem(BaseEventData baseEventData)
        {
            var eventSystem = baseEventData?.currentInputModule?.gameObject?.GetComponent<EventSystem>();
            return eventSystem == null ? EventSystem.current : eventSystem;
        }
    }

    /// Data source that bridges between input mappings and apis that return data for the mapping
    public sealed class CoreInputControlMapping
    {
        /// <summary>
        /// IsNamed, IsID, GetID and GetName all read this ID's m_name or m_value.
        /// </summary>
        public readonly MappingID id;
        public readonly InputDeviceType deviceID;
        public readonly InputGesture gestureID;
        public readonly InputType inputTypeID;
        public readonly InputFilter inputFilterID;
        public readonly KeyCode keyCode;
        /// <summary>
        /// Only the control field that matches the constructor used is set; the others are set to
        /// None. keyCode is set only by the key constructor and the mouse-button constructor.
        /// </summary>
        public readonly MouseButton mouseButtonID;
        public readonly MouseAxis mouseAxisID;
        public readonly GamepadButton padButtonID;
        public readonly GamepadAxis padAxisID;
        public readonly bool isDirectional;
        public readonly bool doesRepeat;
        /// <summary>
        /// Only the constructor that takes a fake flag sets this, and the copying constructor does
        /// not copy it.
        /// </summary>
        public readonly bool fake;

        /// <summary>
        /// Every constructor except two sets this to CoreInput.hitboxFullScreen: the parameterless
        /// one leaves an empty Rect, and the copying one takes the source's value.
        /// </summary>
        public Rect hitboxNrml;
        public int playerIndex;
        /// <summary>
        /// CoreInputControlMappingReplacementGroup clears this when it consumes the mapping into a
        /// replacement output.
        /// </summary>
        public bool isSignaled;

        /// <summary>
        /// Live state for the control, which may be null; GetHeldTime, IsInUse and Debounce then
        /// fall back to 0, false and doing nothing.
        /// </summary>
        public CoreInputDataButton data;

        public CoreInputDataTouchIterator iterator;

        public CoreInputControlMapping()
        {
        }

        public CoreInputControlMapping(
            MappingID mappingID,
            InputDeviceType deviceID,
            InputType inputTypeID,
            InputFilter filterID,
            InputGesture gestureID,
            KeyCode keyCode,
            bool isDirectional,
            bool doesRepeat)
        {
            id = mappingID;
            this.deviceID = deviceID;
            this.gestureID = gestureID;
            this.inputTypeID = inputTypeID;
            inputFilterID = filterID;
            this.keyCode = keyCode;
            mouseButtonID = MouseButton.None;
            mouseAxisID = MouseAxis.None;
            padButtonID = GamepadButton.None;
            padAxisID = GamepadAxis.None;
            hitboxNrml = CoreInput.hitboxFullScreen;
            this.isDirectional = isDirectional;
            this.doesRepeat = doesRepeat;
        }

        public CoreInputControlMapping(
            MappingID mappingID,
            InputDeviceType deviceID,
            InputType inputTypeID,
            InputFilter filterID,
            InputGesture gestureID,
            MouseButton buttonID)
        {
            id = mappingID;
            this.deviceID = deviceID;
            this.gestureID = gestureID;
            this.inputTypeID = inputTypeID;
            inputFilterID = filterID;
            // Offsets from 323, so MouseButton values 0, 1 and 2 become codes 323 to 325, the
            // KeyCode.Mouse0 to Mouse2 range that CoreInputDriverMouse.IsSupportedButton accepts.
            keyCode = (KeyCode) (323 + (int) buttonID);
            mouseButtonID = buttonID;
            mouseAxisID = MouseAxis.None;
            padButtonID = GamepadButton.None;
            padAxisID = GamepadAxis.None;
            hitboxNrml = CoreInput.hitboxFullScreen;
        }

        /// <summary>
        /// Mouse-axis form: it uses no filter and leaves keyCode, isDirectional and doesRepeat at
        /// their defaults.
        /// </summary>
        public CoreInputControlMapping(
            MappingID mappingID,
            InputDeviceType deviceID,
            InputType inputTypeID,
            InputGesture gestureID,
            MouseAxis axis)
        {
            id = mappingID;
            this.deviceID = deviceID;
            this.gestureID = gestureID;
            this.inputTypeID = inputTypeID;
            inputFilterID = InputFilter.None;
            mouseButtonID = MouseButton.None;
            mouseAxisID = axis;
            padButtonID = GamepadButton.None;
            padAxisID = GamepadAxis.None;
            hitboxNrml = CoreInput.hitboxFullScreen;
        }

        public CoreInputControlMapping(
            MappingID mappingID,
            InputDeviceType deviceID,
            InputType inputTypeID,
            InputFilter filterID,
            InputGesture gestureID,
            GamepadButton button,
            bool isDirectional,
            bool doesRepeat)
        {
            id = mappingID;
            this.deviceID = deviceID;
            this.gestureID = gestureID;
            this.inputTypeID = inputTypeID;
            inputFilterID = filterID;
            mouseButtonID = MouseButton.None;
            mouseAxisID = MouseAxis.None;
            padButtonID = button;
            padAxisID = GamepadAxis.None;
            hitboxNrml = CoreInput.hitboxFullScreen;
            this.isDirectional = isDirectional;
            this.doesRepeat = doesRepeat;
        }


        public CoreInputControlMapping(
            MappingID mappingID,
            InputDeviceType deviceID,
            InputType inputTypeID,
            InputFilter filterID,
            InputGesture gestureID,
            GamepadAxis axis,
            bool isDirectional,
            bool doesRepeat)
        {
            id = mappingID;
            this.deviceID = deviceID;
            this.gestureID = gestureID;
            this.inputTypeID = inputTypeID;
            inputFilterID = filterID;
            mouseButtonID = MouseButton.None;
            mouseAxisID = MouseAxis.None;
            padButtonID = GamepadButton.None;
            padAxisID = axis;
            hitboxNrml = CoreInput.hitboxFullScreen;
            this.isDirectional = isDirectional;
            this.doesRepeat = doesRepeat;
        }

        /// <summary>
        /// Gesture-only form with no control bound and no filter.
        /// </summary>
        public CoreInputControlMapping(
            MappingID mappingID,
            InputDeviceType deviceID,
            InputType inputTypeID,
            InputGesture gestureID)
        {
            id = mappingID;
            this.deviceID = deviceID;
            this.gestureID = gestureID;
            this.inputTypeID = inputTypeID;
            inputFilterID = InputFilter.None;
            mouseButtonID = MouseButton.None;
            mouseAxisID = MouseAxis.None;
            padButtonID = GamepadButton.None;
            padAxisID = GamepadAxis.None;
            hitboxNrml = CoreInput.hitboxFullScreen;
        }

        /// <summary>
        /// Minimal form that sets only the ID, the input type and the fake flag; device and gesture
        /// stay at their enum defaults.
        /// </summary>
        public CoreInputControlMapping(MappingID mappingID, InputType inputTypeID = InputType.None, bool fake = false)
        {
            id = mappingID;
            this.inputTypeID = inputTypeID;
            mouseButtonID = MouseButton.None;
            mouseAxisID = MouseAxis.None;
            padButtonID = GamepadButton.None;
            padAxisID = GamepadAxis.None;
            hitboxNrml = CoreInput.hitboxFullScreen;
            this.fake = fake;
        }

        /// <summary>
        /// Copies the control configuration from other under a new ID. The runtime fields data,
        /// iterator, playerIndex and isSignaled are not copied and start at their defaults.
        /// </summary>
        public CoreInputControlMapping(MappingID mappingID, CoreInputControlMapping other)
        {
            id = mappingID;
            deviceID = other.deviceID;
            gestureID = other.gestureID;
            inputTypeID = other.inputTypeID;
            inputFilterID = other.inputFilterID;
            keyCode = other.keyCode;
            mouseButtonID = other.mouseButtonID;
            mouseAxisID = other.mouseAxisID;
            padButtonID = other.padButtonID;
            padAxisID = other.padAxisID;
            hitboxNrml = other.hitboxNrml;
            isDirectional = other.isDirectional;
            doesRepeat = other.doesRepeat;
        }

        public bool IsNamed(string name) => name == id.m_name.ToString();

        /// <summary>
        /// Matches by numeric value rather than by name text. This overload hashes name with
        /// CoreCRC.GenerateCRC, and the Enum overload converts through Convert.ToUInt32, which
        /// throws for an enum whose value is negative.
        /// </summary>
        public bool IsID(string name) => CoreCRC.GenerateCRC(name) == id.m_value;

        public bool IsID(Enum value) => Convert.ToUInt32(value) == id.m_value;

        public uint GetID() => id.m_value;

        public string GetName() => id.m_name.ToString();

        public float GetHeldTime() => data != null ? data.timeHeld : 0.0f;

        /// <summary>
        /// True when the control is idle or was pressed in this very frame, because
        /// UpdateButtonParams sets timeHeld to 0 on the press frame. A press recorded at frame 100
        /// reads as not held at frame 100, and as held from the next update once Time.time has
        /// advanced.
        /// </summary>
        public bool IsNotHeld() => !IsInUse() || Mathf.Approximately(GetHeldTime(), 0.0f);

        public bool IsInUse() => data != null && data.inUse;

        /// <summary>
        /// Sets debounce so that IsHeld, and with it Held, Drag and repeat, reports false until the
        /// control is released. MarkAsUpdatedThisFrame clears the flag only once inUse is false.
        /// </summary>
        public void Debounce()
        {
            if (data == null)
                return;
            data.debounce = true;
        }
    }

    /// <summary>
    /// Replaces a set of input mappings, when all of them are signaled at once, with one output
    /// mapping ID.
    /// </summary>
    public class CoreInputControlMappingReplacementGroup
    {
        public readonly MappingID outputMappingID;

        /// <summary>
        /// IDs that must all be signaled together; the constructor stores the caller's set itself,
        /// not a copy.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<MappingID> inputMappingIDs;
        
        /// <summary>
        /// Scratch lookup rebuilt on every call; a later mapping with the same id overwrites an
        /// earlier one.
        /// </summary>
        private System.Collections.Generic.Dictionary<MappingID, CoreInputControlMapping>
            _signaledMappingIDs = new();

        public CoreInputControlMappingReplacementGroup(
            MappingID outputMappingID,
            System.Collections.Generic.HashSet<MappingID> inputMappingIDs)
        {
            this.outputMappingID = outputMappingID;
            this.inputMappingIDs = inputMappingIDs;
        }

        /// <summary>
        /// Succeeds only when every ID in the group appears among signaledMappings. On success it
        /// clears isSignaled on each consumed mapping and outputs the mapping for whichever input
        /// ID the set enumerates first. On failure no mapping changes, though the out value may
        /// already hold an earlier match. An empty group returns true with a null mapping.
        /// </summary>
        public bool TryReplaceSignaledMappings(
            System.Collections.Generic.List<CoreInputControlMapping> signaledMappings,
            out CoreInputControlMapping firstReplacedMapping)
        {
            firstReplacedMapping = null;

            _signaledMappingIDs.Clear();
            foreach (var mapping in signaledMappings)
            {
                _signaledMappingIDs[mapping.id] = mapping;
            }

            foreach (var mappingID in this.inputMappingIDs)
            {
                if (!_signaledMappingIDs.ContainsKey(mappingID))
                {
                    return false;
                }
                if (firstReplacedMapping == null)
                {
                    firstReplacedMapping = _signaledMappingIDs[mappingID];
                }
            }

            // input mappings consumed by the replacement are no longer 'signaled'
            foreach (var mapping in signaledMappings)
            {
                if (inputMappingIDs.Contains(mapping.id))
                {
                    mapping.isSignaled = false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Per-control timing state: times are Time.time seconds and frames are Time.frameCount values.
    /// A value of 0 means unset for timeUp, frameUp, frameRepeat and timeTapDownPrev.
    /// </summary>
    public abstract class CoreInputData
    {
        public float timeDown;
        public float timeUp;
        public float timeHeld;
        public int frameDown;
        public int frameUp;
        /// <summary>
        /// Press time of the latest tap and of the tap before it, shifted when WasTapped fires;
        /// WasDoubleTapped reads the older one.
        /// </summary>
        public float timeTapDown;
        public float timeTapDownPrev;
        public bool debounce;
        public float timeRepeat;
        public int frameRepeat;
        public bool inUse;
        /// <summary>
        /// Frame of the last state change or refresh; it stays 0 until the first update, which is
        /// what HasBeenUpdated tests.
        /// </summary>
        public int frameLastUpdate;
    }

    public class CoreInputDataButton : CoreInputData
    {
        /// <summary>
        /// Clears debounce only while the control is not in use, so a debounced press stays
        /// suppressed until its release has been processed.
        /// </summary>
        public void MarkAsUpdatedThisFrame()
        {
            if (!inUse)
                debounce = false;
            frameLastUpdate = Time.frameCount;
        }

        public bool UpdatedThisFrame() => frameLastUpdate == Time.frameCount;
        public bool HasBeenUpdated() => frameLastUpdate > 0;

        public virtual Vector2 GetStartPos() => Vector2.zero;
        public virtual Vector2 GetStartPosNormalized() => Vector2.zero;
        public virtual Vector2 GetPos() => Vector2.zero;
        public virtual Vector2 GetDeltaPos() => Vector2.zero;
        public virtual Vector2 GetPosNormalized() => Vector2.zero;
        public virtual Vector2 GetDeltaPosNormalized() => Vector2.zero;
        public virtual float GetDistance() => 0.0f;
        public virtual float GetDistanceNormalized() => 0.0f;

        /// <summary>
        /// Base dispatch for button-like controls. Position checks here use the zero-returning
        /// getters above, so on a plain button the tap deadzone always passes and Drag fires only
        /// when its deadzone is zero or less. When repeat is true, Pressed also counts repeat
        /// frames.
        /// </summary>
        public virtual bool IsGestureSignaled(InputGesture gesture, InputFilter filter, bool repeat = false)
        {
            switch (gesture)
            {
                case InputGesture.Pressed:
                    return this.WasPressed() || (repeat && this.WasRepeat());
                case InputGesture.Released:
                    return this.WasReleased();
                case InputGesture.Held:
                    return this.IsHeld();
                case InputGesture.Tap:
                    return this.WasTapped();
                case InputGesture.DoubleTap:
                    return this.WasDoubleTapped();
                case InputGesture.Drag:
                    return this.IsDragging();
                default:
                    return false;
            }
        }

        /// <summary>
        /// Pressed, Released and Repeat compare a recorded frame with the current one, so each
        /// stays true only during the frame in which the change was recorded.
        /// </summary>
        public bool WasPressed() => frameDown == Time.frameCount;
        public bool IsHeld() => !debounce && inUse;
        public bool WasReleased() => frameUp == Time.frameCount;
        public bool WasRepeat() => IsHeld() && frameRepeat == Time.frameCount;

        /// <summary>
        /// A tap is a release in this frame whose press CoreInput.CanAcceptClickAtEventTime accepts
        /// and that is not within the window of the last custom click. The press must also have
        /// lasted no longer than the Tap window and moved no more than the Tap deadzone. With a 0.3
        /// s window, a press at 2.00 s released at 2.20 s is a tap, and one released at 2.40 s is
        /// not.
        /// </summary>
        public bool WasTapped()
        {
            if (!WasReleased())
                return false;

            if (!CoreInput.CanAcceptClickAtEventTime(timeDown))
                return false;

            var gestureConfig = CoreInput.GetGestureSensitivity(InputGesture.Tap);

            // On the release frame timeUp equals Time.time, so this check passes; a timeUp of 0
            // means no release has been recorded.
            if (timeUp > 0.0f && (Time.time - timeUp) <= gestureConfig.secEventWindow)
            {
                // do not handle single tap if this click was handled by custom handlers
                if (Mathf.Abs(timeDown - CoreInput.lastCustomClickHandlerTime) < gestureConfig.secEventWindow)
                {
                    return false;
                }
                
                if (timeUp - timeDown <= gestureConfig.secEventWindow)
                {
                    if (GetDeltaPosNormalized().magnitude <= gestureConfig.distEventDeadzone)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Counts only once UpdateButtonParams has run on the second release and counted it as a
        /// tap, which moves the first tap's press time into timeTapDownPrev. With a 0.4 s window, a
        /// first press at 1.00 s and a second release at 1.35 s gives 0.35 s, which is a double
        /// tap.
        /// </summary>
        public bool WasDoubleTapped()
        {
            if (!WasReleased())
                return false;
            var gestureConfig = CoreInput.GetGestureSensitivity(InputGesture.DoubleTap);
            if (timeTapDownPrev > 0.0f && timeUp - timeTapDownPrev <= gestureConfig.secEventWindow &&
                GetDeltaPosNormalized().magnitude <= gestureConfig.distEventDeadzone)
                return true;
            return false;
        }

        /// <summary>
        /// Drag needs the control held and moved at least the Drag deadzone from its start,
        /// measured in screen-normalised units.
        /// </summary>
        public bool IsDragging()
        {
            if (!IsHeld())
                return false;
            var gestureConfig = CoreInput.GetGestureSensitivity(InputGesture.Drag);
            if (GetDeltaPosNormalized().magnitude >= gestureConfig.distEventDeadzone)
                return true;
            return false;
        }

        /// <summary>
        /// The first repeat fires once the hold reaches initialDelaySecs, and later ones every
        /// delaySecs after the previous; a frameRepeat of 0 marks that none has fired yet. With 0.5
        /// s and 0.1 s, repeats land near 0.5, 0.6 and 0.7 s of hold, rounded to frames.
        /// </summary>
        protected void UpdateRepeat()
        {
            if (!inUse)
                return;
            if (frameRepeat == 0 && timeHeld >= CoreInput.repeatRate.initialDelaySecs ||
                frameRepeat != 0 && Time.time - timeRepeat >= CoreInput.repeatRate.delaySecs)
            {
                timeRepeat = Time.time;
                frameRepeat = Time.frameCount;
            }
        }

        /// <summary>
        /// Takes whether the control is down this frame. The first active frame records the press
        /// and resets hold and repeat state. Later active frames extend timeHeld and may repeat,
        /// and the first inactive frame records the release.
        /// </summary>
        public void UpdateButtonParams(bool isActive)
        {
            if (isActive)
            {
                if (inUse)
                {
                    timeHeld = Time.time - timeDown;
                    UpdateRepeat();
                    MarkAsUpdatedThisFrame();
                }
                else
                {
                    inUse = true;
                    timeDown = Time.time;
                    timeUp = 0.0f;
                    timeHeld = 0.0f;
                    frameDown = Time.frameCount;
                    frameUp = 0;
                    timeRepeat = 0.0f;
                    frameRepeat = 0;
                    MarkAsUpdatedThisFrame();
                }
            }
            else if (inUse && !UpdatedThisFrame())
            {
                // Reached only when the control was in use and not already refreshed this frame,
                // so an active report earlier in the same frame prevents the release.
                inUse = false;
                timeUp = Time.time;
                timeHeld = timeUp - timeDown;
                frameUp = Time.frameCount;
                MarkAsUpdatedThisFrame();
            }

            // Shifts tap history after a tap so that WasDoubleTapped can compare the previous
            // tap's press with the next release.
            if (!WasTapped())
                return;
            timeTapDownPrev = timeTapDown;
            timeTapDown = timeDown;
        }
    }

    /// <summary>
    /// Adds a current and a start position; the mouse and touch drivers supply screen pixels.
    /// Gestures use both the difference between the two positions and the sign of the current one.
    /// </summary>
    public class CoreInputDataAxis : CoreInputDataButton
    {
        public Vector2 position;
        public Vector2 positionStart;
        /// <summary>
        /// Scratch vector reused by the normalising getters; they return a Vector2 value copy, so
        /// callers do not share it.
        /// </summary>
        protected Vector2 _positionResult;
        protected int _direction;

        public override Vector2 GetStartPos() => positionStart;

        public override Vector2 GetPos() => position;

        public override Vector2 GetDeltaPos() => position - positionStart;

        public override Vector2 GetPosNormalized()
        {
            _positionResult.x = position.x / Screen.width;
            _positionResult.y = position.y / Screen.height;
            return _positionResult;
        }

        /// <summary>
        /// Divides the pixel delta by the screen size on each axis. On a 1920 by 1080 screen a move
        /// of (96, 54) gives (0.05, 0.05), magnitude about 0.071, which is the value the tap, drag
        /// and swipe deadzones are compared with.
        /// </summary>
        public override Vector2 GetDeltaPosNormalized()
        {
            _positionResult = position - positionStart;
            _positionResult.x /= Screen.width;
            _positionResult.y /= Screen.height;
            return _positionResult;
        }

        public override float GetDistance() => GetDeltaPos().magnitude;

        public override float GetDistanceNormalized() => GetDeltaPosNormalized().magnitude;

        /// <summary>
        /// Pressed and Held first need the base check, then, by filter, any component above zero
        /// (Positive) or below zero (Negative). Released with a filter needs every component to
        /// have left that side, and Tilt applies the Pressed sign test after Tilted. A position of
        /// (0.7, -0.2) passes both Positive and Negative.
        /// </summary>
        public override bool IsGestureSignaled(InputGesture gesture, InputFilter filter, bool repeat = false)
        {
            switch (gesture)
            {
                case InputGesture.Pressed:
                case InputGesture.Held:
                    if (!base.IsGestureSignaled(gesture, filter, repeat))
                        return false;
                    switch (filter)
                    {
                        case InputFilter.PositiveAxis:
                            return position.x > 0.0 || position.y > 0.0;
                        case InputFilter.NegativeAxis:
                            return position.x < 0.0 || position.y < 0.0;
                        case InputFilter.AbsoluteAxis:
                            return true;
                        default:
                            return true;
                    }
                case InputGesture.Released:
                    if (!base.IsGestureSignaled(gesture, filter, repeat))
                        return false;
                    switch (filter)
                    {
                        case InputFilter.PositiveAxis:
                            return position.x <= 0.0 && position.y <= 0.0;
                        case InputFilter.NegativeAxis:
                            return position.x >= 0.0 && position.y >= 0.0;
                        case InputFilter.AbsoluteAxis:
                            return true;
                        default:
                            return true;
                    }
                case InputGesture.Tilt:
                    if (!Tilted())
                        return false;
                    switch (filter)
                    {
                        case InputFilter.PositiveAxis:
                            return position.x > 0.0 || position.y > 0.0;
                        case InputFilter.NegativeAxis:
                            return position.x < 0.0 || position.y < 0.0;
                        case InputFilter.AbsoluteAxis:
                            return true;
                        default:
                            return true;
                    }
                case InputGesture.Moved:
                    return Moved();
                default:
                    return base.IsGestureSignaled(gesture, filter, repeat);
            }
        }

        /// <summary>
        /// Uses Vector2's == operator, so differences within Unity's small epsilon count as not
        /// moved.
        /// </summary>
        public bool Moved() => position != positionStart;

        /// <summary>
        /// Compares the squared length with the squared Tilt deadzone, which avoids a square root.
        /// With a 0.2 deadzone (0.04 squared), a position of (0.15, 0.15) gives 0.045 and tilts,
        /// while a zero position never tilts.
        /// </summary>
        public bool Tilted()
        {
            if (debounce)
                return false;
            var gestureConfig = CoreInput.GetGestureSensitivity(InputGesture.Tilt);
            var sqrMagnitude = position.sqrMagnitude;
            return sqrMagnitude > 0.0 && sqrMagnitude >= gestureConfig.distSqrEventDeadzone;
        }

        /// <summary>
        /// Starts a press from a pointer event: it pins positionStart to the event position and
        /// resets timing, repeat state and direction.
        /// </summary>
        public void BeginWith(PointerEventData eventData)
        {
            inUse = true;
            position = eventData.position;
            positionStart = eventData.position;
            timeDown = Time.time;
            timeUp = 0.0f;
            timeHeld = 0.0f;
            frameDown = Time.frameCount;
            frameUp = 0;
            timeRepeat = 0.0f;
            frameRepeat = 0;
            _direction = 0;
            MarkAsUpdatedThisFrame();
        }

        /// <summary>
        /// Moves the pointer and extends the hold without touching positionStart, so delta-based
        /// gestures measure from the BeginWith point.
        /// </summary>
        public void UpdateWith(PointerEventData eventData)
        {
            position = eventData.position;
            timeHeld = Time.time - timeDown;
            _direction = 0;
            UpdateRepeat();
            MarkAsUpdatedThisFrame();
        }

        public void EndWith(PointerEventData eventData)
        {
            inUse = false;
            timeUp = Time.time;
            timeHeld = timeUp - timeDown;
            frameUp = Time.frameCount;
            MarkAsUpdatedThisFrame();
        }

        /// <summary>
        /// Axis form of the per-frame update: position follows currentPosition on every call, and a
        /// fresh activation also pins positionStart. A change of direction resets frameRepeat, so
        /// the next repeat check compares total timeHeld with initialDelaySecs. A direction change
        /// after that delay has passed therefore repeats on the same update. The z of
        /// currentPosition is dropped.
        /// </summary>
        public void UpdateButtonParams(
            bool isActive,
            Vector3 currentPosition,
            int direction)
        {
            if (isActive)
            {
                if (direction != _direction)
                {
                    timeRepeat = 0.0f;
                    frameRepeat = 0;
                }

                if (inUse)
                {
                    position = currentPosition;
                }
                else
                {
                    position = currentPosition;
                    positionStart = currentPosition;
                }

                _direction = direction;
            }
            else
            {
                position = currentPosition;
            }

            UpdateButtonParams(isActive);
        }
    }

    /// <summary>
    /// Adds the hardware finger ID and a swipe gesture; Pinch and Expand always report false here.
    /// </summary>
    public class CoreInputDataTouch : CoreInputDataAxis
    {
        public int touchID;

        public override bool IsGestureSignaled(InputGesture gesture, InputFilter filter, bool repeat)
        {
            switch (gesture)
            {
                case InputGesture.Pinch:
                    return false;
                case InputGesture.Expand:
                    return false;
                case InputGesture.Swipe:
                    return this.WasSwiped();
                default:
                    return base.IsGestureSignaled(gesture, filter, repeat);
            }
        }

        /// <summary>
        /// A swipe is a release in this frame that moved more than the Swipe deadzone within the
        /// Swipe window, or whose timeUp is not after timeDown. With a 0.1 deadzone and a 0.5 s
        /// window, a 0.15 move released after 0.3 s is a swipe, and the same move over 0.8 s is
        /// not.
        /// </summary>
        public bool WasSwiped()
        {
            if (WasReleased())
            {
                var gestureConfig = CoreInput.GetGestureSensitivity(InputGesture.Swipe);
                if (GetDeltaPosNormalized().magnitude > gestureConfig.distEventDeadzone)
                {
                    return !(timeUp > timeDown) || !(timeUp - timeDown > gestureConfig.secEventWindow);
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Fixed pool of touch contacts; the constructor fills every slot, so contacts holds no null
    /// unless a slot is replaced from outside.
    /// </summary>
    public class CoreInputTouchSurface
    {
        public const int maxContacts = 3;
        /// <summary>
        /// Its size is maxContacts, which also bounds the loops of the multi-touch driver.
        /// </summary>
        public CoreInputDataTouch[] contacts = new CoreInputDataTouch[maxContacts];

        public CoreInputTouchSurface()
        {
            for (int index = 0; index < maxContacts; ++index)
                contacts[index] = new CoreInputDataTouch();
        }
    }
}
