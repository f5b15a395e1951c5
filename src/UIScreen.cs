/*
 * Base for game UI screens: it gets its managers through dependency injection, registers with the
 * screen manager once that manager is mapped, and initializes only when the screen has registered,
 * initialization is allowed and the required managers are present. Start subscribes to the enable,
 * disable and selectable-update signals of every child navigation layer, and OnDestroy removes
 * those subscriptions. Enabled layers form a stack whose top is index 0. While the stack holds a
 * layer, only that top layer is navigable; otherwise the screen's own selectables are. On a layer
 * change, selection walks the stack from the top down and falls back to the screen itself, which
 * is also an INavigationLayer.
 */
using DG.Tweening;
using LansaLix;
using LansaLix.Loading;
using LansaLix.Logging;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

public abstract class UIScreen : MonoBehaviour, IClient, IScreen, INavigationLayer {
	[HeaderAttribute("The transition for opening/closing the screen dialog.\nOptional for full-screen screens.")] [FormerlySerializedAsAttribute("mainDialog")]
	[SerializeField]
	protected ScreenTransition screenTransition;

	// Required: --------------------------

	protected InputManager inputManager;
	protected ScreenManager screenManager;
	protected AssetLoadingManager assetLoadingManager;
	protected SoundManager soundManager;
	protected AllGameManagers allGameManagers;

	protected bool initialized = false;
	private bool registered = false;
	private bool allowInitialization = false;
	private bool interactable = true;

	private CanvasGroup canvasGroup;
	private Canvas canvas;
	protected CanvasScaler canvasScaler;

	/// <summary>
	/// The top layer is at index 0, which GetValueOrDefault(0) reads throughout; that read gives
	/// null when the stack is empty, and the code then falls back to the screen itself.
	/// </summary>
	protected readonly List<INavigationLayer> navigationLayerStack = new List<INavigationLayer>();
	/// <summary>
	/// Filled in Start with inactive children included, so layers that begin disabled still have
	/// their signals hooked. It stays null until Start runs, which the null-or-empty check in
	/// OnDestroy allows for.
	/// </summary>
	private List<BaseNavigationLayer> baseNavigationLayers;

	/// <summary>
	/// Selection stored for the screen when it acts as its own navigation layer, read back by
	/// GetUISelectableFromLayer when restoring.
	/// </summary>
	public IGameUIComponent PreviouslySelectedUI { get; set; }

	public abstract ScreenName GetScreenName();

	protected virtual void Start() {
		DepInjector.AddClient(this);

		InitCanvasGroup();

		canvas = GetComponentInParent<Canvas>();
		canvasScaler = GetComponentInParent<CanvasScaler>();

		// Passing true includes inactive children, so a layer can later report its own enabling
		// through LayerEnabledSignal.
		baseNavigationLayers = new List<BaseNavigationLayer>(GetComponentsInChildren<BaseNavigationLayer>(true));
		foreach (var navigationLayer in baseNavigationLayers)
		{
			navigationLayer.LayerEnabledSignal.AddListener(HandleNavigationLayerEnabled);
			navigationLayer.LayerDisabledSignal.AddListener(HandleNavigationLayerDisabled);
			navigationLayer.UpdateSelectableSignal.AddListener(HandleNavigationLayerUpdateSelectable);
		}
	}

	protected virtual void OnDestroy() {
		DepInjector.Remove(this);
		CoreSignals.LanguageChanged.RemoveListener(OnLanguageChanged);

		// Null-conditional because screenManager is only set once a provider supplies it and can
		// be cleared again by ProviderRemoved.
		screenManager?.UnregisterScreen(this);

		if (!IEnumerableUtility.IsNullOrEmpty(baseNavigationLayers))
		{
			foreach (BaseNavigationLayer navigationLayer in baseNavigationLayers)
			{
				// make sure the navigation layer signal listener is removed when the UIScreen is destroyed
				// in case the navigation layer is not destroyed during the same frame
				navigationLayer.LayerEnabledSignal.RemoveListener(HandleNavigationLayerEnabled);
				navigationLayer.LayerDisabledSignal.RemoveListener(HandleNavigationLayerDisabled);
				navigationLayer.UpdateSelectableSignal.RemoveListener(HandleNavigationLayerUpdateSelectable);
			}
		}
	}

	// This is used to sort back-to-front.
	public virtual ScreenManager.ScreenPriority GetScreenPriority() {
		return ScreenManager.ScreenPriority.Normal;
	}

	public virtual Hud.State GetHudState() {
		return Hud.State.Normal;
	}

	public virtual bool DoesBlockInteractions() {
		return true;
	}

