using DG.Tweening;
using LansaLix;
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// This works with the InputManager and PreferencesManager (Client/Provider) systems to manage reading and
/// writing user mappings, while filtering down to core mappings and allowable ones
/// </summary>
public class UserKeyMappingHelper : IClient
{
	private InputManager _inputManager;
	private PreferencesManager _preferencesManager; // NOTE: Can't just Require<> here as we can't use it until it's created

	// State
	private Dictionary<string, KeyDef> _keyDefCache = new Dictionary<string, KeyDef>();
	private List<MappingDef> _allowableUserMappings = new List<MappingDef>();
	private UserKeyMappings _defaultUserMappings = new UserKeyMappings(); // Order doesn't matter here
	private List<CurrentUserKeyMapping> _currentUserMappings = new List<CurrentUserKeyMapping>();
	private bool _allowFromPreferences;


	/// <summary>
	/// Provides the currently allowable user mappings that can be made by the game. The default mappings
	/// must match names in this
	/// </summary>
	public void SetAllowableUserMappings()
	{
		// Clearing first lets this be called again without duplicating entries; the default
		// mappings look controls up in this list, so it must be filled before
		// SetDefaultUserMappings runs.
		_allowableUserMappings.Clear();

		// Game Controls
		AddAllowableUserMapping(InputManager.Controls.Submit, InputGesture.Held);
		AddAllowableUserMapping(InputManager.Controls.Close, InputGesture.Pressed);
		AddAllowableUserMapping(InputManager.Controls.Cancel, InputGesture.Pressed);
		AddAllowableUserMapping(InputManager.Controls.Settings, InputGesture.Pressed);
		AddAllowableUserMapping(InputManager.Controls.Left,	InputGesture.Pressed, isDirectional	: true, doesRepeat : true);
		AddAllowableUserMapping(InputManager.Controls.Right, InputGesture.Pressed, isDirectional : true, doesRepeat : true);
		AddAllowableUserMapping(InputManager.Controls.Up, InputGesture.Pressed, isDirectional : true, doesRepeat : true);
		AddAllowableUserMapping(InputManager.Controls.Down, InputGesture.Pressed, isDirectional : true, doesRepeat : true);
		AddAllowableUserMapping(InputManager.Controls.Deselect, InputGesture.Pressed);
		AddAllowableUserMapping(InputManager.Controls.ScrollUp, InputGesture.Pressed, false, doesRepeat : true);
		AddAllowableUserMapping(InputManager.Controls.ScrollDown, InputGesture.Pressed, false, doesRepeat : true);
		AddAllowableUserMapping(InputManager.Controls.ScrollLeft, InputGesture.Pressed, false, doesRepeat : true);
		AddAllowableUserMapping(InputManager.Controls.ScrollRight, InputGesture.Pressed, false, doesRepeat : true);
		AddAllowableUserMapping(InputManager.Controls.Home, InputGesture.Pressed);
		AddAllowableUserMapping(InputManager.Controls.End, InputGesture.Pressed);
		AddAllowableUserMapping(InputManager.Controls.Deck, InputGesture.Pressed);
		AddAllowableUserMapping(InputManager.Controls.DrawPile, InputGesture.Pressed);
		AddAllowableUserMapping(InputManager.Controls.ExhaustPile, InputGesture.Pressed);
 AddAllowableUserMapping( InputManager.Controls.DiscardPile,			InputGesture.Pressed );
 AddAllowableUserMapping( InputManager.Controls.Minimap,				InputGesture.Pressed );
 AddAllowableUserMapping(InputManager.Controls.ContextAction,		InputGesture.Pressed);
 AddAllowableUserMapping(InputManager.Controls.AccessHud,			InputGesture.Pressed);
 AddAllowableUserMapping(InputManager.Controls.ShowCardPreview,		InputGesture.Pressed);
 AddAllowableUserMapping( InputManager.Controls.Card01,				InputGesture.Pressed );
 AddAllowableUserMapping( InputManager.Controls.Card02,				InputGesture.Pressed );
 AddAllowableUserMapping( InputManager.Controls.Card03,				InputGesture.Pressed );
 AddAllowableUserMapping( InputManager.Controls.Card04,				InputGesture.Pressed );
 AddAllowableUserMapping( InputManager.Controls.Card05,				InputGesture.Pressed );
 AddAllowableUserMapping( InputManager.Controls.Card06,				InputGesture.Pressed );
 AddAllowableUserMapping( InputManager.Controls.Card07,				InputGesture.Pressed );
 AddAllowableUserMapping( InputManager.Controls.Card08,				InputGesture.Pressed );
 AddAllowableUserMapping( InputManager.Controls.Card09,				InputGesture.Pressed );
 AddAllowableUserMapping( InputManager.Controls.Card10,				InputGesture.Pressed );
 // Sending both Pressed and Released lets a listener treat this key as held-while-down.
 AddAllowableUserMapping( InputManager.Controls.LudacrisMode,		new InputGesture[] { InputGesture.Pressed, InputGesture.Released } );
 AddAllowableUserMapping( InputManager.Controls.GameSpeedToggle,		InputGesture.Pressed );
 AddAllowableUserMapping(InputManager.Controls.Feedback,				InputGesture.Pressed);
#if LANSALIX_CHEATS_ALLOWED
 AddAllowableUserMapping(InputManager.Controls.Cheat,					InputGesture.Pressed);
#endif
 AddAllowableUserMapping(InputManager.Controls.Mute,					InputGesture.Pressed);
 AddAllowableUserMapping(InputManager.Controls.AdvanceDialogue,		InputGesture.Pressed);					// If you need InputGesture.Held or Released available, see the Submit mapping above!
 AddAllowableUserMapping(InputManager.Controls.SkipDialogue,			InputGesture.Pressed);
 AddAllowableUserMapping(InputManager.Controls.SecondaryTooltips,	new InputGesture[]{ InputGesture.Pressed, InputGesture.Released});
 // Held plus Released: the control reacts while the key stays down and again when it is let go.
 AddAllowableUserMapping(InputManager.Controls.Undo,				new InputGesture[]{ InputGesture.Held, InputGesture.Released});
 AddAllowableUserMapping(InputManager.Controls.DragonsHoard,			InputGesture.Pressed);
 AddAllowableUserMapping(InputManager.Controls.PreviousPage,			InputGesture.Pressed);
 AddAllowableUserMapping(InputManager.Controls.NextPage,				InputGesture.Pressed);
	}

