/*
 * Shows hover tooltips for a character standing on a spawn point and places them on screen next to
 * that character. Pointer input, a shared static signal and camera-motion callbacks all end up in
 * SetCharacter, which rebuilds the tooltip list and turns it on only when ShouldEnableTooltips
 * allows. The phase, camera-motion, kill-cam and nav-toggle flags are kept up to date by listeners
 * that are attached in NewProviderAvailable as each manager arrives. Placement projects the
 * character's anchor from the game camera into screen space, then back through the canvas camera.
 */
using System.Collections.Generic;
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

public sealed class CharacterTooltipContainer : TooltipContainer
{
	[Header("Character Tooltips")]
	[SerializeField] private CameraControls gameCamera;
	/// <summary>
	/// Replaces the anchor's z before it is projected, so every tooltip is placed at one fixed
	/// depth.
	/// </summary>
	[SerializeField] private float tooltipZPos;
	/// <summary>
	/// Used in place of the character's own anchor offset when the character is an outer train
	/// boss, and multiplied by the canvas scale factor.
	/// </summary>
	[SerializeField] private Vector3 outerBossTooltipOffset;
	
	/// <summary>
	/// A static signal shared by every instance. Dispatching a null character hides the tooltips.
	/// </summary>
	public static Signal<CharacterState> CharacterTooltipSignal = new Signal<CharacterState>();

	private StatusEffectManager _statusEffectManager;
	private CombatManager _combatManager;
	private RelicManager _relicManager;

	private RoomUI _roomUI;
	private Canvas _parentCanvas;

	private HandUI _handUI;

	/// <summary>
	/// The character whose tooltips are shown. EnableTooltips reads it to position them, and
	/// DisableTooltips clears it.
	/// </summary>
	private CharacterState _cachedCharacterState;
	private bool _cameraInMotion;
	private bool _killCamEnabled;

	private InputManager inputManager;
	private CombatManager.Phase _currentPhase;
	private bool _navTooltipsEnabled;

	/// <summary>
	/// Relayout is run explicitly in EnableTooltips, after the container has been moved next to the
	/// character.
	/// </summary>
	protected override bool containerSuppressAutomaticRelayout => true;
	
	private void Start()
	{
		base.Start();
		_parentCanvas = GetComponentInParent<Canvas>();

		CharacterTooltipSignal.AddListener(HandleCharacterTooltipSignal);
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();

		_combatManager?.combatPhaseSignal.RemoveListener(HandleCombatPhaseSignal);

		_combatManager?.killCamEnabledSignal.RemoveListener(HandleKillCamStarted);
		_combatManager?.killCamFinishedSignal.RemoveListener(HandleKillCamEnded);
		
		_handUI?.ViewCharacterModeChangedSignal.RemoveListener(HandleViewCharacterModeChanged);
		_roomUI?._onCameraMotionBeginSignal.RemoveListener(HandleOnCameraMotionBegin);
		_roomUI?._onCameraMotionCompleteSignal.RemoveListener(HandleOnCameraMotionComplete);
		
		CharacterTooltipSignal.RemoveListener(HandleCharacterTooltipSignal);

		_combatManager = null;
	}

	public void Setup(InputManager setInputManager)
	{
		inputManager = setInputManager;
	}

