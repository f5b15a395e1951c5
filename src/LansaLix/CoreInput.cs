/*
 * Collects up to seven input device drivers in a slot array indexed by InputDeviceType, keeps
 * named control mappings (several per MappingID, one per device binding) and recomputes each
 * mapping's signaled state and data once per frame in LateUpdate. LateUpdate also dispatches
 * ControlMappingTriggered for replacement groups and signaled mappings, then switches the current
 * input device mode to the device that last produced input. IsSignaled and the TryGet queries read
 * that cached state, while GetAxis and the override-gesture query poll the drivers live. Awake
 * must run first to fill the gesture sensitivity table and register drivers, Start then calls
 * Initialize, and OnDestroy releases the static MappingID pool. Static helpers raycast the UI
 * through the current EventSystem using shared buffers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using LansaLix.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace LansaLix
{
	public class CoreInput : MonoBehaviour, ICoreInput
	{
		/// <summary>
		/// Immutable pair of delays in seconds, exposed through the static repeatRate property;
		/// both values are fixed at construction.
		/// </summary>
		public struct RepeatRate
		{
			public readonly float initialDelaySecs;

			public readonly float delaySecs;

			public RepeatRate(float initialDelaySecs, float delaySecs)
			{
				this.initialDelaySecs = initialDelaySecs;
				this.delaySecs = delaySecs;
			}
		}

		[Tooltip("This allows you to set which layers the GUI is on, for input filtering")]
		public LayerMask GuiLayers = -5;

		/// <summary>
		/// Slots are indexed by (int)InputDeviceType: the accessors below read Keyboard from 1,
		/// Mouse from 2, Gamepad from 4 and MultiTouch from 5. LateUpdate casts the slot index back
		/// to InputDeviceType. Empty slots are null and every loop skips them.
		/// </summary>
		private CoreInputDriver[] _drivers = new CoreInputDriver[7];

		/// <summary>
		/// One MappingID can hold bindings on several devices; list order decides which binding
		/// wins in GetFirstSignaledControlMapping and in GetAxis.
		/// </summary>
		private Dictionary<MappingID, List<CoreInputControlMapping>> _ctrlMappings = new Dictionary<MappingID, List<CoreInputControlMapping>>();

		private List<CoreInputControlMappingReplacementGroup> _replacementGroups = new List<CoreInputControlMappingReplacementGroup>();

		/// <summary>
		/// A single iterator serves every touch mapping; each PerformNewQuery replaces the contents
		/// of the previous query.
		/// </summary>
		protected CoreInputDataTouchIterator _touchIterator = new CoreInputDataTouchIterator();

		/// <summary>
		/// Rebuilt in each LateUpdate with the mappings signaled that frame, then read by the
		/// replacement groups and the dispatch loop.
		/// </summary>
		private List<CoreInputControlMapping> _signaledMappings = new List<CoreInputControlMapping>(4);

		/// <summary>
		/// Sentinels returned in place of null, so callers can read isSignaled or data without null
		/// checks.
		/// </summary>
		public static readonly CoreInputDataButton invalidButtonData = new CoreInputDataButton();

		public static readonly CoreInputDataAxis invalidAxisData = new CoreInputDataAxis();

		public static readonly CoreInputControlMapping invalidMapping = new CoreInputControlMapping(new MappingID(), InputDeviceType.Invalid, InputType.Invalid, InputGesture.None);

		/// <summary>
		/// Normalized rect covering the whole screen, 0 to 1 on both axes.
		/// </summary>
		public static readonly Rect hitboxFullScreen = new Rect(0f, 0f, 1f, 1f);

		/// <summary>
		/// Shared by every RaycastUI call: the returned list is this same instance and is cleared
		/// by the next call, so callers that keep results must copy them.
		/// </summary>
		private static List<RaycastResult> _tempRaycastResults = new List<RaycastResult>();

		private static PointerEventData _tempPointerEventData = null;

		private static EventSystem _tempEventSystem;

		private static Dictionary<InputGesture, GestureSensitivity> _sensitivityMappings = new Dictionary<InputGesture, GestureSensitivity>();

		private static readonly GestureSensitivity _nullSensitivity = null;

		private static ObjectPool<MappingID> _implicitQueryIDPool = new ObjectPool<MappingID>(() => new MappingID(), 64);

		/// <summary>
		/// Static and set by OnApplicationFocus; while false, LateUpdate does nothing, so mappings
		/// keep the signaled state of the last focused frame.
		/// </summary>
		private static bool isApplicationFocused = true;

		/// <summary>
		/// Enumerated by IsAnyNonJoystickKeyDown, which tests each value and its name.
		/// </summary>
		public static EnumValuesCache<KeyCode> allKeyCodes = new EnumValuesCache<KeyCode>();

		private InputDeviceType _currentInputDeviceMode;

		private static LayerMask _currentGuiLayers;

		public InputDeviceType currentInputDeviceMode
		{
			get
			{
				return _currentInputDeviceMode;
			}
			protected set
			{
				// Fires only on an actual change. The previous mode is stored before the new one,
				// because OnInputDeviceModeChanged dispatches both values.
				if (_currentInputDeviceMode != value)
				{
					previousInputDeviceMode = _currentInputDeviceMode;
					_currentInputDeviceMode = value;
					OnInputDeviceModeChanged();
				}
			}
		}

		/// <summary>
		/// When true, LateUpdate leaves the mode alone. ForceInputDeviceMode and Initialize still
		/// change it.
		/// </summary>
		public bool IsInputDeviceModeLocked { get; set; }

		public bool currentInputModeUsesNavigation => DeviceUsesNavigation(currentInputDeviceMode);

		public InputDeviceType previousInputDeviceMode { get; protected set; }

		public float lastTimeReceivedInput { get; protected set; }

		/// <summary>
		/// Null when no gamepad driver is registered.
		/// </summary>
		public List<GamepadDevice> gamepads => IGamePad() ? IGamePad().gamepads : null;

		public static LayerMask currentGuiLayers => _currentGuiLayers;

		public static RepeatRate repeatRate { get; set; }

		/// <summary>
		/// Time.time at the last focus gain, compared against click times in
		/// CanAcceptClickAtEventTime.
		/// </summary>
		public static float lastAppFocusTime { get; protected set; }

		public static float lastCustomClickHandlerTime { get; set; }

		public static bool printInputEventsToConsole { get; protected set; }

		public static bool printRaycastHitsToConsole { get; protected set; }

		/// <summary>
		/// Only Keyboard and Gamepad count as navigation devices; Mouse, MultiTouch and every other
		/// type return false.
		/// </summary>
		public static bool DeviceUsesNavigation(InputDeviceType deviceMode)
		{
			return deviceMode == InputDeviceType.Keyboard || deviceMode == InputDeviceType.Gamepad;
		}

		/// <summary>
		/// Goes through the setter, so it ignores IsInputDeviceModeLocked but still signals only
		/// when the mode differs.
		/// </summary>
		public void ForceInputDeviceMode(InputDeviceType modeNew)
		{
			currentInputDeviceMode = modeNew;
		}

		/// <summary>
		/// Runs from Start. Setting the mode may dispatch InputModeChanged against the field's
		/// default value. The next line then makes previousInputDeviceMode equal the current mode,
		/// so there is no previous mode yet. Overrides should call the base to keep the layer copy
		/// and the mode setup.
		/// </summary>
		public virtual void Initialize()
		{
			_currentGuiLayers = GuiLayers;
			currentInputDeviceMode = AppManager.PlatformServices.GetInitialInputDeviceType();
			previousInputDeviceMode = currentInputDeviceMode;
		}

		public virtual void Dispose()
		{
			// The pool is static, so this releases implicit IDs that any instance handed out.
			_implicitQueryIDPool.ReleaseAll();
		}

		/// <summary>
		/// Only a non-null driver is initialized, but the slot is assigned either way, so passing
		/// null clears that device's slot. Registering again replaces the earlier driver without
		/// touching it.
		/// </summary>
		public void RegisterDriver(InputDeviceType deviceID, CoreInputDriver driver)
		{
			if (driver)
			{
				driver.Initialize();
			}
			_drivers[(int)deviceID] = driver;
		}

		/// <summary>
		/// The driver is disabled but never stored in _drivers, so the matching accessor keeps
		/// returning null for it.
		/// </summary>
		public void DisableDriver(CoreInputDriver driver)
		{
			if (driver)
			{
				driver.enabled = false;
			}
		}

		/// <summary>
		/// Returns null for a gesture that was never set. Awake fills Tap, DoubleTap, Drag, Swipe,
		/// Held and Tilt.
		/// </summary>
		public static GestureSensitivity GetGestureSensitivity(InputGesture gestureID)
		{
			GestureSensitivity value;
			if (_sensitivityMappings.TryGetValue(gestureID, out value))
			{
				return value;
			}
			return _nullSensitivity;
		}

		/// <summary>
		/// The table is static and shared; setting an existing gesture overwrites its entry.
		/// </summary>
		public static void SetGestureSensitivity(InputGesture gestureID, GestureSensitivity setting)
		{
			if (_sensitivityMappings.ContainsKey(gestureID))
			{
				_sensitivityMappings[gestureID] = setting;
			}
			else
			{
				_sensitivityMappings.Add(gestureID, setting);
			}
		}

		/// <summary>
		/// The accessors cast fixed slots and return null when nothing is registered there. Callers
		/// test them with Unity's bool conversion, which is also false for a destroyed driver.
		/// </summary>
		public CoreInputDriverMouse IMouse()
		{
			return (CoreInputDriverMouse)_drivers[2];
		}

		public CoreInputDriverKeyboard IKeyboard()
		{
			return (CoreInputDriverKeyboard)_drivers[1];
		}

		public CoreInputDriverMultiTouch IMultiTouch()
		{
			return (CoreInputDriverMultiTouch)_drivers[5];
		}

		public CoreInputDriverGamepad IGamePad()
		{
			return (CoreInputDriverGamepad)_drivers[4];
		}

		public bool MultiTouchEnabled()
		{
			// Only iOS and Android players report Unity's multiTouchEnabled; every other platform
			// gets false.
			if (Application.platform != RuntimePlatform.IPhonePlayer && Application.platform != RuntimePlatform.Android)
			{
				return false;
			}
			return Input.multiTouchEnabled;
		}

		public CoreInputControlMapping AddButtonMapping(MappingID id, KeyCode code, InputGesture gesture, InputFilter filter = InputFilter.None, bool isDirectional = false, bool doesRepeat = false)
		{
			// KeyCode.None and lower values are rejected with null rather than false.
			if (code <= KeyCode.None)
			{
				return null;
			}
			InputDeviceType deviceID = InputDeviceType.Keyboard;
			// Codes that CoreInputDriverMouse.IsSupportedButton accepts become Mouse bindings; all
			// others are Keyboard bindings.
			if (CoreInputDriverMouse.IsSupportedButton(code))
			{
				deviceID = InputDeviceType.Mouse;
			}
			CoreInputControlMapping coreInputControlMapping = new CoreInputControlMapping(id, deviceID, InputType.Button, filter, gesture, code, isDirectional, doesRepeat);
			AddCtrlMapping(id, coreInputControlMapping);
			return coreInputControlMapping;
		}

		public bool AddMouseButtonMapping(MappingID id, MouseButton button, InputGesture gesture, InputFilter filter = InputFilter.None)
		{
			// Rejects buttons whose integer value CoreUtil.INRANGE reports outside 0 to 2.
			if (!CoreUtil.INRANGE((int)button, 0, 2))
			{
				return false;
			}
			CoreInputControlMapping mapping = new CoreInputControlMapping(id, InputDeviceType.Mouse, InputType.Button, filter, gesture, button);
			AddCtrlMapping(id, mapping);
			return true;
		}

		public bool AddMouseAxisMapping(MappingID id, MouseAxis axis, InputGesture gesture)
		{
			// Only the axis whose integer value is 1 passes this check.
			if (!CoreUtil.INRANGE((int)axis, 1, 1))
			{
				return false;
			}
			CoreInputControlMapping mapping = new CoreInputControlMapping(id, InputDeviceType.Mouse, InputType.Axis, gesture, axis);
			AddCtrlMapping(id, mapping);
			return true;
		}

		public bool AddGamepadButtonMapping(MappingID id, GamepadButton button, InputGesture gesture, InputFilter filter = InputFilter.None, bool isDirectional = false, bool doesRepeat = false)
		{
			// Gamepad buttons get no range check and always succeed.
			CoreInputControlMapping mapping = new CoreInputControlMapping(id, InputDeviceType.Gamepad, InputType.Button, filter, gesture, button, isDirectional, doesRepeat);
			AddCtrlMapping(id, mapping);
			return true;
		}

		public bool AddGamepadAxisMapping(MappingID id, GamepadAxis axis, InputGesture gesture, InputFilter filter = InputFilter.None, bool isDirectional = false, bool doesRepeat = false)
		{
			if (!CoreUtil.INRANGE((int)axis, 0, 5))
			{
				return false;
			}
			CoreInputControlMapping mapping = new CoreInputControlMapping(id, InputDeviceType.Gamepad, InputType.Axis, filter, gesture, axis, isDirectional, doesRepeat);
			AddCtrlMapping(id, mapping);
			return true;
		}

		/// <summary>
		/// Touch mappings carry only a gesture; SetMappingConstraintRect can narrow the screen area
		/// their query uses.
		/// </summary>
		public bool AddTouchMapping(MappingID id, InputGesture gesture)
		{
			CoreInputControlMapping mapping = new CoreInputControlMapping(id, InputDeviceType.MultiTouch, InputType.Touch, gesture);
			AddCtrlMapping(id, mapping);
			return true;
		}

		public void RemoveMapping(CoreInputControlMapping mapping)
		{
			// Removes by reference from the list under mapping.id. An emptied list stays in the
			// dictionary, so TryGetInputMappingList still returns true for that id, with an empty
			// list.
			RemoveCtrlMapping(mapping);
		}

		public void AddMappingReplacementGroup(MappingID outputMapping, HashSet<MappingID> inputMappings)
		{
			// Groups are tested in the order they were added, each once per LateUpdate.
			_replacementGroups.Add(new CoreInputControlMappingReplacementGroup(outputMapping, inputMappings));
		}

		public bool SetMappingConstraintRect(MappingID id, Rect hitboxNrml)
		{
			// Returns true whenever the id exists, even if no mapping in it is a Button or Touch.
			// Axis mappings keep their rect.
			if (_ctrlMappings.TryGetValue(id, out var value))
			{
				for (int i = 0; i < value.Count; i++)
				{
					CoreInputControlMapping coreInputControlMapping = value[i];
					switch (coreInputControlMapping.inputTypeID)
					{
					case InputType.Button:
						// Keyboard and gamepad buttons receive the rect too, but
						// UpdateControlMappingList tests it only for mouse buttons and passes it
						// to touch queries.
						coreInputControlMapping.hitboxNrml = hitboxNrml;
						break;
					case InputType.Touch:
						coreInputControlMapping.hitboxNrml = hitboxNrml;
						break;
					}
				}
				return true;
			}
			return false;
		}

		public bool IsSignaled(MappingID id, int playerIndex = 0)
		{
			// Reads the state from the last LateUpdate, which evaluated gamepads with player index
			// -1, so any connected pad can make this true.
			if (_ctrlMappings.TryGetValue(id, out var value))
			{
				return GetFirstSignaledControlMapping(value, playerIndex).isSignaled;
			}
			return false;
		}

		public bool TryGetSignaledInputMapping(MappingID id, out CoreInputControlMapping mapping)
		{
			return TryGetSignaledInputMapping(id, 0, out mapping);
		}

		public bool TryGetSignaledInputMapping(MappingID id, int playerIndex, out CoreInputControlMapping mapping)
		{
			if (_ctrlMappings.TryGetValue(id, out var value))
			{
				mapping = GetFirstSignaledControlMapping(value, playerIndex);
				return mapping.isSignaled;
			}
			mapping = invalidMapping;
			return false;
		}

		public bool TryGetSignaledInputButton(MappingID id, int playerIndex, out CoreInputDataButton button)
		{
			if (_ctrlMappings.TryGetValue(id, out var value))
			{
				CoreInputControlMapping firstSignaledControlMapping = GetFirstSignaledControlMapping(value, playerIndex);
				// A signaled mapping's data can still be null, so it falls back to the sentinel.
				button = firstSignaledControlMapping.data ?? invalidButtonData;
				return firstSignaledControlMapping.isSignaled;
			}
			button = invalidButtonData;
			return false;
		}

		public bool TryGetOverrideGestureSignaledInputButton(MappingID id, int playerIndex, InputGesture gestureOverrideID, out CoreInputDataButton button)
		{
			// Unlike the other queries, this polls the drivers now and tests the given gesture in
			// place of each mapping's own gesture, keeping its filter and repeat flag.
			if (_ctrlMappings.TryGetValue(id, out var value))
			{
				return GetFirstOverrideGestureSignaledInputButton(value, gestureOverrideID, playerIndex, out button);
			}
			button = invalidButtonData;
			return false;
		}

		public bool TryGetInputMappingList(MappingID id, int playerIndex, out List<CoreInputControlMapping> list)
		{
			list = null;
			return _ctrlMappings.TryGetValue(id, out list);
		}

		public bool TryGetInputMappingForDevice(MappingID id, int playerIndex, InputDeviceType deviceID, out CoreInputControlMapping mapping)
		{
			List<CoreInputControlMapping> list;
			// Returns the first binding for the device in list order, whether or not it is
			// signaled.
			if (TryGetInputMappingList(id, playerIndex, out list))
			{
				for (int i = 0; i < list.Count; i++)
				{
					mapping = list[i];
					if (mapping.deviceID == deviceID)
					{
						return true;
					}
				}
			}
			mapping = invalidMapping;
			return false;
		}

		public float GetAxis(MappingID id, int playerIndex = 0)
		{
			// Polls the drivers live and returns the first binding that yields a value, in list
			// order. Buttons yield 1, or -1 under the NegativeAxis filter. For example, with [A as
			// NegativeAxis, D] and only D held, A is skipped and D returns 1.
			if (_ctrlMappings.TryGetValue(id, out var value))
			{
				for (int i = 0; i < value.Count; i++)
				{
					CoreInputControlMapping coreInputControlMapping = value[i];
					switch (coreInputControlMapping.deviceID)
					{
					case InputDeviceType.Keyboard:
						if (IKeyboard() && IKeyboard().GetButton(coreInputControlMapping.keyCode).IsGestureSignaled(coreInputControlMapping.gestureID, coreInputControlMapping.inputFilterID, coreInputControlMapping.doesRepeat))
						{
							if (coreInputControlMapping.inputFilterID == InputFilter.NegativeAxis)
							{
								return -1f;
							}
							return 1f;
						}
						break;
					case InputDeviceType.Mouse:
						if (!IMouse())
						{
							break;
						}
						switch (coreInputControlMapping.inputTypeID)
						{
						case InputType.Button:
							if (IMouse().GetButton(coreInputControlMapping.keyCode).IsGestureSignaled(coreInputControlMapping.gestureID, coreInputControlMapping.inputFilterID))
							{
								if (coreInputControlMapping.inputFilterID == InputFilter.NegativeAxis)
								{
									return -1f;
								}
								return 1f;
							}
							break;
						case InputType.Axis:
							// A mouse axis binding returns its x position whenever the mouse
							// driver exists, even when that is 0, so bindings after it in the list
							// are never reached.
							return IMouse().GetAxis(coreInputControlMapping.mouseAxisID).position.x;
						}
						break;
					case InputDeviceType.Gamepad:
						// Only the requested player's pad is read, and only if that index is below
						// the connected pad count.
						if (IGamePad() && playerIndex < IGamePad().GetGamepadCount())
						{
							switch (coreInputControlMapping.inputTypeID)
							{
							case InputType.Button:
								if (IGamePad().GetButton(coreInputControlMapping.padButtonID, playerIndex).IsGestureSignaled(coreInputControlMapping.gestureID, coreInputControlMapping.inputFilterID, coreInputControlMapping.doesRepeat))
								{
									if (coreInputControlMapping.inputFilterID == InputFilter.NegativeAxis)
									{
										return -1f;
									}
									return 1f;
								}
								break;
							case InputType.Axis:
							{
								CoreInputDataAxis axis = IGamePad().GetAxis(coreInputControlMapping.padAxisID, playerIndex);
								if (!axis.IsGestureSignaled(coreInputControlMapping.gestureID, coreInputControlMapping.inputFilterID, coreInputControlMapping.doesRepeat))
								{
									break;
								}
								switch (coreInputControlMapping.padAxisID)
								{
								// Triggers and X stick axes report on position.x; the Y stick axes
								// report on position.y.
								case GamepadAxis.RightTrigger:
								case GamepadAxis.LeftTrigger:
								case GamepadAxis.RightStickX:
								case GamepadAxis.LeftStickX:
									return axis.position.x;
								case GamepadAxis.RightStickY:
								case GamepadAxis.LeftStickY:
									return axis.position.y;
								}
								break;
							}
							}
						}
						break;
					}
				}
			}
			return 0f;
		}

		public virtual void OnInputDeviceModeChanged()
		{
			// Dispatches the new mode first, then the previous one; subclasses that override this
			// must dispatch it themselves.
			CoreSignals.InputModeChanged.Dispatch(_currentInputDeviceMode, previousInputDeviceMode);
		}

		public static bool CanAcceptClickAtEventTime(float eventTime)
		{
			// Clicks within Tap's time window of the last focus gain, on either side, are refused.
			// With the 0.3 s window set in Awake and focus gained at 10.0, an event at 10.2 gives
			// 0.2 < 0.3 and is refused, and one at 10.5 is accepted. eventTime must use the same
			// clock as Time.time.
			float time = eventTime - lastAppFocusTime;
			if (Mathf.Abs(time) < GetGestureSensitivity(InputGesture.Tap).secEventWindow)
			{
				return false;
			}
			return true;
		}

		public static bool PointOverUI(Vector2 screenPosition)
		{
			return RaycastUI(screenPosition).Count > 0;
		}

		public static List<RaycastResult> RaycastUI(Vector2 screenPosition)
		{
			return RaycastUI(screenPosition, _currentGuiLayers);
		}

		public static List<RaycastResult> RaycastUI(Vector2 screenPosition, LayerMask layerMask)
		{
			_tempRaycastResults.Clear();
			EventSystem current = EventSystem.current;
			if (current)
			{
				// The pointer data is created once and reset only when EventSystem.current
				// changes; otherwise only its position is updated.
				if (current != _tempEventSystem)
				{
					_tempEventSystem = current;
					if (_tempPointerEventData == null)
					{
						_tempPointerEventData = new PointerEventData(_tempEventSystem);
					}
					else
					{
						_tempPointerEventData.Reset();
					}
				}
				_tempPointerEventData.position = screenPosition;
				current.RaycastAll(_tempPointerEventData, _tempRaycastResults);
				if (_tempRaycastResults.Count > 0)
				{
					// Walks backward so RemoveAt does not skip the entry that shifts into the
					// freed index.
					for (int num = _tempRaycastResults.Count - 1; num >= 0; num--)
					{
						RaycastResult raycastResult = _tempRaycastResults[num];
						// Keeps a hit only if its layer's bit is set in the mask. With the default
						// mask of -5, a hit on layer 2 gives 4 & -5 = 0 and is removed.
						if ((1 << raycastResult.gameObject.layer & (int)layerMask) == 0)
						{
							_tempRaycastResults.RemoveAt(num);
						}
					}
				}
			}
			// With no current EventSystem this is the just-cleared, empty list.
			return _tempRaycastResults;
		}

		public static T GetUIComponentAtScreenPos<T>(Vector2 pos, bool ignoreBlockers = false) where T : class
		{
			List<RaycastResult> list = RaycastUI(pos);
			if (list != null)
			{
				// Without ignoreBlockers only the first raycast result is checked, so a component
				// under another UI element is not found. With it, every hit is searched in result
				// order.
				for (int i = 0; i < (ignoreBlockers ? list.Count : Mathf.Min(1, list.Count)); i++)
				{
					T component = list[i].gameObject.GetComponent<T>();
					if (component != null)
					{
						return component;
					}
				}
			}
			return null;
		}

		public static MappingID AllocImplicitQueryID(string value)
		{
			if (_implicitQueryIDPool == null)
			{
				return null;
			}
			// Matching is by CRC of the string, so two strings with the same CRC share one ID.
			List<MappingID> list = _implicitQueryIDPool.ToList();
			uint num = CoreCRC.GenerateCRC(value);
			foreach (MappingID item in list)
			{
				if (item.m_value == num)
				{
					return item;
				}
			}
			// No pooled ID matched, so a new one is taken from the pool and set from the string.
			MappingID m_value = _implicitQueryIDPool.Retrieve();
			m_value.Set(value);
			return m_value;
		}

		public static MappingID AllocImplicitQueryID(Enum value)
		{
			if (_implicitQueryIDPool == null)
			{
				return null;
			}
			foreach (MappingID item in _implicitQueryIDPool.ToList())
			{
				// Boxed enum Equals needs both the same enum type and the same value to match.
				if (value.Equals(item.m_evalue))
				{
					return item;
				}
			}
			MappingID m_evalue = _implicitQueryIDPool.Retrieve();
			m_evalue.Set(value);
			return m_evalue;
		}

		public virtual float ModifyAxisRaw(string axisName, float unmodifiedValue)
		{
			float result = unmodifiedValue;
			// Chains through the registered drivers in slot order, each receiving the previous
			// driver's output; with no drivers the input comes back unchanged.
			for (int i = 0; i < 7; i++)
			{
				if (_drivers[i])
				{
					result = _drivers[i].ModifyAxisRaw(axisName, result);
				}
			}
			return result;
		}

		public virtual bool ModifyButtonDown(string buttonName, bool unmodifiedValue)
		{
			bool result = unmodifiedValue;
			for (int i = 0; i < 7; i++)
			{
				if (_drivers[i])
				{
					result = _drivers[i].ModifyButtonDown(buttonName, result);
				}
			}
			return result;
		}

		public static bool IsAnyNonJoystickKeyDown()
		{
			for (int i = 0; i < allKeyCodes.Count; i++)
			{
				EnumValuesCache<KeyCode>.Elem<KeyCode> elem = allKeyCodes[i];
				// Input.GetKeyDown is true only on the frame a key goes down. KeyCodes whose names
				// start with "Joystick" are excluded, so gamepad buttons reported as keys do not
				// count.
				if (Input.GetKeyDown(elem.value) && !elem.name.StartsWith("Joystick"))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The Conditional attribute removes calls to this method unless LANSALIX_DEVELOPMENT is
		/// defined.
		/// </summary>
		[Conditional("LANSALIX_DEVELOPMENT")]
		public static void LogInput(object format, params object[] paramList)
		{
			if (printInputEventsToConsole)
			{
				Log.Debug(LogGroups.Input, string.Format(format?.ToString() ?? "", paramList));
			}
		}

		[Conditional("LANSALIX_DEVELOPMENT")]
		protected static void LogInputRaycast(List<RaycastResult> results)
		{
			if (!printRaycastHitsToConsole)
			{
				return;
			}
			for (int i = 0; i < results.Count; i++)
			{
				Log.Debug(LogGroups.Engine, "[CoreInput] Raycast hit " + i + ": " + results[i].gameObject.name + " (" + results[i].gameObject.GetPath() + ")");
			}
		}

		public virtual void Awake()
		{
			// The gestures' windows (seconds) and deadzones (screen-normalized, or stick travel for
			// Held and Tilt) that the drivers and the input data read; the gamepad driver reads Held
			// as it registers below.
			SetGestureSensitivity(InputGesture.Tap, new GestureSensitivity(0.3f, 0.02f));
			SetGestureSensitivity(InputGesture.DoubleTap, new GestureSensitivity(0.4f, 0.02f));
			SetGestureSensitivity(InputGesture.Drag, new GestureSensitivity(0f, 0.01f));
			SetGestureSensitivity(InputGesture.Swipe, new GestureSensitivity(0.3f, 0.1f));
			SetGestureSensitivity(InputGesture.Held, new GestureSensitivity(0f, 0.25f));
			SetGestureSensitivity(InputGesture.Tilt, new GestureSensitivity(0f, 0.5f));
			// The gamepad driver is registered on every platform; the mouse and keyboard drivers
			// only where the platform reports mouse and keyboard support. No multi-touch driver is
			// registered here.
			if (AppManager.PlatformServices.SupportsFeature(PlatformFeature.MouseAndKeyboard))
			{
				RegisterDriver(InputDeviceType.Mouse, GetComponentInChildren<CoreInputDriverMouse>());
				RegisterDriver(InputDeviceType.Keyboard, GetComponentInChildren<CoreInputDriverKeyboard>());
			}
			else
			{
				DisableDriver(GetComponentInChildren<CoreInputDriverMouse>());
				DisableDriver(GetComponentInChildren<CoreInputDriverKeyboard>());
			}
			RegisterDriver(InputDeviceType.Gamepad, GetComponentInChildren<CoreInputDriverGamepad>());
		}

		public virtual void Start()
		{
			// Runs after Awake, so drivers are registered before Initialize sets the starting
			// mode.
			Initialize();
		}

		private void OnDestroy()
		{
			// Dispose releases the static pool, shared by every instance.
			Dispose();
		}

		protected virtual void LateUpdate()
		{
			if (!isApplicationFocused)
			{
				return;
			}
			// Starts from the current mode. Each driver with input this frame overwrites it, so
			// the highest slot wins: keyboard (1) and gamepad (4) in the same frame select
			// Gamepad.
			InputDeviceType inputDeviceType = currentInputDeviceMode;
			for (int i = 0; i < 7; i++)
			{
				if (!_drivers[i])
				{
					continue;
				}
				_drivers[i].OnLateUpdate();
				if (_drivers[i].ReceivedInputThisFrame())
				{
					inputDeviceType = (InputDeviceType)i;
					lastTimeReceivedInput = Time.realtimeSinceStartup;
				}
			}
			// Every mapping is re-evaluated with player index -1, which scans all gamepads.
			_signaledMappings.Clear();
			foreach (KeyValuePair<MappingID, List<CoreInputControlMapping>> ctrlMapping in _ctrlMappings)
			{
				List<CoreInputControlMapping> value = ctrlMapping.Value;
				UpdateControlMappingList(value, -1, _signaledMappings);
			}
			foreach (CoreInputControlMappingReplacementGroup replacementGroup in _replacementGroups)
			{
				// A group that produces a mapping dispatches a new mapping carrying the group's
				// output id.
				if (replacementGroup.TryReplaceSignaledMappings(_signaledMappings, out var mapping))
				{
					CoreInputControlMapping obj = new CoreInputControlMapping(replacementGroup.outputMappingID, mapping);
					CoreSignals.ControlMappingTriggered.Dispatch(obj);
				}
			}
			bool flag = false;
			{
				// Only mappings still flagged as signaled are dispatched. The flag records whether
				// any of them is directional.
				foreach (CoreInputControlMapping signaledMapping in _signaledMappings)
				{
					if (signaledMapping.isSignaled)
					{
						CoreSignals.ControlMappingTriggered.Dispatch(signaledMapping);
						flag |= signaledMapping.isDirectional;
					}
				}
			}
			// Keyboard input does not take over from the mouse unless a directional mapping fired
			// and focus is not on a TMP_InputField. For example, typing into a text field or
			// pressing a non-directional key keeps Mouse mode.
			if (currentInputDeviceMode == InputDeviceType.Mouse && inputDeviceType == InputDeviceType.Keyboard)
			{
				if (!flag)
				{
					return;
				}
				if (EventSystem.current?.currentSelectedGameObject && EventSystem.current.currentSelectedGameObject.GetComponent<TMP_InputField>())
				{
					return;
				}
			}
			if (!IsInputDeviceModeLocked)
			{
				currentInputDeviceMode = inputDeviceType;
			}
		}

		private void OnApplicationFocus(bool focus)
		{
			// The flag is static; LateUpdate skips all polling while it is false.
			isApplicationFocused = focus;
			if (focus)
			{
				lastAppFocusTime = Time.time;
			}
		}

		private void AddCtrlMapping(MappingID key, CoreInputControlMapping mapping)
		{
			if (_ctrlMappings.TryGetValue(key, out var value))
			{
				value.Add(mapping);
			}
			else
			{
				value = new List<CoreInputControlMapping> { mapping };
				_ctrlMappings.Add(key, value);
			}
			// Keyboard keys are registered with the keyboard driver so it tracks them. If no
			// keyboard driver is registered at that moment, the key is not registered.
			if (mapping.deviceID == InputDeviceType.Keyboard && IKeyboard())
			{
				IKeyboard().AddKeyData(mapping.keyCode);
			}
		}

		private void RemoveCtrlMapping(CoreInputControlMapping mapping)
		{
			if (_ctrlMappings.TryGetValue(mapping.id, out var value))
			{
				// The key registered with the keyboard driver for this mapping stays registered.
				value.Remove(mapping);
			}
		}

		private void UpdateControlMappingList(List<CoreInputControlMapping> list, int playerIndex = -1, List<CoreInputControlMapping> signaledListOut = null)
		{
			for (int i = 0; i < list.Count; i++)
			{
				CoreInputControlMapping coreInputControlMapping = list[i];
				// Each mapping starts unsignaled, so a device whose driver is missing leaves it
				// false.
				coreInputControlMapping.isSignaled = false;
				switch (coreInputControlMapping.deviceID)
				{
				case InputDeviceType.Keyboard:
					if (IKeyboard())
					{
						CoreInputDataButton button = IKeyboard().GetButton(coreInputControlMapping.keyCode);
						coreInputControlMapping.isSignaled = button?.IsGestureSignaled(coreInputControlMapping.gestureID, coreInputControlMapping.inputFilterID, coreInputControlMapping.doesRepeat) ?? false;
						// Unsignaled mappings get the sentinel data, not the last button state.
						coreInputControlMapping.data = (coreInputControlMapping.isSignaled ? button : invalidButtonData);
					}
					break;
				case InputDeviceType.Mouse:
					if (IMouse())
					{
						switch (coreInputControlMapping.inputTypeID)
						{
						case InputType.Button:
						{
							CoreInputDataButton button = IMouse().GetButton(coreInputControlMapping.keyCode);
							coreInputControlMapping.isSignaled = button?.IsGestureSignaled(coreInputControlMapping.gestureID, coreInputControlMapping.inputFilterID) ?? false;
							if (coreInputControlMapping.isSignaled)
							{
								// A mouse button also needs its normalized position inside the
								// mapping's hitbox, which is the whole screen unless
								// SetMappingConstraintRect narrowed it.
								coreInputControlMapping.isSignaled = coreInputControlMapping.hitboxNrml.Contains(button.GetPosNormalized());
							}
							coreInputControlMapping.data = (coreInputControlMapping.isSignaled ? button : invalidButtonData);
							break;
						}
						case InputType.Axis:
						{
							CoreInputDataAxis axis = IMouse().GetAxis(coreInputControlMapping.mouseAxisID);
							coreInputControlMapping.isSignaled = axis?.IsGestureSignaled(coreInputControlMapping.gestureID, coreInputControlMapping.inputFilterID) ?? false;
							coreInputControlMapping.data = (coreInputControlMapping.isSignaled ? axis : invalidAxisData);
							break;
						}
						}
					}
					break;
				case InputDeviceType.Gamepad:
					if (IGamePad())
					{
						int gamepadCount = IGamePad().GetGamepadCount();
						// A player index of -1 widens the scan to every connected pad, from 0 to
						// count - 1. With no pads the range is empty and the mapping stays
						// unsignaled.
						int firstPadIndex = ((playerIndex >= 0) ? playerIndex : 0);
						int lastPadIndex = ((playerIndex >= 0) ? playerIndex : (gamepadCount - 1));
						switch (coreInputControlMapping.inputTypeID)
						{
						case InputType.Button:
						{
							CoreInputDataButton coreInputDataButton = null;
							for (int k = firstPadIndex; k <= lastPadIndex; k++)
							{
								if (k >= IGamePad().GetGamepadCount())
								{
									continue;
								}
								CoreInputDataButton button = IGamePad().GetButton(coreInputControlMapping.padButtonID, k);
								if (button != null && button.IsGestureSignaled(coreInputControlMapping.gestureID, coreInputControlMapping.inputFilterID, coreInputControlMapping.doesRepeat))
								{
									coreInputDataButton = button;
									// For buttons the lowest pad index that signals wins.
									break;
								}
							}
							coreInputControlMapping.isSignaled = coreInputDataButton != null;
							coreInputControlMapping.data = (coreInputControlMapping.isSignaled ? coreInputDataButton : invalidButtonData);
							break;
						}
						case InputType.Axis:
						{
							CoreInputDataAxis coreInputDataAxis = null;
							for (int j = firstPadIndex; j <= lastPadIndex; j++)
							{
								if (j < IGamePad().GetGamepadCount())
								{
									CoreInputDataAxis axis = IGamePad().GetAxis(coreInputControlMapping.padAxisID, j);
									// For axes every pad is checked and the largest GetDistance
									// wins. If pads 0 and 1 both signal with distances 0.4 and
									// 0.9, pad 1's axis is kept.
									if (axis != null && axis.IsGestureSignaled(coreInputControlMapping.gestureID, coreInputControlMapping.inputFilterID, coreInputControlMapping.doesRepeat) && (coreInputDataAxis == null || coreInputDataAxis.GetDistance() < axis.GetDistance()))
									{
										coreInputDataAxis = axis;
									}
								}
							}
							coreInputControlMapping.isSignaled = coreInputDataAxis != null;
							coreInputControlMapping.data = (coreInputControlMapping.isSignaled ? coreInputDataAxis : invalidAxisData);
							break;
						}
						}
					}
					break;
				case InputDeviceType.MultiTouch:
					if (IMultiTouch())
					{
						// The query is limited to the mapping's hitbox. When something matches,
						// data is the first match and the mapping receives the shared iterator.
						_touchIterator.PerformNewQuery(IMultiTouch().GetSurface(), coreInputControlMapping.gestureID, coreInputControlMapping.hitboxNrml);
						coreInputControlMapping.isSignaled = _touchIterator.Count > 0;
						if (coreInputControlMapping.isSignaled)
						{
							coreInputControlMapping.data = _touchIterator.First;
							coreInputControlMapping.iterator = _touchIterator;
						}
					}
					break;
				}
				// Only signaled mappings reach the output list that LateUpdate dispatches from.
				if (coreInputControlMapping.isSignaled && signaledListOut != null)
				{
					signaledListOut.Add(coreInputControlMapping);
				}
			}
		}

		private CoreInputControlMapping GetFirstSignaledControlMapping(List<CoreInputControlMapping> list, int playerIndex = 0)
		{
			// Returns the first signaled binding in list order, or the invalidMapping sentinel,
			// never null.
			for (int i = 0; i < list.Count; i++)
			{
				CoreInputControlMapping coreInputControlMapping = list[i];
				if (coreInputControlMapping.isSignaled)
				{
					return coreInputControlMapping;
				}
			}
			return invalidMapping;
		}

		private bool GetFirstOverrideGestureSignaledInputButton(List<CoreInputControlMapping> list, InputGesture gestureOverrideID, int playerIndex, out CoreInputDataButton button)
		{
			for (int i = 0; i < list.Count; i++)
			{
				CoreInputControlMapping coreInputControlMapping = list[i];
				switch (coreInputControlMapping.deviceID)
				{
				case InputDeviceType.Keyboard:
					if (!IKeyboard())
					{
						continue;
					}
					button = IKeyboard().GetButton(coreInputControlMapping.keyCode);
					if (button?.IsGestureSignaled(gestureOverrideID, coreInputControlMapping.inputFilterID, coreInputControlMapping.doesRepeat) ?? false)
					{
						return true;
					}
					continue;
				case InputDeviceType.Mouse:
					if (!IMouse())
					{
						continue;
					}
					switch (coreInputControlMapping.inputTypeID)
					{
					case InputType.Button:
						button = IMouse().GetButton(coreInputControlMapping.keyCode);
						if (button?.IsGestureSignaled(gestureOverrideID, coreInputControlMapping.inputFilterID) ?? false)
						{
							return true;
						}
						break;
					}
					continue;
				case InputDeviceType.Gamepad:
					// Gamepad bindings break out of the switch to the pad scan below; every other
					// device type has already continued to the next binding.
					break;
				default:
					continue;
				}
				if (!IGamePad())
				{
					continue;
				}
				int gamepadCount = IGamePad().GetGamepadCount();
				int firstPadIndex = ((playerIndex >= 0) ? playerIndex : 0);
				int lastPadIndex = ((playerIndex >= 0) ? playerIndex : (gamepadCount - 1));
				switch (coreInputControlMapping.inputTypeID)
				{
				// Only gamepad Button bindings are tested here; gamepad axes and touch bindings
				// never match an override gesture.
				case InputType.Button:
				{
					for (int j = firstPadIndex; j <= lastPadIndex; j++)
					{
						if (j < IGamePad().GetGamepadCount())
						{
							button = IGamePad().GetButton(coreInputControlMapping.padButtonID, j);
							if (button?.IsGestureSignaled(gestureOverrideID, coreInputControlMapping.inputFilterID, coreInputControlMapping.doesRepeat) ?? false)
							{
								return true;
							}
						}
					}
					break;
				}
				}
			}
			// No binding signaled the override gesture, so the out value is reset to the sentinel.
			button = invalidButtonData;
			return false;
		}
	}
}