	/// <summary>
	/// Provides the default user mappings that can be made by the game if none are available from the preferences.
	/// Mappings for controls that are not allowable are ignored
	/// </summary>
	public void SetDefaultUserMappings()
	{
		// NOTE: This is not efficient to clear and have the code reapply, but the alternative is having to have this not be dependency managed which seems worse
		_defaultUserMappings.keyMappings.Clear();

		// Game Controls
		AddDefaultUserMapping(InputManager.Controls.Submit, KeyCode.E, KeyCode.Return);			// XBox Input.Submit
		// Mouse1 is also the default for ShowCardPreview and LudacrisMode; one key may drive
		// several controls, and each gets its own core mappings.
		AddDefaultUserMapping(InputManager.Controls.Deselect, KeyCode.Mouse1);					// Right click
		AddDefaultUserMapping(InputManager.Controls.ShowCardPreview, KeyCode.Mouse1, KeyCode.L);
		AddDefaultUserMapping(InputManager.Controls.Close, KeyCode.Q, KeyCode.Backspace);		// XBox Input.Secondary1
		AddDefaultUserMapping(InputManager.Controls.Cancel, KeyCode.Escape);					// XBox Input.Secondary2
		// Escape is shared with Cancel, so one press sends both controls.
		AddDefaultUserMapping(InputManager.Controls.Settings, KeyCode.Escape);					// XBox Input.Menu
		AddDefaultUserMapping(InputManager.Controls.Left, KeyCode.LeftArrow, KeyCode.A);		// XBox Input.Left
		AddDefaultUserMapping(InputManager.Controls.Right, KeyCode.RightArrow, KeyCode.D);		// XBox Input.Right
		AddDefaultUserMapping(InputManager.Controls.Up, KeyCode.UpArrow, KeyCode.W);			// XBox Input.Up
		AddDefaultUserMapping(InputManager.Controls.Down, KeyCode.DownArrow, KeyCode.S);		// XBox Input.Down
		AddDefaultUserMapping(InputManager.Controls.ScrollUp, KeyCode.PageUp);					// XBox Input.PageUp
		AddDefaultUserMapping(InputManager.Controls.ScrollDown, KeyCode.PageDown);				// XBox Input.PageDown
		AddDefaultUserMapping(InputManager.Controls.ScrollLeft, KeyCode.PageUp);				// XBox Input.PageUp
		AddDefaultUserMapping(InputManager.Controls.ScrollRight, KeyCode.PageDown);				// XBox Input.PageDown
		AddDefaultUserMapping(InputManager.Controls.Home, KeyCode.Home);
		AddDefaultUserMapping(InputManager.Controls.End, KeyCode.End);
		AddDefaultUserMapping(InputManager.Controls.Deck, KeyCode.Z);							// XBox Input.Secondary3
		AddDefaultUserMapping(InputManager.Controls.DrawPile, KeyCode.X);						// XBox Input.Primary1
		AddDefaultUserMapping(InputManager.Controls.ExhaustPile, KeyCode.V);					// XBox Input.Primary2
		// EatenPile is not in the allowable list, so AddDefaultUserMapping drops this entry.
		AddDefaultUserMapping( InputManager.Controls.EatenPile,				KeyCode.B ); // XBox Input.Primary3
		AddDefaultUserMapping( InputManager.Controls.DiscardPile,			  KeyCode.C );                  // XBox Input.PrimaryStickPress
		AddDefaultUserMapping(InputManager.Controls.Minimap, KeyCode.M);
		AddDefaultUserMapping(InputManager.Controls.ContextAction, KeyCode.F);					// XBox Input.Secondary4
		AddDefaultUserMapping(InputManager.Controls.AccessHud, KeyCode.Tab);					// XBox Input.Back
		AddDefaultUserMapping(InputManager.Controls.Card01, KeyCode.Alpha1);
		AddDefaultUserMapping(InputManager.Controls.Card02, KeyCode.Alpha2);
		AddDefaultUserMapping(InputManager.Controls.Card03, KeyCode.Alpha3);
		AddDefaultUserMapping(InputManager.Controls.Card04, KeyCode.Alpha4);
		AddDefaultUserMapping(InputManager.Controls.Card05, KeyCode.Alpha5);
		AddDefaultUserMapping(InputManager.Controls.Card06, KeyCode.Alpha6);
		AddDefaultUserMapping(InputManager.Controls.Card07, KeyCode.Alpha7);
		AddDefaultUserMapping(InputManager.Controls.Card08, KeyCode.Alpha8);
		AddDefaultUserMapping(InputManager.Controls.Card09, KeyCode.Alpha9);
		AddDefaultUserMapping(InputManager.Controls.Card10, KeyCode.Alpha0);
		AddDefaultUserMapping(InputManager.Controls.LudacrisMode, KeyCode.Mouse1);
		AddDefaultUserMapping(InputManager.Controls.GameSpeedToggle, KeyCode.N);
		AddDefaultUserMapping(InputManager.Controls.Feedback, KeyCode.F8);
		AddDefaultUserMapping(InputManager.Controls.Cheat, KeyCode.F4);
		AddDefaultUserMapping(InputManager.Controls.AdvanceDialogue, KeyCode.Space, KeyCode.Return);	
		AddDefaultUserMapping(InputManager.Controls.SecondaryTooltips, KeyCode.LeftAlt, KeyCode.RightAlt);
		AddDefaultUserMapping(InputManager.Controls.Undo, KeyCode.U);
		AddDefaultUserMapping( InputManager.Controls.DragonsHoard,	KeyCode.H );
		AddDefaultUserMapping( InputManager.Controls.PreviousPage,	KeyCode.O );
		AddDefaultUserMapping( InputManager.Controls.NextPage,		KeyCode.P );
	}


