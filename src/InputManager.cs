/*
 * Serves as the game's input hub on top of CoreInput. On Start it registers itself with
 * DepInjector, builds user key mappings through UserKeyMappingHelper, adds fixed gamepad, mouse,
 * touch and keyboard bindings, and only then publishes itself as the static Inst. Triggered
 * mappings arrive through CoreSignals.ControlMappingTriggered and switch the cursor's pressed
 * look, while cursorStyleRequest and the Apply/Remove methods pick the cursor texture. Selection
 * helpers wrap EventSystem.current, and LateUpdate caches the selected UI component so callers can
 * compare against the previous frame. Scroll sensitivity comes from PreferencesManager once the
 * injector supplies it, and is kept as a static multiplier.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;


#nullable enable
/// <summary>
/// Implements IProvider so other clients can obtain it from DepInjector, and IClient so it is told
/// when providers such as PreferencesManager arrive or leave.
/// </summary>
public sealed class InputManager : CoreInput, IProvider, IClient
{
	/// <summary>
	/// The numeric values serve as mapping IDs: ResolveTriggeredMappingID casts mapping.GetID()
	/// straight to this enum and IsDirectional compares ranges, so renumbering an entry changes
	/// which mapping it matches.
	/// </summary>
	public enum Controls
	{
		NONE = 0,
		Clicked = 1,
		DoubleClicked = 2,
		PointerEnter = 3,
		PointerExit = 4,
		PointerPress = 5,
		DragBegin = 6,
		Drag = 7,
		DragEnd = 8,
		DragDroppedOn = 9,
		ScrollWheel = 10,
		ScrollUp = 11,
		ScrollDown = 12,
		Close = 13,
		Left = 15,
		Right = 16,
		Up = 17,
		Down = 18,
		Submit = 19,
		Deselect = 20,
		Cancel = 21,
		ContextAction = 22,
		Deck = 23,
		DrawPile = 24,
		ExhaustPile = 25,
		EatenPile = 26,
		DiscardPile = 27,
		AccessHud = 29,
		Cheat = 31,
		LudacrisMode = 32,
		Rooms = 33,
		Settings = 34,
		Escape = 35,
		Feedback = 36,
		Minimap = 37,
		Mute = 38,
		Card01 = 39,
		Card02 = 40,
		Card03 = 41,
		Card04 = 42,
		Card05 = 43,
		Card06 = 44,
		Card07 = 45,
		Card08 = 46,
		Card09 = 47,
		Card10 = 48,
		Home = 49,
		End = 50,
		GameSpeedToggle = 56,
		SafeZoneIncr = 57,
		SafeZoneDecr = 58,
		TabLeft = 59,
		TabRight = 60,
		DragonsHoard = 61,
		ShowCardPreview = 62,
		ScrollLeft = 63,
		ScrollRight = 64,
		AdvanceDialogue = 65,
		SkipDialogue = 66,
		SecondaryTooltips = 67,
		Undo = 68,
		PreviousPage = 69,
		NextPage = 70
	}

	/// <summary>
	/// Reasons that can hide the cursor; SetCursorVisible keeps at most one entry per reason, and
	/// the cursor comes back only after every reason has been withdrawn.
	/// </summary>
	public enum CursorChange
	{
		DragInput,
		DeviceModeInput
	}

	/// <summary>
	/// Pairs a style with its normal and pressed textures; RefreshCursorAppearance falls back to
	/// texture when textureDepressed is unset.
	/// </summary>
	[Serializable]
	private class CursorStyleInfo
	{
		public CursorStyle style;

		public Texture2D texture;

		public Texture2D textureDepressed;
	}

	/// <summary>
	/// Looked up in cursorStyleInfo by linear search; a style with no matching entry leaves the
	/// current cursor unchanged.
	/// </summary>
	public enum CursorStyle : byte
	{
		Default,
		Examine,
		Left,
		Right
	}

	public enum CursorSubStyle
	{
		Default,
		Depressed
	}

	/// <summary>
	/// When unset, every sprite lookup returns false except gamepad mappings under the Default icon
	/// set, which the gamepad answers itself.
	/// </summary>
	[SerializeField]
	[Tooltip("Image settings file")]
	private ControlMappingImageSettings _controlMapImages;

	[SerializeField]
	[Tooltip("Editor-Only toggle, print input events to the console")]
	private bool _debugReportInputEvents;

	[SerializeField]
	[Tooltip("Editor-Only toggle, print raycast hits to the console")]
	private bool _debugReportRaycastHits;

	/// <summary>
	/// Filled in the inspector; if two entries share a style, SetCursorStyle uses the first one.
	/// </summary>
	[SerializeField]
	private List<CursorStyleInfo> cursorStyleInfo = new List<CursorStyleInfo>();

	[SerializeField]
	private GameObject? _selectedObject;

	private UserKeyMappingHelper _userKeyMappings;

	/// <summary>
	/// Stays null until a matching style is found in cursorStyleInfo; while null,
	/// RefreshCursorAppearance does nothing, so sub-style changes have no visible effect.
	/// </summary>
	private CursorStyleInfo _currentCursorStyle;

	private CursorSubStyle _currentCursorSubStyle;

	/// <summary>
	/// Written in LateUpdate, so during Update it still holds the selection from the end of the
	/// previous frame.
	/// </summary>
	private IGameUIComponent? _selectedLastFrame;

	public static IGameUIComponent curHighlightedByMouse { get; set; }

	/// <summary>
	/// Active hide reasons; the Contains check before Add keeps each reason in the list at most
	/// once.
	/// </summary>
	private List<CursorChange> _cursorVisibilityStatus = new List<CursorChange>();

	/// <summary>
	/// When false, GetSpriteAndLabelForMapping returns no sprite or label for any control.
	/// </summary>
	private bool controlHintsEnabled = true;

	private PreferencesManager? _preferencesManager;

	public static CoreSymbolTable<Controls> controlSymbolTable = new CoreSymbolTable<Controls>();

	/// <summary>
	/// Static so any code can request a cursor style without a reference to the manager; Start
	/// subscribes SetCursorStyle and OnDestroy removes it.
	/// </summary>
	public static Signal<CursorStyle> cursorStyleRequest = new Signal<CursorStyle>();

	/// <summary>
	/// Assigned only at the end of Start, after the mappings are set up; code that reads it before
	/// then sees null.
	/// </summary>
	public static InputManager? Inst { get; private set; }

	/// <summary>
	/// Multiplier derived from a percentage preference; 1 stands for 100 percent and holds until
	/// PreferencesManager reports another value.
	/// </summary>
	public static float ScrollSensitivity { get; private set; } = 1f;


	/// <summary>
	/// Runs the mapping helper's setup steps in a fixed sequence around SetHardcodedKeyMappings,
	/// then subscribes to triggered mappings and only after that publishes Inst.
	/// </summary>
	public override void Start()
	{
		base.Start();
		DepInjector.AddProvider(this);
		cursorStyleRequest.AddListener(SetCursorStyle);
		this._userKeyMappings = new UserKeyMappingHelper(this);
		this._userKeyMappings.Init();
		this._userKeyMappings.SetAllowableUserMappings();
		this._userKeyMappings.SetDefaultUserMappings();
		SetHardcodedKeyMappings();
		this._userKeyMappings.SetUserMappings(new UserKeyMappings());
		this._userKeyMappings.AllowUserMappingsFromPreferences();
		CoreSignals.ControlMappingTriggered.AddListener(OnInputChange);
		Inst = this;
	}

	/// <summary>
	/// Undoes the subscriptions made in Start and NewProviderAvailable; the null-conditional covers
	/// the case where PreferencesManager was never supplied or has been unmapped.
	/// </summary>
	private void OnDestroy()
	{
		this._preferencesManager?.scrollSensitivityChanged.RemoveListener(HandleScrollSensitivityChanged);
		DepInjector.Remove(this);
		CoreSignals.ControlMappingTriggered.RemoveListener(OnInputChange);
		cursorStyleRequest.RemoveListener(SetCursorStyle);
		this._userKeyMappings.Deinit();
	}

	/// <summary>
	/// MapProvider returns true when newProvider is taken as the PreferencesManager; the manager
	/// then listens for changes and applies the current value at once, so ScrollSensitivity does
	/// not wait for the next change.
	/// </summary>
	public void NewProviderAvailable(IProvider newProvider)
	{
		if (DepInjector.MapProvider<PreferencesManager>(newProvider, ref this._preferencesManager))
		{
			this._preferencesManager.scrollSensitivityChanged.AddListener(HandleScrollSensitivityChanged);
			HandleScrollSensitivityChanged(this._preferencesManager.ScrollSensitivity);
		}
	}

	public void NewProviderFullyInstalled(IProvider newProvider)
	{
	}

	/// <summary>
	/// Passes the field by ref so UnmapProvider can clear it when removeProvider is the mapped
	/// PreferencesManager.
	/// </summary>
	public void ProviderRemoved(IProvider removeProvider)
	{
		DepInjector.UnmapProvider(removeProvider, ref this._preferencesManager);
	}

	/// <summary>
	/// Runs the base update first, then records the selection, so
	/// GetSelectedGameUIComponentLastFrame reflects the state after this frame's input.
	/// </summary>
	protected override void LateUpdate()
	{
		base.LateUpdate();
		this._selectedLastFrame = this.GetSelectedGameUIComponent();
	}

	public UserKeyMappingHelper GetUserKeyMappingHelper()
	{
		return this._userKeyMappings;
	}

	/// <summary>
	/// Turns a raw triggered mapping into the control to act on. For Clicked or Submit with a
	/// target UI, the UI's own click mapping wins, and a UI that declares NONE is treated as
	/// Submit. Otherwise the mapping's ID is used if it belongs to this enum, else NONE. Example:
	/// Clicked on a UI whose GetOnClickedMappingID returns Deck gives Deck.
	/// </summary>
	public Controls ResolveTriggeredMappingID(CoreInputControlMapping mapping, IGameUIComponent? triggeredUI)
	{
		Controls controls = Controls.NONE;
		Controls id = (Controls)mapping.GetID();
		if (id == Controls.Clicked || id == Controls.Submit)
		{
			if (triggeredUI != null)
			{
				controls = triggeredUI.GetOnClickedMappingID();
				if (controls == Controls.NONE)
				{
					controls = Controls.Submit;
				}
			}
		}
		// Also reached when triggeredUI is null, so a Clicked or Submit with no target resolves to
		// its own ID.
		if (controls == Controls.NONE && mapping.id.IsEnum<Controls>())
		{
			controls = (Controls)mapping.GetID();
		}
		return controls;
	}

	/// <summary>
	/// Returns null when there is no EventSystem, no first-selected object, or that object lacks an
	/// IGameUIComponent.
	/// </summary>
	public IGameUIComponent GetEventSystemDefaultGameUIComponent()
	{
		EventSystem eventSystem = EventSystem.current;
		if (eventSystem != null && eventSystem.firstSelectedGameObject)
		{
			return eventSystem.firstSelectedGameObject.GetComponent<IGameUIComponent>();
		}
		return null;
	}

	public void DeselectedEventSystemGameObject()
	{
		EventSystem eventSystem = EventSystem.current;
		if (eventSystem != null)
		{
			eventSystem.SetSelectedGameObject(null);
		}
	}

	/// <summary>
	/// With activatableOnly false any selected component is returned; with true, a component whose
	/// CanBeActivated is false yields null.
	/// </summary>
	public IGameUIComponent? GetSelectedGameUIComponent(bool activatableOnly = false)
	{
		EventSystem eventSystem = EventSystem.current;
		if (eventSystem != null)
		{
			GameObject currentSelectedGameObject = eventSystem.currentSelectedGameObject;
			if (currentSelectedGameObject != null)
			{
				IGameUIComponent component = currentSelectedGameObject.GetComponent<IGameUIComponent>();
				if (component != null && (component.CanBeActivated() || !activatableOnly))
				{
					return component;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Returns the current selection only when its component's GameObject lies in scene; if the
	/// component reference is null the comparison is false and null is returned.
	/// </summary>
	public IGameUIComponent? GetSelectedGameUIComponentInScene(Scene scene)
	{
		if (GetSelectedGameUIComponent() is IGameUIComponent gameUIComponent && GameObjectUtil.OrNull(gameUIComponent.component)?.gameObject.scene == scene)
		{
			return gameUIComponent;
		}
		return null;
	}

	/// <summary>
	/// False when nothing is selected, whatever ui is; otherwise compares the selected object with
	/// ui's GameObject, so a null ui also gives false.
	/// </summary>
	public bool IsGameUIComponentSelected(IGameUIComponent? ui)
	{
		GameObject? selectedGameObject = EventSystem.current?.currentSelectedGameObject;
		if (selectedGameObject != null)
		{
			return selectedGameObject == ui?.component?.gameObject;
		}
		return false;
	}

	/// <summary>
	/// Returns false without touching the selection when there is no EventSystem, when gameUI is
	/// null and clearing is not allowed, or when gameUI has no GameObject. Passing null with
	/// allowClearingSelection clears the selection. If the target is already selected, nothing
	/// changes unless reselect forces a fresh deselect and select. True means the selection now
	/// matches the request.
	/// </summary>
	public bool SelectGameUIComponent(IGameUIComponent? gameUI, bool allowClearingSelection = true, bool reselect = false)
	{
		EventSystem eventSystem = EventSystem.current;
		if (eventSystem == null)
		{
			return false;
		}
		if (!allowClearingSelection && gameUI == null)
		{
			return false;
		}
		if (gameUI != null && gameUI.component?.gameObject == null)
		{
			return false;
		}
		// component is non-null here whenever gameUI is, because the previous check already
		// returned for a missing component.
		GameObject gameObject = gameUI?.component.gameObject;
		if (eventSystem.currentSelectedGameObject != gameObject)
		{
			eventSystem.SetSelectedGameObject(gameObject);
		}
		else if (reselect)
		{
			ReselectSelectedUI();
		}
		return true;
	}

	/// <summary>
	/// Selects only while the current input mode uses navigation and the EventSystem is not already
	/// inside a selection change, since EventSystem rejects a nested SetSelectedGameObject; in
	/// other cases it returns false and leaves the selection alone.
	/// </summary>
	public bool SelectGameUIComponentIfNeeded(IGameUIComponent? gameUI, bool allowClearingSelection = true)
	{
		if (currentInputModeUsesNavigation && EventSystem.current != null && !EventSystem.current.alreadySelecting)
		{
			return SelectGameUIComponent(gameUI, allowClearingSelection);
		}
		return false;
	}

	/// <summary>
	/// Clearing then setting the same object makes EventSystem send deselect and select events
	/// again, which setting an already selected object would not do.
	/// </summary>
	public void ReselectSelectedUI()
	{
		EventSystem eventSystem = EventSystem.current;
		if (eventSystem != null)
		{
			GameObject currentSelectedGameObject = eventSystem.currentSelectedGameObject;
			if (currentSelectedGameObject != null)
			{
				eventSystem.SetSelectedGameObject(null);
				eventSystem.SetSelectedGameObject(currentSelectedGameObject);
			}
		}
	}

	public IGameUIComponent? GetSelectedGameUIComponentLastFrame()
	{
		return this._selectedLastFrame;
	}

	/// <summary>
	/// Gamepad mappings under the Default icon set are asked of the gamepad first; any other
	/// mapping, or a miss there, falls back to _controlMapImages with the current icon set.
	/// spriteNameInAtlas is filled only by that fallback.
	/// </summary>
	private bool TryGetSpriteForControlMapping(CoreInputControlMapping mapping, out Sprite sprite, out string spriteNameInAtlas)
	{
		sprite = null;
		spriteNameInAtlas = null;
		GamepadIconSet gamepadIconSet = IGamePad().GetGamepadIconSet();
		if (mapping.deviceID == InputDeviceType.Gamepad && gamepadIconSet == GamepadIconSet.Default && IGamePad().TryGetSpriteForControlMapping(mapping, out sprite))
		{
			return true;
		}
		if (_controlMapImages != null && _controlMapImages.TryGetSpriteForControlMapping(gamepadIconSet, mapping, out sprite, out spriteNameInAtlas))
		{
			return true;
		}
		return false;
	}

	private bool TryGetSpriteForKeyLabel(string label, out Sprite sprite, out string spriteNameInAtlas)
	{
		sprite = null;
		spriteNameInAtlas = null;
		if (_controlMapImages != null && _controlMapImages.TryGetSpriteForKeyLabel(label, out sprite, out spriteNameInAtlas))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Only keyboard mappings get a text label; arrow keys and KeyCode.None return null, so
	/// GetSpriteAndLabelForMapping never looks them up by label.
	/// </summary>
	private string? GetHintLabelForControlMapping(CoreInputControlMapping mapping)
	{
		if (mapping.deviceID == InputDeviceType.Keyboard)
		{
			switch (mapping.keyCode)
			{
			default:
				return mapping.keyCode.GetLocalizedShortDisplayName();
			case KeyCode.None:
			case KeyCode.UpArrow:
			case KeyCode.DownArrow:
			case KeyCode.RightArrow:
			case KeyCode.LeftArrow:
				return null;
			}
		}
		return null;
	}

	/// <summary>
	/// Walks the mappings returned for mappingID, skipping those for other devices. Each matching
	/// mapping first tries a direct sprite, then a sprite for its key label, and the first hit
	/// returns true. On false, label holds whatever the last device-matching mapping produced,
	/// which can be null.
	/// </summary>
	public bool GetSpriteAndLabelForMapping(Controls mappingID, out Sprite sprite, out string spriteNameInAtlas, out string label)
	{
		sprite = null;
		spriteNameInAtlas = null;
		label = null;
		if (controlHintsEnabled && TryGetInputMappingList((MappingID)mappingID, 0, out var inputMappingList))
		{
			for (int i = 0; i < inputMappingList.Count; i++)
			{
				CoreInputControlMapping coreInputControlMapping = inputMappingList[i];
				if (coreInputControlMapping.deviceID == currentInputDeviceMode)
				{
					if (TryGetSpriteForControlMapping(coreInputControlMapping, out sprite, out spriteNameInAtlas))
					{
						return true;
					}
					label = GetHintLabelForControlMapping(coreInputControlMapping);
					if (!label.IsNullOrEmpty() && TryGetSpriteForKeyLabel(label, out sprite, out spriteNameInAtlas))
					{
						return true;
					}
				}
			}
		}
		return false;
	}

	public bool AreControlHintsEnabled()
	{
		return this.controlHintsEnabled;
    }

	/// <summary>
	/// Re-runs OnInputDeviceModeChanged only on a real change; setting the same value does nothing.
	/// </summary>
	public void SetControlHintsEnabled(bool enabled)
	{
		if (controlHintsEnabled != enabled)
		{
			controlHintsEnabled = enabled;
			OnInputDeviceModeChanged();
		}
	}

	/// <summary>
	/// Keyboard and gamepad modes hide the cursor under the DeviceModeInput reason; any other mode
	/// withdraws that reason, and the cursor reappears only if DragInput is not also keeping it
	/// hidden.
	/// </summary>
	public override void OnInputDeviceModeChanged()
	{
		base.OnInputDeviceModeChanged();
		switch (currentInputDeviceMode)
		{
		case InputDeviceType.Keyboard:
		case InputDeviceType.Gamepad:
			SetCursorVisible(isVisible: false, CursorChange.DeviceModeInput);
			break;
		default:
			SetCursorVisible(isVisible: true, CursorChange.DeviceModeInput);
			break;
		}
	}

	/// <summary>
	/// Receives every triggered mapping but reacts only to PointerPress: Pressed or Held gives the
	/// depressed texture, and Released, the third gesture bound to Mouse0, restores the normal one.
	/// </summary>
	private void OnInputChange(CoreInputControlMapping mapping)
	{
		if (mapping.IsID(Controls.PointerPress))
		{
			CursorSubStyle subStyle = ((mapping.gestureID == InputGesture.Pressed || mapping.gestureID == InputGesture.Held) ? CursorSubStyle.Depressed : CursorSubStyle.Default);
			ApplyCursorSubStyle(subStyle);
		}
	}

	/// <summary>
	/// Visibility is counted by reason. Hiding adds the reason once and hides the cursor; showing
	/// removes the reason and shows the cursor only if it was present and none remain. Example:
	/// hide for DragInput and DeviceModeInput, then show for DragInput; DeviceModeInput is still
	/// listed, so the cursor stays hidden.
	/// </summary>
	public void SetCursorVisible(bool isVisible, CursorChange reason)
	{
		if (isVisible)
		{
			if (_cursorVisibilityStatus.Remove(reason) && _cursorVisibilityStatus.Count == 0)
			{
				Cursor.visible = true;
			}
		}
		else if (!_cursorVisibilityStatus.Contains(reason))
		{
			_cursorVisibilityStatus.Add(reason);
			Cursor.visible = false;
		}
	}

	public void ApplyCursorStyle(CursorStyle setStyle)
	{
		SetCursorStyle(setStyle);
	}

	public void RemoveCursorStyle()
	{
		SetCursorStyle(CursorStyle.Default);
	}

	public void ApplyCursorSubStyle(CursorSubStyle subStyle)
	{
		this._currentCursorSubStyle = subStyle;
		RefreshCursorAppearance();
	}

	/// <summary>
	/// Stops at the first matching entry; when none matches, the current style and cursor stay as
	/// they were.
	/// </summary>
	private void SetCursorStyle(CursorStyle setStyle)
	{
		foreach (CursorStyleInfo item in cursorStyleInfo)
		{
			if (item.style == setStyle)
			{
				this._currentCursorStyle = item;
				RefreshCursorAppearance();
				break;
			}
		}
	}

	/// <summary>
	/// Both textures use the top-left corner as hotspot and Auto cursor mode.
	/// </summary>
	private void RefreshCursorAppearance()
	{
		if (this._currentCursorStyle != null)
		{
			if (this._currentCursorSubStyle == CursorSubStyle.Depressed && this._currentCursorStyle.textureDepressed != null)
			{
				Cursor.SetCursor(this._currentCursorStyle.textureDepressed, Vector2.zero, CursorMode.Auto);
			}
			else
			{
				Cursor.SetCursor(this._currentCursorStyle.texture, Vector2.zero, CursorMode.Auto);
			}
		}
	}

	/// <summary>
	/// The preference is a percentage clamped to at least 1, so 0 or negative values become 0.01
	/// rather than stopping scrolling; 150 gives 1.5. The signal is dispatched only when the value
	/// differs beyond Mathf.Approximately, so repeating the same preference is silent.
	/// </summary>
	private void HandleScrollSensitivityChanged(int scrollSensitivityPref)
	{
		scrollSensitivityPref = Math.Max(1, scrollSensitivityPref);
		float num = scrollSensitivityPref / 100f;
		if (!Mathf.Approximately(num, ScrollSensitivity))
		{
			ScrollSensitivity = num;
			CoreSignals.ScrollSensitivityChanged.Dispatch();
		}
	}

	/// <summary>
	/// True only for Left through Down, values 15 to 18; Close (13) and Submit (19) fall outside,
	/// so any new directional control must sit inside this range.
	/// </summary>
	public static bool IsDirectional(Controls control)
	{
		if (control >= Controls.Left && control <= Controls.Down)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// With desiredTriggerType NONE any component under screenPos is returned; otherwise the
	/// component must report that trigger as its click mapping, or the result is null.
	/// </summary>
	public static IGameUIComponent? GetGameUIComponentAtPosition(Vector2 screenPos, Controls desiredTriggerType = Controls.NONE)
	{
		if (GetUIComponentAtScreenPos<IGameUIComponent>(screenPos) is IGameUIComponent result && (desiredTriggerType == Controls.NONE || result.IsOnClickedMappingID(desiredTriggerType)))
		{
			return result;
		}
		return null;
	}

	/// <summary>
	/// Casts a 3D physics ray from inputCamera through pos and takes the first hit; the component
	/// is sought in the hit object and its children before its parents. No hit, or a hit without
	/// the component, returns null.
	/// </summary>
	public static T? GetGameComponentAtScreenPos<T>(Vector2 pos, Camera inputCamera) where T : Component
	{
		if (Physics.Raycast(inputCamera.ScreenPointToRay(pos), out RaycastHit hit))
		{
			T result = hit.transform.gameObject.GetComponentInChildren<T>();
			if (result != null)
			{
				return result;
			}
			result = hit.transform.gameObject.GetComponentInParent<T>();
			if (result != null)
			{
				return result;
			}
		}
		return default(T);
	}

	/// <summary>
	/// Binds fixed inputs per control; one button can serve several controls, such as Action2 for
	/// Close, Cancel and SkipDialogue, and one control can have several sources, such as Left from
	/// both the stick and the D-pad.
	/// </summary>
	private void SetHardcodedKeyMappings()
	{
		AddGamepadButtonMapping(Controls.Submit, GamepadButton.Action1, InputGesture.Held);
		AddGamepadButtonMapping(Controls.Close, GamepadButton.Action2, InputGesture.Pressed);
		AddGamepadButtonMapping(Controls.Cancel, GamepadButton.Action2, InputGesture.Pressed);
		AddGamepadButtonMapping(Controls.ContextAction, GamepadButton.Action3, InputGesture.Pressed);
		AddGamepadButtonMapping(Controls.AccessHud, GamepadButton.Action4, InputGesture.Pressed);
		AddGamepadButtonMapping(Controls.Settings, GamepadButton.Start, InputGesture.Pressed);
		AddGamepadButtonMapping(Controls.Deck, GamepadButton.Back, InputGesture.Pressed);
		AddGamepadButtonMapping(Controls.Cheat, GamepadButton.CheatCombo, InputGesture.Pressed);
		// The bumpers also drive TabLeft and TabRight below.
		AddGamepadButtonMapping(Controls.GameSpeedToggle, GamepadButton.LeftBumper, InputGesture.Pressed);
		AddGamepadButtonMapping(Controls.Minimap, GamepadButton.RightBumper, InputGesture.Pressed);
		AddGamepadButtonMapping(Controls.DragonsHoard, GamepadButton.RightStickButton, InputGesture.Pressed);
		AddGamepadButtonMapping(Controls.TabLeft, GamepadButton.LeftBumper, InputGesture.Pressed, InputFilter.None, doesRepeat: false);
		AddGamepadButtonMapping(Controls.TabRight, GamepadButton.RightBumper, InputGesture.Pressed, InputFilter.None, doesRepeat: false);
		AddGamepadAxisMapping(Controls.ShowCardPreview, GamepadAxis.RightTrigger, InputGesture.Pressed);
		AddGamepadAxisMapping(Controls.NextPage, GamepadAxis.RightTrigger, InputGesture.Pressed);
		AddGamepadAxisMapping(Controls.PreviousPage, GamepadAxis.LeftTrigger, InputGesture.Pressed);
		AddGamepadAxisMapping(Controls.ScrollUp, GamepadAxis.RightStickY, InputGesture.Pressed, InputFilter.PositiveAxis, doesRepeat: false);
		AddGamepadAxisMapping(Controls.ScrollDown, GamepadAxis.RightStickY, InputGesture.Pressed, InputFilter.NegativeAxis, doesRepeat: false);
		AddGamepadAxisMapping(Controls.ScrollLeft, GamepadAxis.RightStickX, InputGesture.Pressed, InputFilter.NegativeAxis, doesRepeat: false);
		AddGamepadAxisMapping(Controls.ScrollRight, GamepadAxis.RightStickX, InputGesture.Pressed, InputFilter.PositiveAxis, doesRepeat: false);
		AddGamepadAxisMapping(Controls.Left, GamepadAxis.LeftStickX, InputGesture.Pressed, InputFilter.NegativeAxis, doesRepeat: true);
		AddGamepadAxisMapping(Controls.Right, GamepadAxis.LeftStickX, InputGesture.Pressed, InputFilter.PositiveAxis, doesRepeat: true);
		AddGamepadAxisMapping(Controls.Up, GamepadAxis.LeftStickY, InputGesture.Pressed, InputFilter.PositiveAxis, doesRepeat: true);
		AddGamepadAxisMapping(Controls.Down, GamepadAxis.LeftStickY, InputGesture.Pressed, InputFilter.NegativeAxis, doesRepeat: true);
		AddGamepadButtonMapping(Controls.Left, GamepadButton.DpadLeft, InputGesture.Pressed, InputFilter.None, doesRepeat: true);
		AddGamepadButtonMapping(Controls.Right, GamepadButton.DpadRight, InputGesture.Pressed, InputFilter.None, doesRepeat: true);
		AddGamepadButtonMapping(Controls.Up, GamepadButton.DpadUp, InputGesture.Pressed, InputFilter.None, doesRepeat: true);
		AddGamepadButtonMapping(Controls.Down, GamepadButton.DpadDown, InputGesture.Pressed, InputFilter.None, doesRepeat: true);
		// Mouse0 is bound for Pressed, Released and Held so OnInputChange sees both the press and
		// the release and can switch the cursor texture back.
		AddButtonMapping(Controls.PointerPress, KeyCode.Mouse0, InputGesture.Pressed);
		AddButtonMapping(Controls.PointerPress, KeyCode.Mouse0, InputGesture.Released);
		AddButtonMapping(Controls.PointerPress, KeyCode.Mouse0, InputGesture.Held);
		AddButtonMapping(Controls.Clicked, KeyCode.Mouse0, InputGesture.Tap);
		AddTouchMapping(Controls.Clicked, InputGesture.Tap);
		AddButtonMapping(Controls.DoubleClicked, KeyCode.Mouse0, InputGesture.DoubleTap);
		AddTouchMapping(Controls.DoubleClicked, InputGesture.DoubleTap);
		AddMouseAxisMapping(Controls.ScrollWheel, MouseAxis.MouseWheel, InputGesture.Moved);
		// SafeZoneIncr and SafeZoneDecr are bound for both Pressed and Released, so both edges of
		// the stick or D-pad input trigger them.
		AddGamepadAxisMapping(Controls.SafeZoneIncr, GamepadAxis.LeftStickY, InputGesture.Pressed, InputFilter.PositiveAxis);
		AddGamepadAxisMapping(Controls.SafeZoneIncr, GamepadAxis.LeftStickY, InputGesture.Released, InputFilter.PositiveAxis);
		AddGamepadAxisMapping(Controls.SafeZoneDecr, GamepadAxis.LeftStickY, InputGesture.Pressed, InputFilter.NegativeAxis);
		AddGamepadAxisMapping(Controls.SafeZoneDecr, GamepadAxis.LeftStickY, InputGesture.Released, InputFilter.NegativeAxis);
		AddGamepadButtonMapping(Controls.SafeZoneIncr, GamepadButton.DpadUp, InputGesture.Pressed);
		AddGamepadButtonMapping(Controls.SafeZoneIncr, GamepadButton.DpadUp, InputGesture.Released);
		AddGamepadButtonMapping(Controls.SafeZoneDecr, GamepadButton.DpadDown, InputGesture.Pressed);
		AddGamepadButtonMapping(Controls.SafeZoneDecr, GamepadButton.DpadDown, InputGesture.Released);
		AddGamepadButtonMapping(Controls.AdvanceDialogue, GamepadButton.Action1, InputGesture.Pressed);
		AddGamepadButtonMapping(Controls.SkipDialogue, GamepadButton.Action2, InputGesture.Pressed);
		AddButtonMapping(Controls.TabLeft, KeyCode.LeftBracket, InputGesture.Pressed, InputFilter.None, doesRepeat: false);
		AddButtonMapping(Controls.TabRight, KeyCode.RightBracket, InputGesture.Pressed, InputFilter.None, doesRepeat: false);
		// Arrow keys, Return and Escape register under string IDs rather than Controls values.
		AddButtonMapping("Horizontal", KeyCode.LeftArrow, InputGesture.Held, InputFilter.NegativeAxis, doesRepeat: true);
		AddButtonMapping("Horizontal", KeyCode.RightArrow, InputGesture.Held, InputFilter.PositiveAxis, doesRepeat: true);
		AddButtonMapping("Vertical", KeyCode.UpArrow, InputGesture.Held, InputFilter.PositiveAxis, doesRepeat: true);
		AddButtonMapping("Vertical", KeyCode.DownArrow, InputGesture.Held, InputFilter.NegativeAxis, doesRepeat: true);
		AddButtonMapping("Submit", KeyCode.Return, InputGesture.Held);
		AddButtonMapping("Cancel", KeyCode.Escape, InputGesture.Pressed);
		// Declares Escape as a replacement group over Settings and Cancel, and Close as one over
		// Close and Cancel; Cancel belongs to both groups.
		AddMappingReplacementGroup(Controls.Escape, new HashSet<MappingID>
		{
			Controls.Settings,
			Controls.Cancel
		});
		AddMappingReplacementGroup(Controls.Close, new HashSet<MappingID>
		{
			Controls.Close,
			Controls.Cancel
		});
		AddGamepadAxisMapping(Controls.SecondaryTooltips, GamepadAxis.LeftTrigger, InputGesture.Pressed);
		AddGamepadAxisMapping(Controls.SecondaryTooltips, GamepadAxis.LeftTrigger, InputGesture.Released);
	}

	/// <summary>
	/// Does nothing for a null root. A caller that already built a SelectablesCollection can pass
	/// it to skip rebuilding; otherwise a new one is made from root on each call.
	/// </summary>
	public static void ToggleSelectableNavigation(Transform root, bool navigatable, SelectablesCollection? selectables = null)
	{
		if (root != null)
		{
			selectables = selectables ?? new SelectablesCollection(root);
			foreach (IGameUISelectableCommon selectable in selectables.Selectables)
			{
				selectable.ToggleNavigation(navigatable);
			}
		}
	}
}