	public void ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		switch ((InputManager.Controls)mapping.GetID())
		{
			case InputManager.Controls.PointerExit:
				SpawnPointUI charUIExit = triggeredUI.GetUISubComponent<SpawnPointUI>();
				// Hides the tooltips only when the exited spawn point holds a character.
				if (charUIExit != null && charUIExit.GetParentSpawnPoint().GetCharacterState() != null)
				{
					DisableTooltips();
				}
				break;

			case InputManager.Controls.PointerEnter:
				SpawnPointUI charUIEnter = triggeredUI.GetUISubComponent<SpawnPointUI>();
				if (charUIEnter != null && ShouldEnableTooltips(charUIEnter.GetParentRoom().GetRoomIndex()) && charUIEnter.GetParentSpawnPoint().GetCharacterState() != null)
				{
					CharacterState characterState = charUIEnter.GetParentSpawnPoint().GetCharacterState();
					SetCharacter(characterState);
					if (characterState.IsPyreHeart())
					{
						SoundManager.PlaySfxSignal.Dispatch("UI_HighlightVeryLight");
					}
				}
				break;

			case InputManager.Controls.ShowCardPreview:
				// toggle nav tooltips
				if (_handUI != null && _handUI.IsInViewCharactersMode())
				{
					SetNavTooltipsEnabled(!_navTooltipsEnabled);
				}
				break;
		}
	}

	/// <summary>
	/// A null character hides the tooltips. Otherwise the content is built, but it is shown only if
	/// the current state allows it.
	/// </summary>
	private void HandleCharacterTooltipSignal(CharacterState characterState)
	{
		if (characterState == null)
		{
			DisableTooltips();
			return;
		}
		
		SetCharacter(characterState, ShouldEnableTooltips(characterState.GetCurrentRoomIndex()));
	}

	private void SetCharacter(CharacterState characterState, bool enableTooltips = true)
	{
		// Clearing first also nulls the cached character, so the cache has to be assigned after
		// this call and before EnableTooltips reads it.
		DisableTooltips();

		_cachedCharacterState = characterState;
		
		ShowTooltip(CharacterTooltipHelper.GetMainTooltipContent(characterState));
		var tooltips = CharacterTooltipHelper.GetAdditionalTooltipContents(
			characterState, 
			isFromCompendium: false,
			_statusEffectManager,
			_saveManager
		);
		foreach ((TooltipContent content, bool isPriority) in tooltips)
		{
			// Priority entries are passed as allowDuplicates, so they are shown even if matching
			// content is already present.
			ShowTooltip(content, allowDuplicates: isPriority);
		}

		if (enableTooltips)
		{
			EnableTooltips();
		}
	}

	private void SetNavTooltipsEnabled(bool enable)
	{
		// Does nothing when the flag already has the requested value. On a change, the shown
		// character is rebuilt so the new flag takes effect at once.
		if (_navTooltipsEnabled != enable)
		{
			_navTooltipsEnabled = enable;

			// re-evaluate the shown character so that the tooltips appear or disappear
			if (_cachedCharacterState != null)
			{
				bool shouldEnableTooltips = ShouldEnableTooltips(_cachedCharacterState.GetCurrentRoomIndex());
				SetCharacter(_cachedCharacterState, shouldEnableTooltips);
			}
		}
	}

	private void UpdateTooltipsPosition(CharacterState characterState)
	{
		bool isOuterBoss = characterState.IsOuterTrainBoss();

		float scale = _parentCanvas.scaleFactor;
		// Outer bosses anchor the container at its top-right corner, so it extends to the left.
		// Other characters anchor top-left unless they would run off the right edge.
		tooltipsContainerRectTransform.pivot = new Vector2(isOuterBoss ? 1f : 0f, 1f);
		secondaryTooltipsContainerRectTransform.pivot = new Vector2(isOuterBoss ? 1f : 0f, 1f);

		CharacterUI characterUI = characterState.GetCharacterUI();
		Vector3 dtooltipAnchorOffset = characterUI.GetTooltipAnchorOffset();
		Transform anchor = characterUI.GetTooltipsAnchor();
		Vector3 worldPos = anchor.position;
		worldPos.z = tooltipZPos;
		Vector3 screenPos = gameCamera.mainCamera.WorldToScreenPoint(worldPos);
		int offsetXdir = 1;
		if (!isOuterBoss)
		{
			// Example: a rect width of 400, an anchor offset x of 20 and a scale of 1.5 give 630.
			// On a 1920-pixel-wide screen, an anchor at x 1290 or more flips the container to the
			// left.
			float tooltipWidth = tooltipsContainerRectTransform.rect.width * scale + (dtooltipAnchorOffset.x * scale);
			bool offscreenRight = screenPos.x >= Screen.width - tooltipWidth;
			if (offscreenRight)
			{
				offsetXdir = -1;
				tooltipsContainerRectTransform.pivot = new Vector2(1f, 1f);
				secondaryTooltipsContainerRectTransform.pivot = new Vector2(1f, 1f);
			}
		}
		if (isOuterBoss)
		{
			screenPos += outerBossTooltipOffset * scale;
		}
		else
		{
			Vector3 offset = dtooltipAnchorOffset;
			// When flipped, the horizontal anchor offset is mirrored so the tooltip sits the same
			// distance to the left of the anchor.
			offset.x *= offsetXdir;
			screenPos += offset * scale;
		}
		
		// Converts back through the canvas camera, so the container follows the character whatever
		// camera renders the canvas.
		Vector3 newViewWorldPos = _parentCanvas.worldCamera.ScreenToWorldPoint(screenPos);
		tooltipsContainerRectTransform.position = newViewWorldPos;
		secondaryTooltipsContainerRectTransform.position = newViewWorldPos;
	}

	/// <summary>
	/// Each check below can veto independently. Tooltips are allowed only during the monster turn,
	/// in the selected room, with the camera still, with no kill cam, and, in navigation input,
	/// only after the player has toggled them on.
	/// </summary>
	private bool ShouldEnableTooltips(int unitRoom)
	{
		if (_handUI != null && !_handUI.ShouldEnableCharacterTooltips())
		{
			return false;
		}
		
		// don't allow enabling the tooltips if not monster turn
		if (_currentPhase != CombatManager.Phase.MonsterTurn)
		{
			return false;
		}
		
		// don't allow enabling the tooltip if the room is not visible
		if (_roomUI == null || unitRoom != _roomUI.GetSelectedRoom())
		{
			return false;
		}
		
		// don't allow enabling the tooltip while the camera is still moving
		if (_cameraInMotion)
		{
			return false;
		}
        
		// don't allow enabling the tooltips while the kill cam is occurring
		if (_killCamEnabled)
		{
			return false;
		}
		
		// don't allow enabling the tooltips if we're in nav mode and haven't toggled them on
		if (InputManager.Inst.currentInputModeUsesNavigation && !_navTooltipsEnabled)
		{
			return false;
		}
		
		return true;
	}

	private void HandleCombatPhaseSignal(CombatManager.Phase phase)
	{
		_currentPhase = phase;

		// auto-disable tooltips if the hovered character should no longer show them
		bool shouldEnableTooltips = ShouldEnableTooltips(_roomUI.GetSelectedRoom());
		if (!shouldEnableTooltips)
		{
			DisableTooltips();
		}
	}

	private void HandleKillCamStarted()
	{
		DisableTooltips();
		// Hides before setting the flag. While the flag is set, ShouldEnableTooltips refuses to
		// show tooltips again until the kill cam ends.
		_killCamEnabled = true;
	}

	private void HandleKillCamEnded()
	{
		_killCamEnabled = false;
	}

	private void HandleOnCameraMotionBegin()
	{
		DisableTooltips();
		// Tooltips stay hidden until the motion completes. Under pointer input they may then be
		// restored for whatever is under the mouse.
		_cameraInMotion = true;
	}

	private void HandleOnCameraMotionComplete()
	{
		_cameraInMotion = false;

		if (!InputManager.Inst.currentInputModeUsesNavigation)
		{
			// if we moved the camera while over a character, keep showing the tooltips
			SpawnPointUI charUIEnter = CoreInput.GetUIComponentAtScreenPos<SpawnPointUI>(Input.mousePosition, ignoreBlockers:false);
			if (charUIEnter != null && ShouldEnableTooltips(charUIEnter.GetParentRoom().GetRoomIndex()) && charUIEnter.GetParentSpawnPoint().GetCharacterState() != null)
			{
				CharacterState characterState = charUIEnter.GetParentSpawnPoint().GetCharacterState();
				SetCharacter(characterState);
			}
		}
	}

	private void HandleViewCharacterModeChanged(bool enabled)
	{
		if (!enabled)
		{
			// view characters mode was closed, so close nav tooltips too
			_navTooltipsEnabled = false;
		}
	}

	public override void EnableTooltips()
	{
		base.EnableTooltips();

		// Expects _cachedCharacterState to be set, which SetCharacter does before it calls this
		// method.
		UpdateTooltipsPosition(_cachedCharacterState);

		UpdateLayoutAndPosition();

		if (GetNumTooltipsDisplayed() > 0)
		{
			inputManager.ApplyCursorStyle(InputManager.CursorStyle.Examine);
		}
	}

	public override void DisableTooltips()
	{
		_cachedCharacterState = null;
		
		// The count is read before the base call runs, so the Examine cursor applied in
		// EnableTooltips is removed only when tooltips were actually shown.
		if (GetNumTooltipsDisplayed() > 0)
		{
			inputManager.RemoveCursorStyle();
		}
		
		base.DisableTooltips();
	}

	public override void NewProviderAvailable(IProvider newProvider)
	{
		base.NewProviderAvailable(newProvider);
		
		// Listeners are added only when the provider actually maps to the field. OnDestroy later
		// removes them through null-conditional calls.
		if (DepInjector.MapProvider(newProvider, ref _combatManager))
		{
			_combatManager.combatPhaseSignal.AddListener(HandleCombatPhaseSignal);

			_combatManager.killCamEnabledSignal.AddListener(HandleKillCamStarted);
			_combatManager.killCamFinishedSignal.AddListener(HandleKillCamEnded);
		}
		DepInjector.MapProvider(newProvider, ref _relicManager);
		if (DepInjector.MapProvider(newProvider, ref _roomUI))
		{
			_roomUI._onCameraMotionBeginSignal.AddListener(HandleOnCameraMotionBegin);
			_roomUI._onCameraMotionCompleteSignal.AddListener(HandleOnCameraMotionComplete);
		}
		DepInjector.MapProvider(newProvider, ref _statusEffectManager);
		if (DepInjector.MapProvider(newProvider, ref _handUI))
		{
			_handUI.ViewCharacterModeChangedSignal.AddListener(HandleViewCharacterModeChanged);
		}
	} 

	public override void ProviderRemoved(IProvider provider)
	{
		base.ProviderRemoved(provider);
		
		DepInjector.UnmapProvider(provider, ref _combatManager);
		DepInjector.UnmapProvider(provider, ref _relicManager);
		// Detaches the camera-motion listeners while _roomUI still refers to the departing
		// provider, before UnmapProvider runs on it.
		if (_roomUI != null && ReferenceEquals(provider, _roomUI))
		{
			_roomUI._onCameraMotionBeginSignal.RemoveListener(HandleOnCameraMotionBegin);
			_roomUI._onCameraMotionCompleteSignal.RemoveListener(HandleOnCameraMotionComplete);
		}
		DepInjector.UnmapProvider(provider, ref _roomUI);
		DepInjector.UnmapProvider(provider, ref _statusEffectManager);
		DepInjector.UnmapProvider(provider, ref _handUI);
	}
}