	//
	// Clients
	//

	public UserKeyMappingHelper( InputManager inputManager )
	{
		_inputManager = inputManager;
	}

	public void Init()
	{
		DepInjector.AddClient( this );
	}

	public void Deinit()
	{
		_preferencesManager?.keyMappingsChanged.RemoveListener(HandleKeyMappingsChanged);

		DepInjector.Remove<UserKeyMappingHelper>( this );
	}

	public void NewProviderAvailable( IProvider newProvider )
	{
		// MapProvider returns true only when the provider matches, so the listener is added once
		// and the current preferences are applied right away.
		if ( DepInjector.MapProvider( newProvider, ref _preferencesManager ) )
		{
			_preferencesManager.keyMappingsChanged.AddListener(HandleKeyMappingsChanged);
			HandleKeyMappingsChanged( _preferencesManager.KeyMappings );
		}
	}

	public void ProviderRemoved( IProvider removeProvider )
	{
		// The keyMappingsChanged listener is not removed here; only Deinit removes it.
		DepInjector.UnmapProvider( removeProvider, ref _preferencesManager );
	}

	public void NewProviderFullyInstalled( IProvider newProvider )
	{
	}


	//
	// Specialization
	//

	public void AllowUserMappingsFromPreferences()
	{
		// Until this flag is set, preference changes are ignored and SetUserMappings must be
		// called directly.
		_allowFromPreferences = true;
		if ( _preferencesManager != null )
		{
			HandleKeyMappingsChanged( _preferencesManager.KeyMappings );
		}
	}