	public virtual bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID) {
		return false;
	}

	public virtual void OnInputModeChanged(InputDeviceType newDeviceID, InputDeviceType previousDeviceID) {
	}

	// Visible lang change stuff
	public virtual void OnLanguageChanged() {
	}

	// This is limited behavior for any screens that don't use the new tabs style "Base Screen" navigation.
	// It will switch back to a previous base from a specific point, but will not navigate tabs.
	// Returns true if the base screen was changed. Returns false if no base screen was changed or
	//  if we are in a special state where we cannot change the base screen (ex. per-screen requirements).
	public virtual bool HandleBaseScreenChange() {
		return false;
	}

	// Used to tag the default button that should receive input (this is saver than trying to access children of this gameobject).
	public virtual IGameUIComponent GetDefaultGameUISelectable() {
		return null;
	}
	/// <summary>
	/// The flag is inverted. resetToDefault true means no restoring, so the topmost available
	/// default is chosen instead of a stored selection.
	/// </summary>
	public IGameUIComponent GetUIToSelectWhenInteractable(bool resetToDefault = false) {
		return GetUISelectableOnLayerChange(!resetToDefault);
	}

	protected virtual void OnScreenDialogActiveUpdate() { }

	public void SetAllowInitialization(bool allow) {
		allowInitialization = allow;
	}

	/// <summary>
	/// The transition object is used only when it is set and initialization is allowed; otherwise
	/// the GameObject is toggled directly. Every activation clears the initialized flag through
	/// TryInitialize, and the language listener exists only while the screen is active.
	/// </summary>
	public virtual void SetScreenActive(bool active) {
		if (screenTransition != null && allowInitialization) {
			screenTransition.SetActive(active, gameObject, OnScreenDialogActiveUpdate);
		} else {
			gameObject.SetActive(active);
		}

		// In the case of an early return, it is possible for Initialize() to fail. This will prevent it from running again in future SetScreenActive calls.
		// Resolution is to not return early; per bug comment, there is some offender here. For now, you can set it to initialized = false when you want to required re-inits.
		if (active) {
			TryInitialize(requireInitialization: true);
		}

		if (active) {
			CoreSignals.LanguageChanged.AddListener(OnLanguageChanged);
		} else {
			CoreSignals.LanguageChanged.RemoveListener(OnLanguageChanged);
		}
	}

	public virtual void SetVisible(bool visible) {
		if (canvas != null) {
			canvas.enabled = visible;
		}
	}

	// Base implementation does not take exit handling into account.
	public virtual IEnumerator PreloadAssets() {
		// Preloading is expected to happen before SetAllowInitialization(true); the assert fires
		// if initialization is already allowed.
		Log.Assert(!allowInitialization, LogGroups.UI, "Error: PreloadAssets() called when screen isn't preloading.", LogOptions.None);
		yield break;
	}

	/// <summary>
	/// Reuses an existing CanvasGroup or adds one, so SetScreenInteractable always has a group
	/// whose interactable flag it can set.
	/// </summary>
	private void InitCanvasGroup() {
		canvasGroup = gameObject.GetComponent<CanvasGroup>();
		if (canvasGroup == null) {
			canvasGroup = gameObject.AddComponent<CanvasGroup>();
		}
	}

	public virtual bool AllowUINavigation() {
		// Navigation needs both conditions. A screen that is interactable but still preloading
		// (initialization not allowed) cannot be navigated.
		return this.IsInteractable() && allowInitialization;
	}

	public bool IsInteractable()
	{
		return this.interactable;
	}

	/// <summary>
	/// RefreshNavigationLayers runs even when the interactable state is unchanged, so a call with
	/// the same value still reapplies navigation.
	/// </summary>
	public virtual void SetScreenInteractable(bool setInteractable) {
		if (this.interactable != setInteractable)
		{
			this.interactable = setInteractable;
			// On losing interactability, the current scene selection is saved on the top layer, or
			// on the screen if the stack is empty, so a later restore can return to it.
			if (!setInteractable)
			{
				(navigationLayerStack.GetValueOrDefault(0) ?? this).PreviouslySelectedUI = InputManager.Inst.GetSelectedGameUIComponentInScene(gameObject.scene);
			}
		}

		RefreshNavigationLayers();

		if (canvasGroup != null)
		{
			canvasGroup.interactable = setInteractable;
		}
	}

	/// <summary>
	/// With navigation allowed and layers present, screen-wide navigation is turned off and then
	/// only the top layer is made navigable. For example, with a stack of popup then tabs, the
	/// screen goes off and the popup goes on. Otherwise the screen's own navigation is set to
	/// whatever AllowUINavigation returns.
	/// </summary>
	protected void RefreshNavigationLayers()
	{
		// Skipped for destroyed or inactive screens, since layer signals can arrive while the
		// screen is being torn down.
		if (GameObjectUtil.IsDestroyedOrInactive(this))
		{
			return;
		}

		bool allowNavigation = AllowUINavigation();
		if (allowNavigation && !navigationLayerStack.IsNullOrEmpty())
		{
			ToggleScreenNavigation(false);
			navigationLayerStack.GetValueOrDefault(0)?.SetLayerNavigatable(true);
		}
		else
		{
			ToggleScreenNavigation(allowNavigation);
		}
	}

	// Note: there's only two screens where this is used and requested them to override it themselves
	public virtual SelectablesCollection GetSelectablesCollection() {
		return null;
	}

	protected virtual void ToggleScreenNavigation(bool canNavigate) {
		// Passes GetSelectablesCollection so an overriding screen can supply its own set of
		// selectables; the base version passes null.
		InputManager.ToggleSelectableNavigation(transform, canNavigate, GetSelectablesCollection());
	}

	/// <summary>
	/// Example: with initialized true and requireInitialization true, the flag becomes false and
	/// Initialize runs if CanInitialize passes. If it fails, the flag stays false and later calls
	/// from NewProviderFullyInstalled or SetScreenActive try again.
	/// </summary>
	protected virtual void TryInitialize(bool requireInitialization = false) {
		initialized &= !requireInitialization;
		if (!initialized && CanInitialize()) {
			Initialize();
		}
	}

	/// <summary>
	/// Switches the sound snapshot to "Base" while the main menu screen is active, then asks the
	/// screen manager to deactivate this screen by its name.
	/// </summary>
	public virtual void Close() {
		if (screenManager.GetScreenActive(ScreenName.MainMenu)) {
			soundManager.TransitionToSnapshot("Base");
		}

		if (screenManager) {
			screenManager.SetScreenActive(GetScreenName(), false);
		}
	}

	public virtual void PreloadClose() {
		Close();
	}

	protected virtual bool CanInitialize() {
		// Checks four managers; allGameManagers is not among them.
		return registered && allowInitialization && inputManager != null && assetLoadingManager != null && soundManager != null && screenManager != null;
	}

	protected virtual void Initialize() {
		initialized = true;
	}

	protected virtual void TryRegisterScreen() {
		// The registered flag makes registration happen once, even though every new provider
		// triggers this call.
		if (!registered && CanRegister()) {
			screenManager.RegisterScreen(this);
			registered = true;
		}
	}

	protected virtual bool CanRegister() {
		return screenManager != null;
	}

	/// <summary>
	/// A null card is ignored. Otherwise the card's branch is raised to the front before it takes
	/// focus, so its visuals draw above its neighbours.
	/// </summary>
	public static void FocusCardInLayoutGroup(CardUI card, LayoutGroupReplacementElement layoutGroup, CardTooltipContainer.LoreTooltipSetting includeLoreTooltips = CardTooltipContainer.LoreTooltipSetting.Preferences, bool skipTooltipDelay = false, bool showTooltips = true) {
		if (card == null) {
			return;
		}

		BringCardToFrontOfLayoutGroup(card, layoutGroup);

		card.SetFocus(null, showTooltips, includeLoreTooltips, skipTooltipDelay);
	}

	/// <summary>
	/// The layout group is disabled first so reordering does not trigger a relayout. The walk
	/// climbs from the card to the ancestor that is a direct child of the group and makes that
	/// ancestor the last sibling, which UI draws on top. If the card is not under the group, the
	/// walk stops at its root and moves that instead.
	/// </summary>
	protected static void BringCardToFrontOfLayoutGroup(CardUI card, LayoutGroupReplacementElement layoutGroup) {
		if (layoutGroup) {
			layoutGroup.DisableLayoutGroup();
			var sibling = card.transform;
			while (sibling.parent != layoutGroup.transform && sibling.parent != null) {
				sibling = sibling.parent;
			}
			sibling.SetAsLastSibling();
		}
	}

	public CharacterState InstantiateCharacter(CharacterData characterData, Transform parent, bool isInSilhouette, GameObject defaultCharacterPrefab = null, List<RimLight> rimLights = null, GameVFXManager vfxManager = null) {
		CharacterState characterState = null;
		// Returns null when instantiation fails; the AdjustCharacterPosition hook is called only
		// on success.
		if (TryInstantiateCharacter(allGameManagers, characterData, parent, isInSilhouette, out GameObject characterGO, out characterState, defaultCharacterPrefab, rimLights)) {

			AdjustCharacterPosition(characterGO, characterState, parent);
		}

		return characterState;
	}

	public static bool TryInstantiateCharacter(AllGameManagers allGameManagers, CharacterData characterData, Transform parent, bool isInSilhouette,
											   out GameObject newCharacterGameObject, out CharacterState newCharacterState,
											   GameObject defaultCharacterPrefab = null, List<RimLight> rimLights = null) {
		newCharacterGameObject = null;
		newCharacterState = null;

		GameObject characterPrefab;
		// The prefab variant wins. Without one, the missing-art error is logged even when a
		// default prefab is then used, and the method returns false if there is no default either.
		if (characterData.HasCharacterPrefabVariant()) {
			characterPrefab = characterData.GetCharacterPrefabVariant();
		} else {
			characterData.LogCharacterArtMissingError();
			if (defaultCharacterPrefab == null) {
				return false;
			} else {
				characterPrefab = defaultCharacterPrefab;
			}
		}

		AssetLoadingManager assetLoadingManager = allGameManagers.GetAssetLoadingManager();
		newCharacterGameObject = assetLoadingManager.Instantiate(characterPrefab, parent);

		// If instantiation returns null, both out values stay null and the method returns false.
		if (newCharacterGameObject != null) {
			// start in bottom middle position of screen
			newCharacterGameObject.transform.localPosition = Vector3.zero;
			newCharacterState = newCharacterGameObject.GetComponent<CharacterState>();

			// The team is always Monsters and the character manager is always the monster manager,
			// whatever the character data holds.
			CharacterState.CharacterStateSetup characterStateSetup = new CharacterState.CharacterStateSetup {
				characterData = characterData,
				characterTeam = Team.Type.Monsters,
				characterManager = allGameManagers.GetMonsterManager(),
				characterSprite = CharacterData.GetSpriteFromCharacterPrefab(newCharacterGameObject),
				allGameManagers = allGameManagers
			};

			newCharacterState.InitialSetup(characterStateSetup);
			var characterUI = newCharacterState.GetCharacterUI();
			// Details are hidden and rim lights applied for every character; silhouette is only
			// turned on, never explicitly off.
			characterUI.HideDetails();
			characterUI.SetRimLights(rimLights);

			if (isInSilhouette) {
				characterUI.SetInSilhouette(true);
			}

			return true;
		}

		return false;
	}

	protected virtual void AdjustCharacterPosition(GameObject characterGO, CharacterState characterState, Transform parent) {

	}

	/// <summary>
	/// Each manager field is mapped from the new provider. Registration is retried because
	/// screenManager may have just arrived.
	/// </summary>
	public virtual void NewProviderAvailable(IProvider newProvider) {
		DepInjector.MapProvider(newProvider, ref inputManager);
		DepInjector.MapProvider(newProvider, ref assetLoadingManager);
		DepInjector.MapProvider(newProvider, ref soundManager);
		DepInjector.MapProvider(newProvider, ref screenManager);
		DepInjector.MapProvider(newProvider, ref allGameManagers);

		TryRegisterScreen();
	}

	public virtual void NewProviderFullyInstalled(IProvider newProvider) {
		// Initialization is tried once a provider is fully installed, after NewProviderAvailable
		// has mapped its managers.
		TryInitialize();
	}

	public virtual void ProviderRemoved(IProvider removeProvider) {
		// Only clears the matching manager references; the screen stays registered and
		// initialized.
		DepInjector.UnmapProvider(removeProvider, ref inputManager);
		DepInjector.UnmapProvider(removeProvider, ref assetLoadingManager);
		DepInjector.UnmapProvider(removeProvider, ref soundManager);
		DepInjector.UnmapProvider(removeProvider, ref screenManager);
		DepInjector.UnmapProvider(removeProvider, ref allGameManagers);
	}

	// Navigation Layers
	public void SetNavigationLayer(INavigationLayer layer) => this.AddNavigationLayer(layer, true);
	public void PushNavigationLayer(INavigationLayer layer) => this.AddNavigationLayer(layer, false);
	/// <summary>
	/// Set replaces the whole stack with one layer; push moves the layer to the top, removing any
	/// existing entry first, so there are no duplicates. For example, pushing B onto A,B gives B,A.
	/// The current selection is saved on the old top before the change. Afterwards, in navigation
	/// input mode, the new topmost default is selected.
	/// </summary>
	private void AddNavigationLayer(INavigationLayer layer, bool clearOtherLayers)
	{
		if (layer != null)
		{
			if (!clearOtherLayers)
			{
				// Tooltips are hidden only on push, not when Set replaces the stack.
				CoreSignals.HideAllTooltips.Dispatch();
			}

			(navigationLayerStack.GetValueOrDefault(0) ?? this).PreviouslySelectedUI = InputManager.Inst.GetSelectedGameUIComponentInScene(gameObject.scene);

			if (clearOtherLayers)
			{
				navigationLayerStack.Clear();
				navigationLayerStack.Add(layer);
			}
			else
			{
				navigationLayerStack.Remove(layer);
				navigationLayerStack.Insert(0, layer);
			}
			RefreshNavigationLayers();

			if (InputManager.Inst.currentInputModeUsesNavigation && AllowUINavigation())
			{
				IGameUIComponent uiToSelect = this.GetUISelectableOnLayerChange(false);
				InputManager.Inst.SelectGameUIComponent(uiToSelect);
			}
		}
	}

	public void PopNavigationLayer(INavigationLayer layer)
	{
		// Acts only if the layer was actually in the stack. Restoring uses each layer's stored
		// selection; if nothing is found, the screen manager's default object is selected.
		if (layer != null && navigationLayerStack.Remove(layer))
		{
			RefreshNavigationLayers();

			// Layer might be popped in OnDestroy
			if (screenManager != null && InputManager.Inst.currentInputModeUsesNavigation && AllowUINavigation())
			{
				IGameUIComponent uiToSelect = this.GetUISelectableOnLayerChange(true);
				if (uiToSelect != null)
				{
					InputManager.Inst.SelectGameUIComponent(uiToSelect);

					if (screenManager.TooltipManager != null && screenManager.TooltipManager.isActiveAndEnabled)
					{
						// Simulates a pointer enter on the restored selection so its tooltip shows
						// as if hovered.
						screenManager.TooltipManager.ApplyScreenInput(null, uiToSelect, InputManager.Controls.PointerEnter, this.inputManager);
					}
				}
				else
				{
					screenManager.SelectDefaultGameObject(true);
				}

				this.ResolveSelectedUI();
			}
		}
	}

	private IGameUIComponent GetUISelectableFromLayer(INavigationLayer layer, bool restorePrevious)
	{
		// A stored selection is used only when restoring and its GameObject is active itself;
		// otherwise the layer's default is returned, which may be null.
		if (restorePrevious && layer != null && layer.PreviouslySelectedUI != null && layer.PreviouslySelectedUI.component.gameObject.activeSelf)
		{
			return layer.PreviouslySelectedUI;
		}
		else if (layer != null)
		{
			return layer.GetDefaultGameUISelectable();
		}

		return null;
	}

	/// <summary>
	/// The first non-null result from the top of the stack down wins. For example, if a popup has
	/// no default and nothing stored, the layer beneath it supplies the selection, and the screen
	/// is the last fallback.
	/// </summary>
	protected virtual IGameUIComponent GetUISelectableOnLayerChange(bool restorePrevious)
	{
		IGameUIComponent uiToSelect = null;
		foreach (INavigationLayer layer in navigationLayerStack)
		{
			uiToSelect = this.GetUISelectableFromLayer(layer, restorePrevious);
			if (uiToSelect != null)
			{
				break;
			}
		}

		return uiToSelect ?? this.GetUISelectableFromLayer(this, restorePrevious);
	}

	public virtual void SetLayerNavigatable(bool navigatable)
	{
		// As its own layer, the screen toggles every selectable under its transform, without the
		// custom collection.
		InputManager.ToggleSelectableNavigation(transform, navigatable);
	}

	private void HandleNavigationLayerEnabled(INavigationLayer layer)
	{
		this.PushNavigationLayer(layer);
	}

	private void HandleNavigationLayerDisabled(INavigationLayer layer)
	{
		this.PopNavigationLayer(layer);
	}

	private void HandleNavigationLayerUpdateSelectable(INavigationLayer layer, IGameUIComponent newSelectable)
	{
		// A selectable update is forwarded only from the current top layer, and only while the
		// screen allows navigation.
		if (AllowUINavigation() && navigationLayerStack.GetValueOrDefault(0) == layer)
		{
			InputManager.Inst.SelectGameUIComponentIfNeeded(newSelectable);
		}
	}

	/// <summary>
	/// Clears stored selections on the child layers only, so the next restore falls back to
	/// defaults. The screen's own PreviouslySelectedUI is kept.
	/// </summary>
	protected void ResetNavigationLayers()
	{
		foreach (var layer in baseNavigationLayers)
		{
			layer.PreviouslySelectedUI = null;
		}
	}

	protected virtual void ResolveSelectedUI() { }
}
