using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Febucci.UI;
using LansaLix;
using LansaLix.Logging;
using LansaLix.Loading;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public sealed class ScreenManager : MonoBehaviour, IProvider, IClient {
    public enum ScreenPriority {
        Bottom,
        Low,
        Normal,
        High,
        Hud,
        AboveHud,
        Top,
        LoadingScreen
    }

    public enum LoadScreenMode {
        Single,
        Additive,
        AdditiveFullScreen,
    }

    public delegate void ScreenActiveCallback(IScreen screen);

    [Serializable]
    public class CameraShakeParams {
        public float duration = 0.25f;
        public float intensity = 0.5f;
        public int vibrato = 100;
        public float randomness = 180f;
    }

    [Serializable]
    class ScreenScene {
        public ScreenName name = ScreenName.NONE;
        public LoadScreenMode loadMode = LoadScreenMode.Additive;
        public string sceneName = string.Empty;
        public bool alwaysUnload = false;
    }

    class ScreenData {
        public override string ToString() { return $"{name}[{screen}, {active}]"; }
        public ScreenName name;
        public IScreen screen;
        public bool active;
        public bool allowInitialization = true;
        public bool loading;
        public ScreenActiveCallback loadCallback;
        private Canvas _canvas;
        public Canvas canvas {
            get {
                // The canvas is looked up lazily and cached. A null result is not cached and is
                // looked up again on the next access.
                if (_canvas == null && screen is Component component) {
                    _canvas = component.GetComponentInParent<Canvas>();
                }
                return _canvas;
            }
        }

        /// <summary>
        /// This returns the default, invalid Scene when the screen has no canvas. Callers check
        /// IsValid before using it.
        /// </summary>
        public Scene scene => canvas.OrNull()?.gameObject.scene ?? default;
    }

    [SerializeField] List<ScreenScene> screenScenes;
    [SerializeField] List<ScreenName> screensToPreloadAndKeepLoaded;
    [SerializeField] List<ScreenName> screensToAlwaysLoadAndKeepLoaded;
    [SerializeField] List<ScreenName> screensToAlwaysKeepLoaded;
    readonly List<string> scenesToKeepLoaded = new();

    readonly List<ScreenData> screens = new();
    readonly SortedDictionary<ScreenPriority, List<ScreenData>> activeScreensByPriority = new();
    List<ScreenData> activeScreensSorted = new();
    readonly Dictionary<ScreenName, List<ScreenActiveCallback>> beforeDeactivateCallbacks = new();
    readonly Dictionary<ScreenName, List<ScreenActiveCallback>> deactivateCallbacks = new();
    readonly Dictionary<ScreenName, List<ScreenActiveCallback>> activateCallbacks = new();
    readonly List<ScreenName> singleScreenHistory = new();
    public Signal screenChangedSignal = new();

    private SaveManager saveManager;
    private GameStateManager gameStateManager;
    private InputManager inputManager;
    private CameraControls gameCameraControls;
    private LoadingScreen loadingScreen;

    public UIElementTooltipManager TooltipManager => uiTooltipManager;
    UIElementTooltipManager uiTooltipManager;

    static readonly List<ScreenName> BASE_GAMEPLAY_SCREENS = new() {
        ScreenName.Map,
        ScreenName.Game,
        ScreenName.StoryEvent,
        ScreenName.BattleIntro,
        ScreenName.GameOver,
        ScreenName.SoulSaviorMap,
        ScreenName.RegionSelection,
    };
    
    void Start() {
        DepInjector.AddProvider(this);

        SceneManager.sceneLoaded += OnSceneLoaded;
        SceneManager.sceneUnloaded += OnSceneUnloaded;

        // The loading screen is activated synchronously first. Every later load task in Start runs
        // through it.
        SetScreenActive(ScreenName.Loading, true, (screen) => {
            loadingScreen = screen as LoadingScreen;
            // NOTE: we want to keep the loading screen alive forever
            scenesToKeepLoaded.Add(loadingScreen.gameObject.scene.name);
        });

        // Preloaded scenes are added to the keep-loaded list only once their task completes. Until
        // then, a Single-mode load could still unload them.
        foreach (var screenName in this.screensToPreloadAndKeepLoaded) {
            LoadingScreen.AddTask(new PreloadAdditiveScreen(screenName, () => {
                var screen = GetScreen(screenName) as MonoBehaviour;
                scenesToKeepLoaded.Add(screen.gameObject.scene.name);
            }));
        }

        for (var index = 0; index < this.screensToAlwaysLoadAndKeepLoaded.Count; index++) {
            ScreenName screenName = this.screensToAlwaysLoadAndKeepLoaded[index];
            LoadingScreen.AddTask(new LoadScreen(screenName, true, (screen) => {
                var screenMB = screen as MonoBehaviour;
                scenesToKeepLoaded.Add(screenMB.gameObject.scene.name);
            }));
        }

        foreach (var screenName in this.screensToAlwaysKeepLoaded) {
            // This assumes every entry in this list has a ScreenScene. A missing one makes
            // GetScreenScene return null.
            scenesToKeepLoaded.Add(GetScreenScene(screenName).sceneName);
        }
    }

    void OnDestroy() {
        DepInjector.Remove(this);
        SceneManager.sceneLoaded -= OnSceneLoaded;
        SceneManager.sceneUnloaded -= OnSceneUnloaded;

        CoreSignals.ControlMappingTriggered.RemoveListener(OnInputMappingSignaled);
        CoreSignals.InputModeChanged.RemoveListener(OnInputModeChanged);
        UISignals.GameUITriggered.RemoveListener(OnGameUISignaled);
    }

    public void NewProviderAvailable(IProvider provider) {
        // Input listeners are attached only when the input manager arrives, because the handlers
        // dereference inputManager without a null check.
        if (DepInjector.MapProvider(provider, ref inputManager)) {
            CoreSignals.ControlMappingTriggered.AddListener(OnInputMappingSignaled);
            CoreSignals.InputModeChanged.AddListener(OnInputModeChanged);
            UISignals.GameUITriggered.AddListener(OnGameUISignaled);
        }

        DepInjector.MapProvider(provider, ref saveManager);
        DepInjector.MapProvider(provider, ref gameStateManager);
        DepInjector.MapProvider(provider, ref gameCameraControls);
    }

    public void NewProviderFullyInstalled(IProvider provider) {}

    /// <summary>
    /// Only the camera controls are unmapped. The other cached providers stay referenced after
    /// removal.
    /// </summary>
    public void ProviderRemoved(IProvider provider) {
        DepInjector.UnmapProvider(provider, ref gameCameraControls);
    }

    public void RegisterScreen(IScreen screen) {
        // Registering creates the entry as active by default. A screen whose scene loads without a
        // request through this manager therefore shows itself.
        ScreenData data = GetScreenData(screen.GetScreenName(), true, true);
        
        data.screen = screen;
        data.loading = false;

        if (screen is Hud hud) {
            this.uiTooltipManager = hud.TooltipManager;
        }

        SetScreenObjectActive(data);
        // The load callback is cleared after it runs, so a later re-registration of the same
        // screen does not fire it again.
        if (data.loadCallback != null) {
            data.loadCallback.Invoke(data.screen);
            data.loadCallback = null;
        }
    }

    /// <summary>
    /// The ScreenData entry is kept, so its active flag and any pending callbacks survive an unload
    /// and reload of the scene.
    /// </summary>
    public void UnregisterScreen(IScreen screen) {
        ScreenData data = GetScreenData(screen.GetScreenName(), false);
        if (data != null) {
            data.screen = null;
        }
    }

    public void ReturnToMainMenu() {
        (GetScreen(ScreenName.MainMenu) as MainMenuScreen)?.CloseDialogs();
        SetScreenActive(ScreenName.MainMenu, true);
    }

    public void ReturnToRiftStation() {
        (GetScreen(ScreenName.SoulSavior) as SoulSaviorScreen)?.CloseDialogs();
        SetScreenActive(ScreenName.SoulSavior, true);
    }

    public void ReturnToDimensionalPortal(SpChallengeData challengeToFocus) {
        (GetScreen(ScreenName.ChallengeProgress) as ChallengeProgressScreen)?.CloseDialogs();
        LoadingScreen.AddTask(new LoadClassSelectionAssets(AssetLoadingManager.LoadLayer.ChallengeProgress, () => {
            SetScreenActive(ScreenName.ChallengeProgress, true, (screen) => {
                if (screen is ChallengeProgressScreen challengeScreen) {
                    challengeScreen.FocusChallenge(challengeToFocus);
                }
            });
        }));
    }

    public void ReturnToStartScreen() {
        SetScreenActive(ScreenName.IntroStart, true);
    }

    public void OpenMap(bool soulSavior) {
        // Show Soul Savior map on Rift Station, else normal map.
        if (soulSavior) {
            ShowScreen(ScreenName.SoulSaviorMap);
        } else {
            ShowScreen(ScreenName.Map);
        }
    }

    public bool IsMapOpen() {
        return GetScreenActive(ScreenName.Map) || GetScreenActive(ScreenName.SoulSaviorMap);
    }

    public MapScreen GetMapScreen() {
        if (GetScreen(ScreenName.Map) is MapScreen map) {
            return map;
        }

        if (GetScreen(ScreenName.SoulSaviorMap) is MapScreen soulSaviorScreen) {
            return soulSaviorScreen;
        }

        return null;
    }

    public void ShowChallengeDetailsScreen(ScreenActiveCallback callback = null) {
        LoadingScreen.AddTask(new LoadClassSelectionAssets(AssetLoadingManager.LoadLayer.ChallengeDetails, () => {
            ShowScreen(ScreenName.ChallengeDetails, callback);
        }));
    }
    public void ShakeCamera(float duration, float intensity, int vibrato, float randomness) {
        if (this.gameCameraControls != null) {
            this.gameCameraControls.Shake(
                this.saveManager.GetCameraShakeEnabled(), duration, intensity, vibrato, randomness);
        }
    }

    public void ShakeCamera(CameraShakeParams shakeParams) {
        ShakeCamera(shakeParams.duration, shakeParams.intensity, shakeParams.vibrato, shakeParams.randomness);
    }

    /// <summary>
    /// A screen with no ScreenData entry yet counts as a preload candidate. A known screen
    /// qualifies only if it is not loading, not registered, has a configured scene and that scene
    /// is not loaded.
    /// </summary>
    public bool IsCandidateForPreloading(ScreenName name) {
        var screenData = GetScreenData(name, false);

        if (screenData == null) {
            return true;
        }

        if (screenData.loading) {
            return false;
        }

        if (screenData.screen != null) {
            return false;
        }

        ScreenScene screenScene = GetScreenScene(name);
        if (screenScene == null) {
            return false;
        }

        if (GetSceneLoaded(screenScene.sceneName)) {
            return false;
        }

        return true;
    }

    ScreenData GetScreenData(ScreenName name, bool createIfNull, bool activeIfCreate = false) {
        for (int i = 0; i < screens.Count; ++i) {
            ScreenData data = screens[i];
            if (data.name == name) {
                return data;
            }
        }

        if (createIfNull) {
            return CreateScreenData(name, activeIfCreate);
        }

        return null;
    }

    ScreenData CreateScreenData(ScreenName name, bool active) {
        ScreenData data = new ScreenData();
        data.name = name;
        data.screen = null;
        data.active = active;
        screens.Add(data);
        return data;
    }
    
    ScreenScene GetScreenScene(ScreenName name) {
        return screenScenes.Find(s => s.name == name);
    }

    void SetScreenObjectActive(ScreenData screenData) {
        if (screenData == null || screenData.screen == null) {
            return;
        }

        // Initialization permission is pushed only when activating, and before SetScreenActive, so
        // the screen sees it while it turns on.
        if (screenData.active) {
            screenData.screen.SetAllowInitialization(screenData.allowInitialization);
        }

        screenData.screen.SetScreenActive(screenData.active);

        // A screen is removed from its priority bucket before being re-added, so a screen whose
        // priority changed, or that is set active twice, is never listed twice in the stack.
        activeScreensByPriority.Remove(screenData);
        if (screenData.active) {
            activeScreensByPriority.Add(screenData.screen.GetScreenPriority(), screenData);
        }
        
        // An inactive screen has already left the stack, so UpdateInteractable will not reach it.
        // Its interactability has to be cleared here.
        if (!screenData.active) {
            screenData.screen.SetScreenInteractable(false);
        }

        // This order matters. The stack must be rebuilt before interactability and visibility are
        // recomputed, because both walk activeScreensSorted.
        RefreshScreenStack();
        UpdateInteractable(false);
        UpdateVisible();
        screenChangedSignal.Dispatch();

        InputManager.cursorStyleRequest.Dispatch(InputManager.CursorStyle.Default);
    }

    /// <summary>
    /// Enables a screen that always loads in with a loading screen.
    /// Uses the default LoadScreenMode for the screen as determined in screenScenes.
    /// </summary>
    public void ShowScreen(ScreenName name, ScreenActiveCallback screenActiveCallback = null) {
        SetScreenActive(name, true, screenActiveCallback);
    }

    public void BackToPreviousScreen(List<ScreenName> acceptableScreens = null) {
        ScreenName screenToShow = ScreenName.MainMenu;
        
        // go backwards through previous screens. Index is 1 so we start checking the second to last screen 
        for (int i = 1; i < singleScreenHistory.Count; i++) {
            if (acceptableScreens == null || acceptableScreens.Contains(singleScreenHistory[i])) {
                screenToShow = singleScreenHistory[i];
                break;
            }
        }
        
        ShowScreen(screenToShow);
    }

    public void SetScreenActive(ScreenName name, bool active = true, ScreenActiveCallback screenActiveCallback = null) {
        CoreSignals.HideAllTooltips.Dispatch();
        Log.Info(LogGroups.Gameplay, string.Format("{0} screen {1}", active ? "Showing" : "Hiding", name));

        var screenScene = GetScreenScene(name);

        // Activating/deactivating a screen that is additive requires a trigger to update its state, yet doesn't exist for some screens
        // One that comes to mind is the character page can be activated/deactivated by the class select screen on its own.
        if ((screenScene != null) && 
            (screenScene.loadMode != LoadScreenMode.Additive) && 
            (GetScreenActive(name) != active)) {
            // don't start loading screens of something that is already active
            if (active) {
                LoadingScreen.AddTask(new LoadScreen(name, active, screenActiveCallback));
            }
            else {
                DoSetScreenActive(name, false, false, screenActiveCallback: screenActiveCallback);
            }
        }
        else {
            DoSetScreenActive(name, active, false, screenActiveCallback: screenActiveCallback);
        }

        // History records only Single screens. Index 0 is always the most recent, and each name
        // appears at most once.
        if ((screenScene != null) &&
            (screenScene.loadMode == LoadScreenMode.Single) &&
            (active)) {
            singleScreenHistory.Remove(name);
            singleScreenHistory.Insert(0, name);
        }
    }

    public void SetScreenActiveFromLoadingScreen(LoadScreen loadingScreenTask) {
        DoSetScreenActive(
            loadingScreenTask.name,
            loadingScreenTask.active,
            true,
            loadingScreenTask.DoesAllowScreenInitialization(),
            loadingScreenTask.screenActiveEndTaskCallback);
    }

    void DoSetScreenActive(ScreenName name, bool active, bool loadSceneAsync, bool allowInitialization = true, ScreenActiveCallback screenActiveCallback = null) {
        ScreenData data = GetScreenData(name, true);
        data.active = active;
        data.allowInitialization = allowInitialization;

        ScreenScene screenScene = GetScreenScene(name);

        // Activating a Single screen closes every other active screen first. A screen can keep
        // itself open by returning true from HandleBaseScreenChange.
        if (active && screenScene != null && screenScene.loadMode == LoadScreenMode.Single) {
            CloseOtherScreens(data.name);
        }

        // The callback lists are copied and cleared before invoking, so a callback that registers
        // a new callback for the same screen is kept for the next deactivation. It is not run in
        // this pass, and the list is never modified while being iterated.
        if (!active && HasBeforeDeactivateCallbacks(name)) {
            List<ScreenActiveCallback> callbacks = new List<ScreenActiveCallback>(beforeDeactivateCallbacks[name]);
            beforeDeactivateCallbacks[name].Clear();

            foreach (var callback in callbacks) {
                callback.Invoke(data.screen);
            }
        }

        // A screen that is already registered is toggled immediately. Otherwise an activation
        // starts or joins a scene load, and the callback runs once RegisterScreen sees the screen.
        if (data.screen != null) {
            SetScreenObjectActive(data);
            if (screenActiveCallback != null) {
                screenActiveCallback.Invoke(data.screen);
            }
            // alwaysUnload scenes are unloaded only after the deactivation callback has run
            // against the live screen.
            if (!active && screenScene != null && screenScene.alwaysUnload) {
                this.UnloadScene(data, false);
            }
        }
        else if (active) {
            // While a load is in flight, callbacks are chained onto the pending delegate, so every
            // requester is notified when the screen registers.
            if (data.loading) {
                // screen is still loading and we just need to update our callback
                data.loadCallback += screenActiveCallback;
            }
            else {
                if (TryToLoadScreenFromScene(name, loadSceneAsync)) {
                    data.loading = true;
                    data.loadCallback = screenActiveCallback;
                }
                else {
                    // No scene could be loaded, because no ScreenScene exists or the scene is
                    // already loaded. Any pending activate callbacks fire right away with a
                    // possibly null screen.
                    if (activateCallbacks.ContainsKey(name)) {
                        var callbackList = activateCallbacks[name];
                        foreach (var callback in callbackList) {
                            callback.Invoke(data.screen);
                        }
                        callbackList.Clear();
                    }
                }
            }

            // Activate callbacks queued through OnScreenActivated before the load started are
            // moved onto the load callback, so they fire once with the registered screen.
            if (data.loading && activateCallbacks.ContainsKey(name)) {
                var callbackList = activateCallbacks[name];
                foreach (var callback in callbackList) {
                    data.loadCallback += callback;
                }
                callbackList.Clear();
            }
        }
        else if (screenActiveCallback != null) {
            screenActiveCallback.Invoke(null);
        }

        if (!active && HasDeactivateCallbacks(name)) {
            List<ScreenActiveCallback> callbacks = new List<ScreenActiveCallback>(deactivateCallbacks[name]);
            deactivateCallbacks[name].Clear();
            
            foreach (var callback in callbacks) {
                callback.Invoke(data.screen);
            }
        }
    }

    
    public void ToggleScreenActive(ScreenName name, ScreenManager.ScreenActiveCallback callback = null) {
        SetScreenActive(name, !GetScreenActive(name), callback);
    }

    public void OnScreenActivated(ScreenName name, ScreenActiveCallback callback) {
        ScreenData data = GetScreenData(name, false);

        if (data != null && data.screen != null && data.active) {
            callback.Invoke(data.screen);
            return;
        }
        else if (data != null && data.loading && data.active) {
            data.loadCallback += callback;
            return;
        }
        
        if (!activateCallbacks.ContainsKey(name)) {
            activateCallbacks[name] = new List<ScreenActiveCallback>();
        }
        activateCallbacks[name].Add(callback);
    }

    public void OnBeforeScreenCompleted(ScreenName name, ScreenActiveCallback callback) {
        if (!beforeDeactivateCallbacks.ContainsKey(name)) {
            beforeDeactivateCallbacks[name] = new List<ScreenActiveCallback>();
        }
        beforeDeactivateCallbacks[name].Add(callback);
    }

    public bool HasBeforeDeactivateCallbacks(ScreenName name) {
        return beforeDeactivateCallbacks.TryGetValue(name, out var callbacks) && callbacks.Count > 0;
    }

    public void ClearAllCallbacks(ScreenName name) {
        if (activateCallbacks.TryGetValue(name, out var activationCallbacks)) {
            activationCallbacks.Clear();
        }

        if (deactivateCallbacks.TryGetValue(name, out var deactivationCallbacks)) {
            deactivationCallbacks.Clear();
        }

        if (beforeDeactivateCallbacks.TryGetValue(name, out var beforeDeactivationCallbacks)) {
            beforeDeactivationCallbacks.Clear();
        }
    }

    public void OnScreenCompleted(ScreenName name, ScreenActiveCallback callback) {
        if (!deactivateCallbacks.ContainsKey(name)) {
            deactivateCallbacks[name] = new List<ScreenActiveCallback>();
        }
        deactivateCallbacks[name].Add(callback);
    }

    public bool HasDeactivateCallbacks(ScreenName name) {
        return deactivateCallbacks.TryGetValue(name, out var callbacks) && callbacks.Count > 0;
    }

    bool TryToLoadScreenFromScene(ScreenName name, bool loadSceneAsync) {
        var screenScene = GetScreenScene(name);
        // This returns true only when a load was actually started. A true result is what marks the
        // ScreenData as loading.
        if (screenScene != null && LoadSceneIfNotLoaded(screenScene, screenScene.loadMode, loadSceneAsync)) {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Screen scenes are always loaded additively. Single mode is emulated by unloading the other
    /// screens' scenes first, except those in scenesToKeepLoaded.
    /// </summary>
    bool LoadSceneIfNotLoaded(ScreenScene screenScene, LoadScreenMode loadSceneMode, bool loadSceneAsync) {
        if (!GetSceneLoaded(screenScene.sceneName)) {
            if (loadSceneMode == LoadScreenMode.Single) {
                UnloadOtherScenes(screenScene.name);
            }

            if (loadSceneAsync) {
                SceneManager.LoadSceneAsync(screenScene.sceneName, LoadSceneMode.Additive);
            }
            else {
                SceneManager.LoadScene(screenScene.sceneName, LoadSceneMode.Additive);
            }
            return true;
        }
        return false;
    }

    bool GetSceneLoaded(string sceneName) {
        var scene = SceneManager.GetSceneByName(sceneName);
        return scene.IsValid() && scene.isLoaded;
    }

    void OnSceneLoaded(Scene scene, LoadSceneMode mode) {
        var screenScene = screenScenes.Find(s => s.sceneName == scene.name);
        // A Single screen's scene becomes the active scene, so objects instantiated afterwards
        // land in that scene.
        if (screenScene != null && screenScene.loadMode == LoadScreenMode.Single) {
            SceneManager.SetActiveScene(scene);
        }

        this.loadingScreen?.UpdateCameraEnabled();
    }

    void OnSceneUnloaded(Scene scene) {
        this.loadingScreen?.UpdateCameraEnabled();
    }

    /// <summary>
    /// Only screens that already have ScreenData are considered. A scene loaded some other way is
    /// never unloaded here, apart from the "start" scene.
    /// </summary>
    void UnloadOtherScenes(ScreenName targetScreenName) {
        foreach (var otherScreen in screens) {
            if (otherScreen.name != targetScreenName) {
                var otherScene = GetScreenScene(otherScreen.name);
                if (otherScene != null && !scenesToKeepLoaded.Contains(otherScene.sceneName)) {
                    if (GetSceneLoaded(otherScene.sceneName)) {
                        UnloadScene(otherScreen);
                    }
                }
            }
        }

        // unload the start scene that spawns our default eventsystem
        var start = SceneManager.GetSceneByName("start");
        if (start.IsValid()) {
            SceneManager.UnloadSceneAsync(start);
        }
    }
    
    /// <summary>
    /// This check compiles away unless one of these symbols is defined, so it costs nothing in
    /// other builds.
    /// </summary>
    [System.Diagnostics.Conditional("LANSALIX_DEVELOPMENT")]
    [System.Diagnostics.Conditional("LANSALIX_STAGING")]
    void VerifyScenesLoaded(params ScreenName[] screensOkToBeLoaded) {
        var unexpectedScenes = new HashSet<string>(Enumerable
            .Range(0, SceneManager.sceneCount).Select(sceneIndex => SceneManager.GetSceneAt(sceneIndex))
            .Where(scene => scene.isLoaded)
            .Select(scene => scene.name));

        unexpectedScenes.ExceptWith(scenesToKeepLoaded);
        
        // Screens without a ScreenScene contribute null here, and removing null from a set of
        // scene names is harmless.
        unexpectedScenes.ExceptWith(screensOkToBeLoaded.Select(screenName => GetScreenScene(screenName)?.sceneName));
        
        Log.Assert(unexpectedScenes.Count == 0, LogGroups.Engine, $"UnloadOtherScenes: We don't expect these scenes to be loaded: {string.Join(", ", unexpectedScenes)}");
    }

    public void UnloadScene(ScreenName screenName) {
        UnloadScene(GetScreenData(screenName, false), true);
    }

    /// <summary>
    /// Unloading happens only if the configured scene is loaded and matches the scene that the
    /// screen's canvas actually lives in. Otherwise it is a no-op.
    /// </summary>
    void UnloadScene(ScreenData screenData, bool screenNotLoadedAllowed = false) {
        if (screenData == null) return;
        ScreenScene screenScene = GetScreenScene(screenData.name);

        if (screenScene == null) {
            return;
        }
        
        if (!GetSceneLoaded(screenScene.sceneName)) return;
        var screenSceneInstance = screenData.scene;
        if (!screenSceneInstance.IsValid())
        {
            return;
        }
        if (screenSceneInstance.name != screenScene.sceneName) {
            return;
        }
        SceneManager.UnloadSceneAsync(screenSceneInstance);
    }

    void CloseOtherScreens(ScreenName newScreenName) {
        // Iteration is over a pooled copy, because SetScreenActive can add entries to screens
        // while this loop runs.
        using (GenericPools.GetList<ScreenData>(out var screensToClose, screens)) {
            foreach (var screen in screensToClose) {
                if (screen.name != newScreenName && screen.active) {
                    var handlesChanges = false;
                    if (screen.screen != null) {
                        handlesChanges = screen.screen.HandleBaseScreenChange();
                    }
                    if (!handlesChanges) {
                        SetScreenActive(screen.name, false);
                    }
                }
            }
        }
    }

    public bool GetScreenActive(ScreenName name) {
        var screenData = GetScreenData(name, false);
        return (screenData != null) && screenData.active;
    }

    public bool IsScreenActiveThatCausesWaitBeforeShowingFtue() {
        return GetScreenActive(ScreenName.Settings) || GetScreenActive(ScreenName.Minimap);
    }

    public bool GetScreenNavigatable(ScreenName name) {
        var screenData = GetScreenData(name, false);
        return (screenData != null) && (screenData.screen != null) && screenData.screen.AllowUINavigation();
    }

    public bool IsGameplayScreenActive() {
        return BASE_GAMEPLAY_SCREENS.Any(screenName => this.GetScreenActive(screenName));
    }

    /// <summary>
    /// This walks from the top down. An object counts as under the HUD only if the HUD is reached
    /// in Normal state before any screen whose scene contains the object.
    /// </summary>
    public bool IsObjectUnderHud(GameObject gameObject) {
        foreach (var screenData in activeScreensSorted) {
            if (screenData == null) {
                continue;
            }
            if (screenData.name == ScreenName.Hud) {
                return GetHudState() == Hud.State.Normal;
            }

            var screenScene = screenData.scene;
            if (gameObject.scene == screenScene) {
                // gameobject is being displayed under an opaque screen
                return false;
            }
        }

        return false;
    }

    public bool IsFullScreen(ScreenName screenName) {
        var screenScene = GetScreenScene(screenName);
        return (screenScene != null) && (screenScene.loadMode != LoadScreenMode.Additive);
    }

    public ScreenName GetTopFullScreen() {
        // Screens are ordered from Top->Bottom priority
        foreach (var screenData in activeScreensSorted) {
            if (IsFullScreen(screenData?.name ?? ScreenName.NONE)) {
                return screenData.name;
            }
        }
        
        return ScreenName.NONE;
    }

    /// <summary>
    /// The loading screen and the HUD never count as the top screen. The dialog screen is skipped
    /// only on request.
    /// </summary>
    public ScreenName GetTopScreen(bool ignoreDialog = false) {
        // Screens are ordered from Top->Bottom priority
        foreach (var screenData in activeScreensSorted) {
            var screenScene = GetScreenScene(screenData?.name ?? ScreenName.NONE);
            if (ignoreDialog && screenScene != null && screenScene.name == ScreenName.Dialog) {
                continue;
            }
            if (screenScene != null)
                if (screenScene.name != ScreenName.Loading && screenScene.name != ScreenName.Hud) {
                    return screenScene.name;
                }
        }
        
        return ScreenName.NONE;
    }

    public IScreen GetScreen(ScreenName name) {
        var screenData = GetScreenData(name, false);
        return screenData?.screen;
    }

    /// <summary>
    /// This returns the state from the highest screen that states a preference other than NONE.
    /// </summary>
    public Hud.State GetHudState() {
        foreach (var screenData in activeScreensSorted) {
            if (screenData != null && screenData.screen != null) {
                Hud.State state = screenData.screen.GetHudState();
                if (state != Hud.State.NONE) {
                    return state;
                }
            }
        }
        return Hud.State.NONE;
    }

    public void ShowNotificationDialog(string content, Action callback = null, Dialog.Anchor anchor = Dialog.Anchor.Center) {
        SetScreenActive(ScreenName.Dialog, true, (screen) => {
            (screen as DialogScreen).ShowNotificationDialog(content, callback, anchor);
        });
    }

    public void ShowConfirmationDialog(string content, Action confirmCallback = null, Action cancelCallback = null, Dialog.Anchor anchor = Dialog.Anchor.Center, bool defaultIsButton1 = false) {
        SetScreenActive(ScreenName.Dialog, true, (screen) => {
            (screen as DialogScreen).ShowConfirmationDialog(content, confirmCallback, cancelCallback, anchor, defaultIsButton1);
        });
    }

    public void ShowDialog(Dialog.Data data, CutoutOverlay.Data cutoutData = null) {
        SetScreenActive(ScreenName.Dialog, true, (screen) => {
            var dialogScreen = screen as DialogScreen;
            dialogScreen.ShowDialog(data);
            if (cutoutData != null) {
                dialogScreen.ShowCutout(cutoutData);
            }
        });
    }

    /// <summary>
    /// Handlers are appended with += so existing close and base-change callbacks on the data still
    /// run. dialogInstantiated is assigned with = and replaces any previous value.
    /// </summary>
    public IEnumerator WaitForDialog(Dialog.Data data, CutoutOverlay.Data cutoutData = null, bool continueIfBaseScreenChanges = false) {
        bool dialogClosed = false;
        data.callbackClose += (Dialog _) => {
            dialogClosed = true;
        };
        bool baseScreenChanged = false;
        data.callbackBaseScreenChanged += () => {
            baseScreenChanged = true;
        };
        Dialog dialog = null;
        data.dialogInstantiated = (Dialog dialogInst) => {
            dialog = dialogInst;
        };

        ShowDialog(data, cutoutData);

        yield return new WaitUntil(() => {
            return dialogClosed || baseScreenChanged;
        });

        if (cutoutData != null) {
            (GetScreen(ScreenName.Dialog) as DialogScreen)?.ClearCutout();
        }

        // Without continueIfBaseScreenChanges, the coroutine waits forever from here on. It is
        // expected to be stopped when its owner unloads.
        if (baseScreenChanged && !continueIfBaseScreenChanges) {
            // The caller must handle the base screen changed event, or we should continue.
            // Otherwise, fall through this loop forever.  We expect this coroutine to be unloaded.
            yield return new WaitForeverExpectingToBeUnloaded($"WaitForDialog: [{data.content}] Base screen has changed, which has left a coroutine waiting infinitely.  In the caller to WaitForDialog, set continueIfBaseScreenChanges to true and set callbackBaseScreenChanged if special handling needs to be done.");
        }
    }

    public void ShowWaitingDialog(string message, System.Action<Dialog> onDialogInstantiated = null, System.Action onCancel = null) {
        Dialog.Data waitingDialogData = new Dialog.Data() {
            content = message,
            button1Text = "Cancel".Localize(),
            closeAutomatically = true,
            dialogInstantiated = (Dialog dialog) => { onDialogInstantiated?.Invoke(dialog); },
            callback1 = () => { onCancel?.Invoke(); },
        };
        ShowDialog(waitingDialogData);
    }

    void RefreshScreenStack() {
        // The sorted dictionary iterates Bottom to LoadingScreen, so reversing the flattened list
        // gives Top-first order. Every loop over activeScreensSorted relies on index 0 being the
        // highest priority.
        activeScreensSorted = activeScreensByPriority
            .SelectMany(kvp => kvp.Value)
            .Reverse()
            .ToList();
        int canvasSortOrder = 0;

        // Canvas sort orders are assigned bottom-up, so higher priorities draw on top. Each bucket
        // gets a gap of 10: with two Bottom screens and one Low screen, the orders are 0, 1, then
        // 12.
        foreach (var screenDataEntry in activeScreensByPriority) {
            foreach (var screenData in screenDataEntry.Value) {
                Canvas canvas = screenData.canvas;
                // Only overlay canvases are renumbered. The loading screen is skipped so it keeps
                // its own sort order and stays above everything else.
                if (canvas != null && 
                    (canvas.renderMode == UnityEngine.RenderMode.ScreenSpaceOverlay) && 
                    (screenData.name != ScreenName.Loading)) {

                    canvas.sortingOrder = canvasSortOrder;
                    ++canvasSortOrder;
                }
            }
            // give a little buffer per category
            canvasSortOrder += 10;
        }
    }
    void OnInputMappingSignaled(CoreInputControlMapping mapping) {

        // While undo mode is on, real input stops here. OnGameUISignaled separately lets fake
        // mappings through.
        if (this.saveManager != null && this.saveManager.IsInUndoMode) {
            return;
        }

        // Mappings whose id is not an enum are ignored, because the id is cast straight to
        // InputManager.Controls.
        if (!mapping.id.IsEnum()) {
            return;
        }

        IGameUIComponent triggeredUI = null;
        InputManager.Controls mappingID = (InputManager.Controls)(int)mapping.GetID();

        // UI based control
        if ((mappingID == InputManager.Controls.Submit) ||
            (mappingID == InputManager.Controls.ScrollUp) ||
            (mappingID == InputManager.Controls.ScrollDown) ||
            (mappingID == InputManager.Controls.Left) ||
            (mappingID == InputManager.Controls.Right) ||
            (mappingID == InputManager.Controls.Up) ||
            (mappingID == InputManager.Controls.Down)
        ) {
            triggeredUI = inputManager.GetSelectedGameUIComponent(mappingID == InputManager.Controls.Submit);
        }
        else if (mappingID == InputManager.Controls.ScrollWheel) {
            // If the mouse isn't over the Unity window, then don't send a ScrollWheel input
            if (!CoreUtil.INRANGE(Input.mousePosition.x, 0, Screen.width) ||
                !CoreUtil.INRANGE(Input.mousePosition.y, 0, Screen.height)) {
                return;
            }
        }
        else if (mappingID == InputManager.Controls.DoubleClicked ||
                 mappingID == InputManager.Controls.PointerPress ||
                 mappingID == InputManager.Controls.ShowCardPreview
        ) {
            triggeredUI = InputManager.GetGameUIComponentAtPosition(
                mapping.data.GetPos(), InputManager.Controls.NONE);
        }

        OnGameUISignaled(mapping, triggeredUI);
    }

    void OnGameUISignaled(CoreInputControlMapping mapping, IGameUIComponent triggeredUI) {
        if (LoadingScreen.IsApplicationQuitting()) {
            Log.Info(LogGroups.LoadingScreen, "According to LoadingScreen.IsApplicationQuitting(), the game is shutting down - skip forwarding all inputs");
            return;
        }
        InputManager.Controls triggeredMappingID = inputManager.ResolveTriggeredMappingID(mapping, triggeredUI);

        // The feedback shortcut is handled before the undo-mode check, so it works even in undo
        // mode.
        if (triggeredMappingID == InputManager.Controls.Feedback) {
            StartCoroutine(TakeScreenshotAndShowFeedbackUI());
#if LANSALIX_CHEATS_ALLOWED
        } else if (triggeredMappingID == InputManager.Controls.Cheat && !GetScreenActive(ScreenName.Cheat)) {
            SetScreenActive(ScreenName.Cheat);
#endif
        } else {
            if (this.saveManager != null) {
                if (this.saveManager.IsInUndoMode == true) {
                    if (mapping.fake == false) {
                        return;
                    }
                }
            }

            if (uiTooltipManager && uiTooltipManager.isActiveAndEnabled) {
                uiTooltipManager.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID, inputManager);
            }

            if (triggeredMappingID == InputManager.Controls.SecondaryTooltips) {
                CoreSignals.ShowSecondaryTooltips.Dispatch(mapping.gestureID == InputGesture.Pressed);
            }

            // Input goes from the top screen down, and stops at the first screen that reports it
            // handled it.
            foreach (var screenData in activeScreensSorted) {
                if (screenData != null && screenData.screen != null && screenData.screen.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID)) {
                    return;
                }
            }
        }
    }
    
    IEnumerator TakeScreenshotAndShowFeedbackUI() {
        // console platforms do not allow screenshots, hide this.
        if (CoreUtil.IsXboxBuild() || CoreUtil.IsPS5Build() || CoreUtil.IsSwitchBuild()) {
            yield break;
        }
        // The screenshot is taken before the debug windows close and the feedback screen opens,
        // waiting to the end of the frame.
        ScreenCapture.CaptureScreenshot(FeedbackEntryUI.ScreenshotPathFilePathRaw);
        yield return new WaitForEndOfFrame();
        
        // close the debug menu if it's open.
        saveManager?.CloseAllDebugWindows();
        
        ToggleScreenActive(ScreenName.FeedbackEntry);
    }

    public bool TryHandleSettingsInput(InputManager.Controls triggeredMappingID) {
        if (GameStateManager.IsFtueSequenceActive == false && 
            (triggeredMappingID == InputManager.Controls.Settings || triggeredMappingID == InputManager.Controls.Cancel)) {
            ToggleScreenActive(ScreenName.Settings);
            return true;
        }
        return false;
    }

    void OnInputModeChanged(InputDeviceType deviceID, InputDeviceType previousDeviceID) {
        // Switching from a pointer device to keyboard or gamepad restores a selection. Switching
        // the other way clears it, unless an input field holds focus.
        if ((deviceID == InputDeviceType.Keyboard || deviceID == InputDeviceType.Gamepad)&&
            (previousDeviceID != InputDeviceType.Keyboard && previousDeviceID != InputDeviceType.Gamepad)) {
            SelectDefaultGameObject(true, true);
        }
        else if ((deviceID != InputDeviceType.Keyboard && deviceID != InputDeviceType.Gamepad)&&
                 (previousDeviceID == InputDeviceType.Keyboard || previousDeviceID == InputDeviceType.Gamepad)) {
            if (!(inputManager.GetSelectedGameUIComponent(false) is GameUISelectableInputField)) {
                inputManager.DeselectedEventSystemGameObject();
            }
        }
        foreach (var screenData in activeScreensSorted) {
            if (screenData != null && screenData.screen != null) {
                screenData.screen.OnInputModeChanged(deviceID, previousDeviceID);
            }
        }
    }

    public void UpdateInteractable(bool skipDeselect = false) {
        bool allowInteractable = true;
        // Screens are ordered from Top->Bottom priority
        foreach (var screenData in activeScreensSorted) {
            if (screenData != null && screenData.screen != null) {
                screenData.screen.SetScreenInteractable(allowInteractable);
                if (allowInteractable && screenData.screen.DoesBlockInteractions()) {
                    allowInteractable = false;
                }
            }
        }

        // This relies on the result of GetSelectedGameUIComponent handling a null receiver, since
        // nothing is checked for null first.
        if (!skipDeselect && !inputManager.GetSelectedGameUIComponent(false).CanBeSelected()) {
            inputManager.DeselectedEventSystemGameObject();
        }

        if (inputManager.currentInputModeUsesNavigation) {
            SelectGameUIInActiveScreen();
        }
    }

    void UpdateVisible() {
        bool allowVisible = true;

        // Screens are ordered from Top->Bottom priority
        foreach (var screenData in activeScreensSorted) {
            ScreenScene screenScene = screenData != null ? GetScreenScene(screenData.name) : null;

            if (screenScene != null && screenData.screen != null) {
                if (
                    (screenScene.loadMode == LoadScreenMode.Single) ||
                    screenScene.loadMode == LoadScreenMode.AdditiveFullScreen
                ) {
                    screenData.screen.SetVisible(allowVisible);
                    allowVisible = false;
                }
            }
        }
    }

    public void SelectDefaultGameObject(bool keepCurSelection = false, bool useCurHighlighted = false, bool reselect = false) {
        if (!inputManager.currentInputModeUsesNavigation) {
            return;
        }

        // The current selection is kept only if it can still be selected. Otherwise the
        // mouse-highlighted element is used, then the default.
        if (keepCurSelection && inputManager.GetSelectedGameUIComponent(false).CanBeSelected()) {
            if (reselect) {
                inputManager.ReselectSelectedUI();
            }
        }
        else if (useCurHighlighted && InputManager.curHighlightedByMouse.CanBeSelected()) {
            inputManager.SelectGameUIComponent(InputManager.curHighlightedByMouse);
        }
        else {
            inputManager.SelectGameUIComponent(GetDefaultGameUISelectable(), true, reselect);
        }
    }

    /// <summary>
    /// The fallback order is the top navigable screen's preferred element, then the event system
    /// default, then any selectable in the scene.
    /// </summary>
    public IGameUIComponent GetDefaultGameUISelectable() {
        if (activeScreensSorted.Count == 0) {
            return null;
        }

        // Screens are ordered from Top->Bottom priority
        foreach (var screenData in activeScreensSorted) {
            if (screenData != null && screenData.screen != null && screenData.screen.AllowUINavigation()) {
                var gameUI = screenData.screen.GetUIToSelectWhenInteractable(true);
                if (gameUI != null) {
                    return gameUI;
                }
            }
        }

        var eventSystemDefault = inputManager.GetEventSystemDefaultGameUIComponent();
        if (eventSystemDefault.CanBeSelected()) {
            return eventSystemDefault;
        }

        foreach (var selectable in Selectable.allSelectablesArray) {
            var gameUI = selectable as IGameUIComponent;
            if (gameUI != null && gameUI.CanBeSelected()) {
                return gameUI;
            }
        }

        return null;
    }

    /// <summary>
    /// Selects the GameUI inside the highest screenData/screen that INTERACTS with its local screen - INFER FOCUS FOR THE USER
    /// </summary>
    void SelectGameUIInActiveScreen() {
        GameObject go = inputManager.GetSelectedGameUIComponent(false)?.component?.gameObject;
        foreach (var screenData in activeScreensSorted) {
            if (screenData != null && screenData.screen != null && screenData.screen.AllowUINavigation()) {
                // Nothing changes if the selection already lives in the highest navigable screen,
                // so focus is not pulled away from the current item.
                if (go != null && go.scene == screenData.scene) {
                    return;
                }
                var winner = screenData.screen.GetUIToSelectWhenInteractable(false);
                if (winner != null) {
                    inputManager.SelectGameUIComponent(winner);
                    return;
                }
            }
        }
    }

    public void TryShowCharacterDialogueScreen(DialogueTriggerType triggerType, DialogueSlotType dialogueSlot, DLC dlc) {
        var rolledDialogue = this.saveManager.FindDialogueToShow(triggerType, dialogueSlot, dlc);
        if (rolledDialogue == null) {
            return;
        }

        var dialogueData = this.saveManager.GetAllGameData().FindDialogueData(rolledDialogue.dialogueDataId, expectToFind: true);

        if (dialogueData == null) {
            return;
        }

        // Mute music when showing character dialogue, if the platform supports it.
        if (AppManager.PlatformServices.SupportsFeature(PlatformFeature.MuteMusicOnTransitions)) {
            AllGameManagers.Instance?.GetSoundManager()?.TransitionToSnapshot("Mute");
        }

        LoadingScreen.AddTask(new LoadCharacterDialogueAssets(dialogueData, LoadingScreen.DisplayStyle.Spinner, () => {
            this.ShowScreen(ScreenName.CharacterDialogue, (screen) => {
                (screen as CharacterDialogueScreen)?.ShowDialogue(dialogueData, null, true, dlc);
            });
        }));
    }

    public IEnumerator TryShowStoryDialogueScreens(DLC dlc, ScreenName fromScreenName) {
        // Story steps play in order until a condition fails, the run-setup filter rejects a step,
        // or the story cannot advance. Dialogue already seen is skipped, but the story still
        // advances past it.
        while (true) {
            var nextStory = saveManager.GetCurrentStoryProgressionData(dlc);
            if ((nextStory == null) ||
                !saveManager.IsUnlockCriteriaMet(nextStory.GetProgressionCondition(), true)) {
                break;
            }

            if ((fromScreenName == ScreenName.RunSetup ||
                fromScreenName == ScreenName.SoulSaviorRunSetup) &&
                !nextStory.AllowPlayingAtRunSetup()) {
                break;
            }

            var dialogueData = nextStory.GetDialogue();
            var hasSeenDialogue = saveManager.GetMetagameSave().IsDialogueCompleted(dialogueData.GetID(), dlc);
            if (!hasSeenDialogue) {
                yield return ShowStoryDialogueScreen(nextStory, dialogueData, dlc);
            }
            if (!saveManager.TryToAdvanceStory(dlc)) {
                // if progression failed, we cannot unlock anything new
                break;
            }
        }

        // Goal-only Railforged stories do not advance progression. Each is shown at most once,
        // when its condition is met and its dialogue is unseen.
        if (dlc == DLC.Railforged) {
            var goalOnlyRailforgedStories = saveManager.GetAllGameData().GetDialogueCollectionData().GetGoalOnlyProgressionRailforgedDatas();
            foreach (var storyProgressionData in goalOnlyRailforgedStories) {

                if ((fromScreenName == ScreenName.RunSetup ||
                    fromScreenName == ScreenName.SoulSaviorRunSetup) &&
                    !storyProgressionData.AllowPlayingAtRunSetup()) {
                    // filters out non-matched values
                    continue;
                }

                var dialogueData = storyProgressionData.GetDialogue();
                var hasSeenDialogue = saveManager.GetMetagameSave().IsDialogueCompleted(dialogueData.GetID(), dlc);
                if (!hasSeenDialogue) {
                    var passesUnlockCriteria = saveManager.IsUnlockCriteriaMet(storyProgressionData.GetProgressionCondition(), true);
                    if (passesUnlockCriteria) {
                        yield return ShowStoryDialogueScreen(storyProgressionData, dialogueData, dlc);
                    }
                }
            }
        }
    }

    IEnumerator ShowStoryDialogueScreen(StoryProgressionData storyProgressionData, DialogueData dialogueData, DLC dlc) {
        bool showingDialogue = true;
        LoadingScreen.AddTask(new LoadCharacterDialogueAssets(dialogueData, LoadingScreen.DisplayStyle.Spinner, () => {
            this.ShowScreen(ScreenName.CharacterDialogue, (screen) => {
                (screen as CharacterDialogueScreen)?.ShowDialogue(dialogueData, storyProgressionData.GetReward(), true, dlc);
            });
            // The completion callback is registered only after the assets finish loading. The wait
            // below ends when the dialogue screen deactivates.
            OnScreenCompleted(ScreenName.CharacterDialogue, (screen) => {
                showingDialogue = false;
            });
        }));
        yield return new WaitWhile(() => {
            return showingDialogue;
        });
    }

    public void ShowStoryEventScreen(StoryEventData storyEventData, bool isRegionRun, Action screenActiveCallback = null) {
        LoadingScreen.AddTask(new LoadStoryEventAssets(storyEventData, isRegionRun, LoadingScreen.DisplayStyle.FullScreen, () => {
            this.ShowScreen(ScreenName.StoryEvent, (screen) => {
                (screen as StoryEventScreen).SetupStory(storyEventData);
                // Follow-up events are queued only once the story screen is active and set up.
                this.saveManager.QueueFollowupEvents(storyEventData);
                screenActiveCallback?.Invoke();
            });
        }));
    }

    public void PaxDemoGoToIntroScreen() {
        this.saveManager.ResetSave(RunType.Class, string.Empty);
        this.saveManager.ResetSave(RunType.Daily, string.Empty);
        this.saveManager.ResetSave(RunType.MalickaChallenge, string.Empty);
        this.ReturnToStartScreen();
    }
}