	public List<MappingDef> GetAllowableUserMappings()
	{
		return _allowableUserMappings;
	}

	public MappingDef GetMappingDef( string mappingDefName )
	{
		foreach ( var def in _allowableUserMappings )
		{
			if ( def.name == mappingDefName )
			{
				return def;
			}
		}
		return null;
	}

	public KeyDef GetKeyDef( string keyDefName )
	{
		if ( keyDefName == null )
			return null;
		
		// An unparsable name leaves key as KeyCode.None, so the overload below returns null rather
		// than throwing.
		Enum.TryParse( keyDefName, out KeyCode key );
		return GetKeyDef( key );
	}

	public KeyDef GetKeyDef( KeyCode keyCode )
	{
		if ( keyCode == KeyCode.None )
			return null;
		KeyDef keyDef;
		// The cache is keyed by KeyCode.ToString(), which matches KeyDef.name, so every key has a
		// single shared KeyDef.
		if ( _keyDefCache.TryGetValue( keyCode.ToString(), out keyDef ) )
		{
			return keyDef;
		}
		keyDef = new KeyDef( keyCode );
		_keyDefCache.Add( keyDef.name, keyDef );
		return keyDef;
	}

	public UserKeyMapping GetDefaultUserMapping( MappingDef mappingDef )
	{
		var def = _defaultUserMappings.keyMappings.Find( m => m.mappingDefName == mappingDef.name );
		if ( def != null )
		{
			// A copy is returned so callers cannot change the stored defaults; a control with no
			// default gets an empty mapping with no keys.
			return def.Copy();
		}
		return new UserKeyMapping( mappingDef.name );
	}

	public List<KeyDef> GetKeysMappedToControl( InputManager.Controls control )
	{
		var mappingDef = GetUserMappingDef( control );
		if ( mappingDef == null )
		{
			return new List<KeyDef>(0);
		}
		return GetKeysMappedToControl( mappingDef.name );
	}
	public List<KeyDef> GetKeysMappedToControl( string mappingDefName )
	{
		var userKeyMapping = _currentUserMappings.Find( m => m.mappingDefName == mappingDefName );
		if ( userKeyMapping == null )
		{
			return new List<KeyDef>(0);
		}
		var retValue = new List<KeyDef>( userKeyMapping.keyDefNames.Count );
		foreach (var keyDefName in userKeyMapping.keyDefNames)
		{
			var keyDef = GetKeyDef( keyDefName );
			if ( keyDef != null )
				retValue.Add( keyDef );
		}
		return retValue;
	}

	//
	// AllowableUserMapping
	//

	// Flexible usage of input gestures
	private void AddAllowableUserMapping( InputManager.Controls control, InputGesture[] gesturesToSend, bool isDirectional = false, bool doesRepeat = false )
	{
		var cic = new MappingDef( control, gesturesToSend, isDirectional, doesRepeat );
		_allowableUserMappings.Add( cic );
	}

	// Convenient access for those wanting to define a single gesture to send
	private void AddAllowableUserMapping( InputManager.Controls control, InputGesture gestureToSend, bool isDirectional = false, bool doesRepeat = false )
	{
		var cic = new MappingDef( control, new InputGesture[] { gestureToSend }, isDirectional, doesRepeat );
		_allowableUserMappings.Add( cic );
	}


	//
	// DefaultUserMapping
	//

	private void AddDefaultUserMapping( InputManager.Controls control, params KeyCode[] keyCodes )
	{
		// Controls missing from the allowable list are skipped silently, so
		// SetAllowableUserMappings must run first.
		var allowableUserMapping = GetUserMappingDef( control );
		if ( allowableUserMapping != null )
		{
			var concreteMapping = new UserKeyMapping( allowableUserMapping.name );
			foreach ( var code in keyCodes )
			{
				var keyDef = GetKeyDef( code );
				if ( keyDef != null )
				{
					concreteMapping.AddKey( keyDef );
				}
			}
			_defaultUserMappings.keyMappings.Add( concreteMapping );
		}
	}


	//
	// Lookup Helper
	//

	private MappingDef GetUserMappingDef( InputManager.Controls control )
	{
		foreach ( var inputControl in _allowableUserMappings )
		{
			if ( inputControl.control == control )
			{
				return inputControl;
			}
		}
		return null;
	}


	//
	// Preferences Management
	//

	private void HandleKeyMappingsChanged( UserKeyMappings newUserMappings )
	{
		if ( _allowFromPreferences )
		{
			SetUserMappings( newUserMappings );
		}
	}

	/// <summary>
	/// Rebuilds the current mappings from the allowable list: for each control it uses the
	/// preference entry, then the default, then the previous mapping. Keys kept from the previous
	/// mapping reuse their input bindings; new keys get fresh bindings; dropped keys have theirs
	/// removed. Controls not in the allowable list are never bound.
	/// </summary>
	public void SetUserMappings( UserKeyMappings newUserMappings )
	{
		var oldUserMappings = _currentUserMappings;
		_currentUserMappings = new List<CurrentUserKeyMapping>();
		foreach ( var mappingDef in _allowableUserMappings )
		{
			var newMapping = newUserMappings.keyMappings.Find( m => m.mappingDefName == mappingDef.name );
			var defaultMapping = _defaultUserMappings.keyMappings.Find( m => m.mappingDefName == mappingDef.name );
			var oldMapping = oldUserMappings.Find( m => m.mappingDefName == mappingDef.name );

			if ( newMapping == null )
			{
				newMapping = defaultMapping;
			}

			if ( newMapping == null )
			{
				// none defined - look to the old
				if ( oldMapping != null )
				{
					// The old entry is moved across whole, bindings included, so it is neither
					// rebuilt nor unbound.
					oldUserMappings.Remove( oldMapping );
					_currentUserMappings.Add( oldMapping );
				}
				continue;
			}
			var currentPrefMapping = new CurrentUserKeyMapping( mappingDef.name );
			_currentUserMappings.Add( currentPrefMapping );

			// Apply pref keys to the core mapping helper
			foreach ( var keyDefName in newMapping.keyDefNames )
			{
				var keyDef = GetKeyDef( keyDefName );
				if ( keyDef != null )
				{
					if ( oldMapping != null &&
						 oldMapping.HasKey( keyDefName ) )
					{
						// reused
						currentPrefMapping.AddKey( keyDef, oldMapping.GetCoreMappings( keyDefName ) );
						// Removing the reused key from the old mapping keeps the cleanup loop
						// below from unbinding it.
						oldMapping.RemoveKey( keyDefName );
					}
					else
					{
						AddUserMapping( currentPrefMapping, keyDef, mappingDef );
					}
				}
			}

			// Remove any we didn't reuse
			if ( oldMapping != null )
			{
				// RemoveUserMapping removes the key from keyDefNames, so the list shrinks each
				// pass and the loop ends.
				while ( oldMapping.keyDefNames.Count > 0 )
				{
					RemoveUserMapping( oldMapping, oldMapping.keyDefNames[0] );
				}
			}
		}
	}

	// The flip side of this is the core mapping, for ensuring we only apply allowed mappings
	private void AddUserMapping( CurrentUserKeyMapping prefMapping, KeyDef keyDef, MappingDef mappingDef )
	{
		// One core binding per gesture; for example, Undo gets two, one for Held and one for
		// Released. Null results from AddButtonMapping are left out.
		var coreMappings = new List<CoreInputControlMapping>( mappingDef.gesturesToSend.Length );
		foreach ( var gesture in mappingDef.gesturesToSend )
		{
			var coreMapping = _inputManager.AddButtonMapping((MappingID)mappingDef.control, keyDef.keyCode, gesture, InputFilter.None,
				mappingDef.isDirectional, mappingDef.doesRepeat );
			if ( coreMapping != null )
				coreMappings.Add( coreMapping );
		}

		// Track the association now
		prefMapping.AddKey( keyDef, coreMappings );
	}

	private void RemoveUserMapping( CurrentUserKeyMapping prefMapping, string keyDefName )
	{
		var bindings = prefMapping.GetCoreMappings( keyDefName );
		foreach ( var binding in bindings )
		{
			_inputManager.RemoveMapping( binding );
		}
		prefMapping.RemoveKey( keyDefName );
	}


	//
	// Inner Classes
	//

	private static readonly string _mappingDefDisplayNameLocalizationPrefix = "ScreenKeyMapping_Control_";

	public sealed class KeyDef
	{
		public readonly string name;
		public readonly KeyCode keyCode;

		public KeyDef( KeyCode code )
		{
			name = code.ToString();
			keyCode = code;
		}

		public string GetDisplayName()
		{
			return keyCode.GetLocalizedDisplayName();
		}
	}

	public sealed class MappingDef
	{
		public readonly string name;
		public readonly InputManager.Controls control;
		public readonly InputGesture[] gesturesToSend;
		public readonly bool isDirectional;
		public readonly bool doesRepeat;

		private string displayNameLocKey;

		public MappingDef( InputManager.Controls control, InputGesture[] gesturesToSend, bool isDirectional = false, bool doesRepeat = false )
		{
			this.name = control.ToString();
			this.control = control;
			this.gesturesToSend = gesturesToSend;
			this.isDirectional = isDirectional;
			this.doesRepeat = doesRepeat;
			// Gives keys such as "ScreenKeyMapping_Control_Submit", built from the prefix and the
			// control name.
			this.displayNameLocKey = _mappingDefDisplayNameLocalizationPrefix + control.ToString();
		}

		public string GetDisplayName()
		{
			return displayNameLocKey.Localize();
		}
	}
}
