/*
 * Runs queued loading tasks behind one shared overlay, fading a full-screen image or showing a
 * spinner according to the highest style any task asks for. Static entry points such as AddTask
 * put tasks into a static pending queue until an instance initializes, then forward them to that
 * instance's queues. TryToDoNextTask drives a four-state fade machine. It is called after each
 * task is added and after each fade finishes. A separate flush queue takes priority over the
 * normal queue. Application quit is held back until a save pass has run through these queues,
 * unless a replay file path is set.
 */
using DG.Tweening;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using LansaLix;
using LansaLix.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.SceneManagement;
using UnityEngine.Scripting;
using UnityEngine.UI;

#nullable disable
namespace LansaLix.Loading
{
  public sealed class LoadingScreen : UIScreen
  {
    /// <summary>
    /// The style currently on screen. FadeIn and TransferToStyle set it, and the fade-in/fade-out
    /// tables pick their routine from it.
    /// </summary>
    private LoadingScreen.DisplayStyle _style = LoadingScreen.DisplayStyle.FullScreen;
    private LoadingScreen.Queue _queue = new LoadingScreen.Queue("Normal");
    /// <summary>
    /// Receives flushable tasks while saves are being gathered, and flush copies made by
    /// FlushSavesInst. While it has any task, TryToDoNextTask does not advance the normal queue or
    /// its fade state.
    /// </summary>
    private LoadingScreen.Queue _flushQueue = new LoadingScreen.Queue("Flush");
    /// <summary>
    /// Static so AddTask works before any instance exists. Initialize drains it into the instance's
    /// queue, and GetQueue answers queries from it until then.
    /// </summary>
    private static LoadingScreen.Queue _pendingQueue = new LoadingScreen.Queue("Pending");
    [SerializeField]
    [AssertNotNull]
    private Image fader;
    [SerializeField]
    [AssertNotNull]
    private GameObject screenArt;
    [SerializeField]
    [AssertNotNull]
    private Spinner spinnerCenter;
    [SerializeField]
    [AssertNotNull]
    private Spinner spinnerBackground;
    [SerializeField]
    [AssertNotNull]
    private Camera sceneCamera;
    /// <summary>
    /// Filled in and cleared through the provider callbacks. CanInitialize waits until all four of
    /// these are mapped.
    /// </summary>
    private SaveManager _saveManager;
    private StoryManager _storyManager;
    private ScreenManager _screenManager;
    private RunHistoryManager _runHistoryManager;
    /// <summary>
    /// Cycles Hidden, FadingInToShow, FullyShowing, FadingOutFromShowing, then back to Hidden. From
    /// FadingOutFromShowing it can also return straight to FadingInToShow.
    /// </summary>
    private LoadingScreen.State _state;
    /// <summary>
    /// Pending tween and frame delay whose completion callbacks advance the state. KillTween stops
    /// both, so a new fade cancels any earlier fade's callbacks.
    /// </summary>
    private Tweener _fadeTweener;
    private DelayForFrames _fadeOutDelay;
    /// <summary>
    /// While true, AddTaskInst sends flushable tasks to the flush queue and drops all others with a
    /// warning.
    /// </summary>
    private bool _isGatheringSavesToFlush;
    /// <summary>
    /// Non-null once the save-before-quit coroutine has been started. Nothing here resets it, so
    /// WantsToQuit starts that coroutine at most once per instance.
    /// </summary>
    private CoroutineController _savingBeforeQuitCoroutine;
    private bool _isSavingBeforeQuitDone;
    private bool _isApplicationQuitting;
    private float _maxMemoryUsed;
    private float _timeBeginLoading;
    private SelectablesCollection _selectablesCollection;
    /// <summary>
    /// Set in Initialize and cleared in OnDestroy. Every static entry point checks it for null
    /// first.
    /// </summary>
    private static LoadingScreen _loadingScreenInst;
    /// <summary>
    /// Read after each full-screen fade-out to decide whether to turn the garbage collector off for
    /// gameplay. OnFadeInDone always turns it back on.
    /// </summary>
    private static bool _gcEnabledDuringGameplay = true;
    private const float TWEEN_IN_DURATION = 0.5f;
    private const float TWEEN_OUT_DURATION = 0.5f;
    private const bool SHOW_SCREEN_ART = true;
    private const int DEFAULT_NUM_EXTRA_FRAMES = 5;
    /// <summary>
    /// Screens that keep input blocked during a fade-out while they are active; see
    /// CurrentScreenBlocksInputWhileTransitioningIn.
    /// </summary>
    private static readonly ScreenName[] _screensThatBlockInputWhileTransitioningIn = new ScreenName[]
    {
      ScreenName.Map,
      ScreenName.SoulSaviorMap,
      ScreenName.BattleIntro,
      ScreenName.Game,
      ScreenName.MainMenu,
      ScreenName.StoryEvent,
      ScreenName.ChampionUpgrade
    };
    
    private Dictionary<LoadingScreen.DisplayStyle, System.Action> _fadeInAction;
    private Dictionary<LoadingScreen.DisplayStyle, System.Action> _fadeOutAction;

    /// <summary>
    /// Maps each style to its fade-in routine. BackgroundInvisible and Dialog show nothing and
    /// finish at once. Background and Spinner show the background spinner and finish at once.
    /// BackgroundFullScreen and FullScreen tween the fader. The Default and Hidden aliases share
    /// keys with Background and BackgroundInvisible.
    /// </summary>
    private Dictionary<LoadingScreen.DisplayStyle, System.Action> FadeInAction
    {
      get
      {
        Dictionary<LoadingScreen.DisplayStyle, System.Action> fadeInAction = this._fadeInAction;
        if (fadeInAction == null)
        {
          fadeInAction = new Dictionary<LoadingScreen.DisplayStyle, System.Action>();
          fadeInAction[LoadingScreen.DisplayStyle.BackgroundInvisible] = new System.Action(FadeInImmediate);
          fadeInAction[LoadingScreen.DisplayStyle.Background] = new System.Action(FadeInSpinner);
          fadeInAction[LoadingScreen.DisplayStyle.BackgroundFullScreen] = new System.Action(FadeInFullScreen);
          fadeInAction[LoadingScreen.DisplayStyle.Spinner] = new System.Action(FadeInSpinner);
          fadeInAction[LoadingScreen.DisplayStyle.Dialog] = new System.Action(FadeInImmediate);
          fadeInAction[LoadingScreen.DisplayStyle.FullScreen] = new System.Action(FadeInFullScreen);
        }
        return fadeInAction;
      }
    }

    /// <summary>
    /// Only the two full-screen styles animate out. Every other style completes its fade-out on the
    /// same call.
    /// </summary>
    private Dictionary<LoadingScreen.DisplayStyle, System.Action> FadeOutAction
    {
      get
      {
        Dictionary<LoadingScreen.DisplayStyle, System.Action> fadeOutAction = this._fadeOutAction;
        if (fadeOutAction == null)
        {
          fadeOutAction = new Dictionary<LoadingScreen.DisplayStyle, System.Action>();
          fadeOutAction[LoadingScreen.DisplayStyle.BackgroundInvisible] = new System.Action(FadeOutImmediate);
          fadeOutAction[LoadingScreen.DisplayStyle.Background] = new System.Action(FadeOutImmediate);
          fadeOutAction[LoadingScreen.DisplayStyle.BackgroundFullScreen] = new System.Action(FadeOutFullScreen);
          fadeOutAction[LoadingScreen.DisplayStyle.Spinner] = new System.Action(FadeOutImmediate);
          fadeOutAction[LoadingScreen.DisplayStyle.Dialog] = new System.Action(FadeOutImmediate);
          fadeOutAction[LoadingScreen.DisplayStyle.FullScreen] = new System.Action(FadeOutFullScreen);
        }
        return fadeOutAction;
      }
    }

    /// <summary>Number of extra frames during transition</summary>
    public static int NumExtraFrames { get; set; } = LoadingScreen.DEFAULT_NUM_EXTRA_FRAMES;

    public SaveManager SaveManager => this._saveManager;

    public StoryManager StoryManager => this._storyManager;

    public ScreenManager ScreenManager => this._screenManager;

    public AssetLoadingManager AssetLoadingManager => this.assetLoadingManager;

    public AllGameManagers AllGameManagers => this.allGameManagers;

    public static Signal TransitionStartingSignal { get; } = new Signal();

    /// <summary>Dispatched when the <see cref="T:LansaLix.Loading.LoadingScreen" /> was just dismissed</summary>
    public static Signal TransitionCompleteSignal { get; } = new Signal();

    /// <summary>
    /// Wraps Unity's GarbageCollector.GCMode so every switch in this class goes through one place.
    /// </summary>
    private static GarbageCollector.Mode GCMode
    {
      get => GarbageCollector.GCMode;
      set
      {
        GarbageCollector.Mode gcMode = GarbageCollector.GCMode;
        GarbageCollector.GCMode = value;
      }
    }

    /// <summary>
    /// Setting this changes the collector mode at once and also stores the choice for the next
    /// full-screen fade-out to reapply.
    /// </summary>
    public static bool GcEnabledDuringGameplay
    {
      get => LoadingScreen._gcEnabledDuringGameplay;
      set
      {
        LoadingScreen._gcEnabledDuringGameplay = value;
        LoadingScreen.GCMode = LoadingScreen._gcEnabledDuringGameplay ? GarbageCollector.Mode.Enabled : GarbageCollector.Mode.Disabled;
      }
    }

    /// <summary>
    /// Hooks the quit request once at startup so WantsToQuit can hold the quit back. In replay
    /// mode, where a replay file path is set, quitting is not intercepted.
    /// </summary>
    [RuntimeInitializeOnLoadMethod]
    private static void RunOnStart()
    {
      if (!string.IsNullOrEmpty(AppManager.ReplayFilePath))
        return;
      Application.wantsToQuit += new Func<bool>(LoadingScreen.WantsToQuit);
    }

    /// <summary>
    /// Starts with every visual hidden and the fader at alpha 0. The first full-screen fade-in
    /// therefore runs the whole 0.5 s.
    /// </summary>
    private void Awake()
    {
      this.HideAll();
      this.fader.color = this.fader.color.SetAlpha(0.0f);
    }

    /// <summary>
    /// Clears the singleton so static calls fall back to the pending queue. It also stops pending
    /// fade callbacks so they do not run after destruction.
    /// </summary>
    protected override void OnDestroy()
    {
      base.OnDestroy();
      Log.Assert(LoadingScreen._loadingScreenInst == this, LogGroups.LoadingScreen, "_loadingScreenInst == this");
      LoadingScreen._loadingScreenInst = null;
      this.KillTween();
    }

    public override ScreenName GetScreenName() => ScreenName.Loading;

    public override Hud.State GetHudState() => Hud.State.NONE;

    public override bool AllowUINavigation() => false;

    public override bool HandleBaseScreenChange() => true;

    public override SelectablesCollection GetSelectablesCollection() => this._selectablesCollection;

    /// <summary>
    /// Determine whether the loading screen is currently fading over all the content and blocking user interaction.
    /// </summary>
    public override bool DoesBlockInteractions()
    {
      // Not blocking when hidden or when the style does not block. While fading out, input stays
      // blocked only if one of the listed screens is active.
      if (!LoadingScreen.IsDisplaying() || !this._style.DoesBlockInteractions())
        return false;
      return this._state != LoadingScreen.State.FadingOutFromShowing || this.CurrentScreenBlocksInputWhileTransitioningIn();
    }

    /// <summary>
    /// A listed screen counts if it is active and either is not a full screen or is the top full
    /// screen. A full-screen Map that is active but covered by another full screen does not count.
    /// </summary>
    private bool CurrentScreenBlocksInputWhileTransitioningIn()
    {
      bool blocksInput = false;
      ScreenName topFullScreen = this.screenManager.GetTopFullScreen();
      for (int index = 0; index < LoadingScreen._screensThatBlockInputWhileTransitioningIn.Length; ++index)
      {
        ScreenName screenName = LoadingScreen._screensThatBlockInputWhileTransitioningIn[index];
        if ((!this.screenManager.IsFullScreen(screenName) || screenName == topFullScreen) && this.screenManager.GetScreenActive(screenName))
        {
          blocksInput = true;
          break;
        }
      }
      return blocksInput;
    }

    public override ScreenManager.ScreenPriority GetScreenPriority() => ScreenManager.ScreenPriority.LoadingScreen;

    public override void NewProviderAvailable(IProvider provider)
    {
      base.NewProviderAvailable(provider);
      provider.MapProvider<SaveManager>(ref this._saveManager);
      provider.MapProvider<StoryManager>(ref this._storyManager);
      provider.MapProvider<ScreenManager>(ref this._screenManager);
      provider.MapProvider<RunHistoryManager>(ref this._runHistoryManager);
    }

    public override void ProviderRemoved(IProvider removeProvider)
    {
      base.ProviderRemoved(removeProvider);
      removeProvider.UnmapProvider<SaveManager>(ref this._saveManager);
      removeProvider.UnmapProvider<StoryManager>(ref this._storyManager);
      removeProvider.UnmapProvider<ScreenManager>(ref this._screenManager);
      removeProvider.UnmapProvider<RunHistoryManager>(ref this._runHistoryManager);
    }

    protected override bool CanInitialize()
    {
      // Initialize runs only once the asset loading manager and all four mapped managers are
      // present.
      return base.CanInitialize() && this.assetLoadingManager != null && this._saveManager != null && this._storyManager != null && this._screenManager != null && this._runHistoryManager != null;
    }

    /// <summary>
    /// Asserts there is a single instance before registering it. Pending blocking tasks are moved
    /// in FIFO order, then non-blocking ones, which AddTaskInst starts right away. Each move calls
    /// TryToDoNextTask, and one more call runs in case nothing was pending.
    /// </summary>
    protected override void Initialize()
    {
      base.Initialize();
      Log.Assert(LoadingScreen._loadingScreenInst == null, LogGroups.LoadingScreen, "");
      LoadingScreen._loadingScreenInst = this;
      foreach (LoadingTask task in LoadingScreen._pendingQueue.tasks)
        this.AddTaskInst(task);
      LoadingScreen._pendingQueue.tasks.Clear();
      foreach (LoadingTask nonBlockingTask in LoadingScreen._pendingQueue.tasksNonBlocking)
        this.AddTaskInst(nonBlockingTask, false);
      LoadingScreen._pendingQueue.tasksNonBlocking.Clear();
      this.TryToDoNextTask();
      this._selectablesCollection = new SelectablesCollection(this.transform);
      this._selectablesCollection.SetDebugRootTransform(this.transform);
    }

    public static void SetBoostAtStartup()
    {
    }

    public static bool IsDisplaying()
    {
      // True in every state except Hidden, including both fading states.
      return LoadingScreen._loadingScreenInst != null && LoadingScreen._loadingScreenInst._state != LoadingScreen.State.Hidden;
    }

    /// <summary>
    /// Get the current display style, which is the highest priority style requested by the currently active tasks
    /// </summary>
    public static LoadingScreen.DisplayStyle GetDisplayStyle()
    {
      // Falls back to Background when no instance exists yet.
      return LoadingScreen._loadingScreenInst == null ? LoadingScreen.DisplayStyle.Background : LoadingScreen._loadingScreenInst._style;
    }

    public override bool ApplyScreenInput(
      CoreInputControlMapping mapping,
      IGameUIComponent triggeredUI,
      InputManager.Controls triggeredMappingID)
    {
      // Reports input through the same rules as DoesBlockInteractions.
      return this.DoesBlockInteractions();
    }

    /// <summary>
    /// Runs only when a fade-out ends with no tasks left. It resets NumExtraFrames, so a custom
    /// frame count set by a caller lasts for a single transition.
    /// </summary>
    private void OnStopDisplaying()
    {
      if (this.screenManager != null)
        this.screenManager.UpdateInteractable(true);
      LoadingScreen.NumExtraFrames = LoadingScreen.DEFAULT_NUM_EXTRA_FRAMES;
      LoadingScreen.TransitionCompleteSignal.Dispatch();
    }

    private static LoadingScreen.Queue GetQueue()
    {
      // Before an instance exists, task queries look at the pending queue.
      return LoadingScreen._loadingScreenInst != null ? LoadingScreen._loadingScreenInst._queue : LoadingScreen._pendingQueue;
    }

    /// <summary>
    /// Without an instance, the task is only stored, and even non-blocking tasks do not start until
    /// Initialize forwards them.
    /// </summary>
    public static void AddTask(LoadingTask task, bool blocking = true)
    {
      if (LoadingScreen._loadingScreenInst == null)
      {
        if (blocking)
          LoadingScreen._pendingQueue.AddTask(task);
        else
          LoadingScreen._pendingQueue.AddNonBlockingTask(task, null);
      }
      else
        LoadingScreen._loadingScreenInst.AddTaskInst(task, blocking);
    }

    /// <summary>
    /// Coroutine helper: queues the task, then yields each frame until the task reports done.
    /// </summary>
    public static IEnumerator AddTaskAndWait(LoadingTask task, bool blocking = true)
    {
      LoadingScreen.AddTask(task, blocking);
      yield return new WaitUntil(() => task.IsDone());
    }

    /// <summary>
    /// Checks a snapshot of the blocking tasks only. Non-blocking tasks are never included here.
    /// </summary>
    public static bool HasTask<T>(bool includeActive = true) where T : LoadingTask
    {
      IEnumerator<LoadingTask> enumerator = LoadingScreen.GetEnumerator(includeActive);
      while (enumerator.MoveNext())
      {
        if (enumerator.Current is T)
          return true;
      }
      return false;
    }

    public static IEnumerator<LoadingTask> GetEnumerator(
      bool includeActive = true,
      bool includeNonBlocking = false)
    {
      return LoadingScreen.GetQueue().GetEnumerator(includeActive, includeNonBlocking);
    }

    /// <summary>Includes blocking tasks and non-blocking for the loading screen by default</summary>
    public static bool IsWorking(bool includeNonBlocking = true)
    {
      return LoadingScreen.GetQueue().HasAnyTask(includeNonBlocking);
    }

    /// <summary>
    /// A null task is asserted and ignored. In gathering mode, only flushable tasks are kept, and
    /// they go to the flush queue instead of the normal one. Non-blocking tasks start immediately
    /// because their order does not matter. Every path that keeps a task ends by re-running the
    /// state machine.
    /// </summary>
    private void AddTaskInst(LoadingTask task, bool blocking = true)
    {
      Log.Assert(task != null, LogGroups.LoadingScreen, "");
      if (task == null)
        return;
      if (this._isGatheringSavesToFlush)
      {
        if (!task.IsFlushable())
        {
          Log.Warning(LogGroups.LoadingScreen, string.Format("AddTask: {0} won't be added because we're in gathering saves to flush mode", task));
          return;
        }
        this._flushQueue.AddTask(task);
      }
      else if (blocking)
        this._queue.AddTask(task);
      else
        this._queue.AddNonBlockingTask(task, this);
      this.TryToDoNextTask();
    }

    /// <summary>
    /// Priority follows the DisplayStyle declaration order, so the largest value among active,
    /// queued and non-blocking tasks wins. With no tasks the result is FullScreen. A lone
    /// Background result becomes BackgroundInvisible. For example, Spinner and Background tasks
    /// give Spinner, while Background tasks alone give BackgroundInvisible.
    /// </summary>
    private LoadingScreen.DisplayStyle GetDesiredStyle()
    {
      LoadingScreen.DisplayStyle? topStyle = new LoadingScreen.DisplayStyle?();
      IEnumerator<LoadingTask> enumerator = LoadingScreen.GetEnumerator(true, true);
      while (enumerator.MoveNext())
      {
        if (!topStyle.HasValue || enumerator.Current.GetScreenStyle() > topStyle.Value)
          topStyle = new LoadingScreen.DisplayStyle?(enumerator.Current.GetScreenStyle());
      }
      if (!topStyle.HasValue)
        return LoadingScreen.DisplayStyle.FullScreen;
      if (topStyle.Value == LoadingScreen.DisplayStyle.Background)
        topStyle = new LoadingScreen.DisplayStyle?(LoadingScreen.DisplayStyle.BackgroundInvisible);
      return topStyle.Value;
    }

    /// <summary>
    /// Clears a finished in-progress task and finished non-blocking tasks, then gives the flush
    /// queue first claim. The fade machine runs only when the flush queue is empty. Callers include
    /// AddTaskInst, both fade-done handlers and Initialize.
    /// </summary>
    public void TryToDoNextTask()
    {
      if (this._queue.taskInProgress != null && this._queue.taskInProgress.IsDone())
        this._queue.taskInProgress = null;
      this._queue.PruneNonBlockingTasks();
      if (this._flushQueue.taskInProgress != null && this._flushQueue.taskInProgress.IsDone())
        this._flushQueue.taskInProgress = null;
      if (this._flushQueue.HasAnyTask())
      {
        // A flush task starts only when no flush task is running and the normal task in progress,
        // if any, is not flushable. Two flushable saves therefore never run at the same time.
        if (this._flushQueue.taskInProgress == null && (this._queue.taskInProgress == null || !this._queue.taskInProgress.IsFlushable()))
          this._flushQueue.StartNextTask(this);
      }
      else
      {
        LoadingScreen.DisplayStyle desiredStyle = this.GetDesiredStyle();
        switch (this._state)
        {
          case LoadingScreen.State.Hidden:
            if (!this._queue.HasAnyTask())
              break;
            this.FadeIn(desiredStyle);
            break;
          // The queue may have emptied, or the wanted style changed, before the fade-in finished.
          case LoadingScreen.State.FadingInToShow:
            if (!this._queue.HasAnyTask())
            {
              this.FadeOut();
              break;
            }
            if (this._style != desiredStyle)
            {
              this.FadeOut(desiredStyle);
              break;
            }
            break;
          // Tasks start only from this state, one at a time, and only when the style already
          // matches. HasAnyTask also counts non-blocking tasks, so those alone keep the screen up
          // without starting anything.
          case LoadingScreen.State.FullyShowing:
            if (this._queue.taskInProgress != null)
            {
              if (this._style == desiredStyle)
                break;
              this.FadeOut(desiredStyle);
              break;
            }
            if (this._queue.HasAnyTask())
            {
              if (this._style != desiredStyle)
              {
                this.FadeOut(desiredStyle);
                break;
              }
              if (!this._queue.HasNextTask())
                break;
              this._queue.StartNextTask(this);
              break;
            }
            this.FadeOut();
            break;
          // Reverses a fade-out only when new tasks want the same style. Otherwise the fade-out
          // completes, and OnFadeOutDone re-enters from Hidden with the new style.
          case LoadingScreen.State.FadingOutFromShowing:
            if (this._queue.taskInProgress != null || !this._queue.HasAnyTask() || this._style != desiredStyle)
              break;
            this.FadeIn(this._style);
            break;
          default:
            Log.Assert(false, LogGroups.LoadingScreen, "Unknown state");
            break;
        }
      }
    }

    /// <summary>
    /// HideAll cancels any fade still running before the new one starts. Interaction is switched
    /// off right away if the style blocks. During quit, no animation plays.
    /// </summary>
    private void FadeIn(LoadingScreen.DisplayStyle style)
    {
      this.HideAll();
      this._state = LoadingScreen.State.FadingInToShow;
      this._style = style;
      this.LogState();
      if (this.screenManager != null)
        this.screenManager.UpdateInteractable(!this._style.DoesBlockInteractions());
      if (this._isApplicationQuitting)
      {
        this.FadeInImmediate();
      }
      else
      {
        System.Action action;
        this.FadeInAction.TryGetValue(this._style, out action);
        action();
      }
    }

    private void FadeInImmediate()
    {
      this.OnFadeInDone();
    }

    /// <summary>
    /// The screen art appears at once only if the fader is already almost opaque. Duration scales
    /// with the alpha still to gain, with a 0.05 s floor: alpha 0 gives 0.5 s, alpha 0.6 gives 0.2
    /// s, alpha 1 gives 0.05 s.
    /// </summary>
    private void FadeInFullScreen()
    {
      this.screenArt.SetActive(this.fader.color.a > 0.990000009536743);
      this.fader.gameObject.SetActive(true);
      this.fader.raycastTarget = this._style.DoesBlockInteractions();
      float duration = Mathf.Max(0.05f, LoadingScreen.TWEEN_IN_DURATION * (1f - this.fader.color.a));
      this._fadeTweener = this.fader.DOFade(1f, duration).SetEase<TweenerCore<Color, Color, ColorOptions>>(Ease.OutCubic).OnComplete<TweenerCore<Color, Color, ColorOptions>>(() =>
      {
        this._fadeTweener = null;
        this.screenArt.SetActive(true);
        this.LogMemory();
        this.OnFadeInDone();
      });
      this.spinnerBackground.Toggle(true);
    }

    private void FadeInSpinner()
    {
      this.spinnerBackground.Toggle(true);
      this.OnFadeInDone();
    }

    /// <summary>
    /// The collector is on for the whole time the screen shows. The follow-up TryToDoNextTask
    /// starts the first queued task.
    /// </summary>
    private void OnFadeInDone()
    {
      this._state = LoadingScreen.State.FullyShowing;
      this.LogState();
      LoadingScreen.GCMode = GarbageCollector.Mode.Enabled;
      this._timeBeginLoading = Time.realtimeSinceStartup;
      this.TryToDoNextTask();
    }

    /// <summary>
    /// When both styles look the same, the style is swapped in place with no visible fade and no
    /// state change.
    /// </summary>
    private void FadeOut(LoadingScreen.DisplayStyle style)
    {
      if (this._style.DoesStyleLookTheSame(style))
      {
        this.TransferToStyle(style);
      }
      else
      {
        this.FadeOut();
      }
    }

    /// <summary>
    /// Interaction is restored when the fade-out begins, not when it ends.
    /// </summary>
    private void FadeOut()
    {
      this.HideAll();
      this._state = LoadingScreen.State.FadingOutFromShowing;
      this.LogState();
      if (this.screenManager != null)
        this.screenManager.UpdateInteractable(true);
      if (this._isApplicationQuitting)
      {
        this.FadeOutImmediate();
      }
      else
      {
        System.Action action;
        this.FadeOutAction.TryGetValue(this._style, out action) ;
        action();
      }
    }

    private void FadeOutImmediate()
    {
      this.OnFadeOutDone();
    }

    /// <summary>
    /// Holds the opaque fader for NumExtraFrames frames, with negative values treated as 0. It then
    /// hides the art, backs up run history, collects garbage, optionally disables the collector and
    /// signals that the transition is starting. The tween time scales with current alpha: alpha 1
    /// gives 0.5 s.
    /// </summary>
    private void FadeOutFullScreen()
    {
      this.screenArt.SetActive(this.fader.color.a > 0.990000009536743);
      this.fader.gameObject.SetActive(true);
      int numExtraFrames = Math.Max(0, LoadingScreen.NumExtraFrames);
      this._fadeOutDelay = DelayForFrames.Start(numExtraFrames, () =>
      {
        this._fadeOutDelay = null;
        this.screenArt.SetActive(false);
        if (this._runHistoryManager != null)
          this._runHistoryManager.Backup();
        GC.Collect();
        if (!LoadingScreen._gcEnabledDuringGameplay)
          LoadingScreen.GCMode = GarbageCollector.Mode.Disabled;
        this.LogMemory();
        LoadingScreen.TransitionStartingSignal.Dispatch();
        float duration = Mathf.Max(0.05f, LoadingScreen.TWEEN_OUT_DURATION * this.fader.color.a);
        this._fadeTweener = this.fader.DOFade(0.0f, duration).SetEase<TweenerCore<Color, Color, ColorOptions>>(Ease.InCubic).OnComplete<TweenerCore<Color, Color, ColorOptions>>(() =>
        {
          this._fadeTweener = null;
          this.OnFadeOutDone();
        });
      }, null);
    }

    /// <summary>
    /// Tasks added during the fade-out start a fresh fade-in from Hidden. Only an empty queue ends
    /// the display.
    /// </summary>
    private void OnFadeOutDone()
    {
      this._state = LoadingScreen.State.Hidden;
      this.LogState();
      this.HideAll();
      if (this._queue.HasAnyTask())
      {
        this.TryToDoNextTask();
      }
      else
      {
        this.OnStopDisplaying();
      }
    }

    /// <summary>
    /// Keeps the current state and visuals and changes only the style and raycast blocking.
    /// Interaction is switched off only when going from a non-blocking style to a blocking one;
    /// every other change turns it on.
    /// </summary>
    private void TransferToStyle(LoadingScreen.DisplayStyle style)
    {
      LoadingScreen.DisplayStyle previousStyle = this._style;
      this._style = style;
      this.fader.raycastTarget = this._style.DoesBlockInteractions();
      if (this.screenManager == null)
        return;
      bool becomesBlocking = !previousStyle.DoesBlockInteractions() && this._style.DoesBlockInteractions();
      this.screenManager.UpdateInteractable(!becomesBlocking);
    }

    private void KillTween()
    {
      if (this._fadeTweener != null)
      {
        this._fadeTweener.Kill();
        this._fadeTweener = null;
      }
      if (this._fadeOutDelay == null)
        return;
      this._fadeOutDelay.Stop();
      this._fadeOutDelay = null;
    }

    /// <summary>
    /// Every fade starts here, so visuals from the previous style never linger.
    /// </summary>
    private void HideAll()
    {
      this.KillTween();
      this.fader.OrNull<Image>()?.gameObject.SetActive(false);
      this.screenArt.OrNull<GameObject>()?.SetActive(false);
      this.spinnerCenter.OrNull<Spinner>()?.Toggle(false);
      this.spinnerBackground.OrNull<Spinner>()?.Toggle(false);
    }

    /// <summary>
    /// The scene camera is active only when no other camera renders layer 0, Unity's Default layer,
    /// at bit value 1.
    /// </summary>
    public void UpdateCameraEnabled()
    {
      this.sceneCamera.gameObject.SetActive(!this.AnyOtherCameraEnabled());
    }

    private bool AnyOtherCameraEnabled()
    {
      foreach (Camera camera in Camera.allCameras)
      {
        if ((camera.cullingMask & 1) != 0 && camera != this.sceneCamera)
          return true;
      }
      return false;
    }

    /// <summary>
    /// Determines whether the LoadingScreen is currently determining which saves to flush based on their current status
    /// </summary>
    public static bool IsGatheringSaves()
    {
      return LoadingScreen._loadingScreenInst != null && LoadingScreen._loadingScreenInst._isGatheringSavesToFlush;
    }

    /// <summary>Tell the LoadingScreen to determine which saves to flush based on their current status</summary>
    public static void BeginGatheringSaves()
    {
      if (LoadingScreen._loadingScreenInst == null)
        return;
      LoadingScreen._loadingScreenInst._isGatheringSavesToFlush = true;
    }

    /// <summary>
    /// End the gathering saves to build a list of tasks to flush based on their status at BeginGatheringSaves
    /// </summary>
    public static void EndGatheringSaves()
    {
      if (LoadingScreen._loadingScreenInst == null)
        return;
      LoadingScreen._loadingScreenInst._isGatheringSavesToFlush = false;
    }

    /// <summary>
    /// Flush all saves that we decided to flush via BeginGatheringSaves/EndGatheringSaves
    /// </summary>
    public static void FlushSaves()
    {
      if (LoadingScreen._loadingScreenInst == null)
        return;
      LoadingScreen._loadingScreenInst.FlushSavesInst();
    }

    public static bool IsApplicationQuitting()
    {
      return LoadingScreen._loadingScreenInst != null && LoadingScreen._loadingScreenInst._isApplicationQuitting;
    }

    /// <summary>
    /// Only waiting blocking tasks are checked; the task in progress and non-blocking tasks are
    /// skipped. Copies go to the flush queue, and the originals stay where they are.
    /// </summary>
    private void FlushSavesInst()
    {
      foreach (LoadingTask task in this._queue.tasks)
      {
        if (task.IsFlushable())
          this._flushQueue.AddTask(task.CopyForFlushing());
      }
      this.TryToDoNextTask();
    }

    /// <summary>
    /// Makes later fades complete instantly, so the quit sequence does not wait on animations.
    /// </summary>
    private void OnApplicationQuit()
    {
      LoadingScreen.GCMode = GarbageCollector.Mode.Enabled;
      this._isApplicationQuitting = true;
    }

    /// <summary>
    /// Quit is refused until the save coroutine has run and set its done flag. The first call
    /// starts the coroutine and returns false, as does a call while it runs; Application.Quit at
    /// its end calls this again, which then returns true.
    /// </summary>
    private static bool WantsToQuit()
    {
      Log.Info(LogGroups.LoadingScreen, "WantsToQuit");
      // With no instance, nothing can be saved, so quitting is allowed straight away.
      if (LoadingScreen._loadingScreenInst == null)
        return true;
      if (LoadingScreen._loadingScreenInst.IsSavingBeforeQuit() && LoadingScreen._loadingScreenInst._isSavingBeforeQuitDone)
      {
        Log.Info(LogGroups.LoadingScreen, "WantsToQuit Allow quitting because saving is done");
        return true;
      }
      Log.Info(LogGroups.LoadingScreen, "WantsToQuit Don't allow quitting yet because we want to save the game first");
      if (!LoadingScreen._loadingScreenInst.IsSavingBeforeQuit())
        LoadingScreen._loadingScreenInst._savingBeforeQuitCoroutine = LoadingScreen._loadingScreenInst.StartCoroutineController(LoadingScreen._loadingScreenInst.SavingBeforeQuitCoroutine());
      return false;
    }

    /// <summary>Whether the save-before-application-quit routine is running</summary>
    public bool IsSavingBeforeQuit() => this._savingBeforeQuitCoroutine != null;

    /// <summary>
    /// The first wait task usually starts, and leaves the queue, during AddTask when the screen was
    /// idle. A second one keeps a task waiting in the normal queue while listeners add their saves.
    /// Saves added between Begin and EndGatheringSaves go to the flush queue. Flush tasks hold back
    /// the normal queue, so the final LoadInstantly task sets the done flag only after they finish.
    /// Application.Quit then re-enters WantsToQuit, which returns true.
    /// </summary>
    private IEnumerator SavingBeforeQuitCoroutine()
    {
      this._isSavingBeforeQuitDone = false;
      LoadingScreen.AddTask(new LoadWaitFrames(1, LoadingScreen.DisplayStyle.Spinner));
      if (!this._queue.HasNextTask())
        LoadingScreen.AddTask(new LoadWaitFrames(1, LoadingScreen.DisplayStyle.Spinner));
      LoadingScreen.BeginGatheringSaves();
      CoreSignals.QuittingApplicationSignal.Dispatch();
      LoadingScreen.EndGatheringSaves();
      LoadingScreen.AddTask(new LoadInstantly(LoadingScreen.DisplayStyle.Background, () => this._isSavingBeforeQuitDone = true));
      yield return new WaitUntil(() => this._isSavingBeforeQuitDone);
      Log.Info(LogGroups.LoadingScreen, "SavingBeforeQuitCoroutine done.  Now quitting game.");
      Application.Quit();
    }

    private void LogState()
    {
    }

    private void LogMemory()
    {
      // Multiplier for 1/1048576, so 1048576 bytes logs as 1.0 MB.
      float bytesToMb = 9.536743E-07f;
      float unityMb = Profiler.GetTotalAllocatedMemoryLong() * bytesToMb;
      float monoMb = Profiler.GetMonoHeapSizeLong() * bytesToMb;
      float graphicsDriverMb = Profiler.GetAllocatedMemoryForGraphicsDriver() * bytesToMb;
      float totalMb = unityMb + monoMb + graphicsDriverMb;
      // Keeps the highest total seen across every fade that logs memory.
      this._maxMemoryUsed = Mathf.Max(this._maxMemoryUsed, totalMb);
      Log.Info(LogGroups.AssetLoading, string.Format("LoadingScreen: GC {0}, Memory {1} MB (Highest so far: {2} MB), Unity {3}, Mono {4}, Graphics Driver {5}, {6}", LoadingScreen.GCMode, totalMb.ToString("f1"), this._maxMemoryUsed.ToString("f1"), unityMb.ToString("f1"), monoMb.ToString("f1"), graphicsDriverMb.ToString("f1"), this.AssetLoadingManager.GetStatusSummary()));
    }

    /// <summary>
    /// Declaration order sets priority in GetDesiredStyle. Default and Hidden are aliases with the
    /// same values as Background and BackgroundInvisible, so they compare and look up identically.
    /// </summary>
    public enum DisplayStyle
    {
      BackgroundInvisible,
      Background,
      Spinner,
      Dialog,
      BackgroundFullScreen,
      FullScreen,
      Default = Background,
      Hidden = BackgroundInvisible,
    }

    public enum State
    {
      Hidden,
      FadingInToShow,
      FullyShowing,
      FadingOutFromShowing,
    }

    /// <summary>
    /// Holds at most one blocking task in progress, a FIFO of waiting blocking tasks, and a list of
    /// non-blocking tasks that run alongside them.
    /// </summary>
    private class Queue
    {
      public LoadingTask taskInProgress;
      public Queue<LoadingTask> tasks = new Queue<LoadingTask>();
      public List<LoadingTask> tasksNonBlocking = new List<LoadingTask>();
      private string _debugDesc;

      public Queue(string debugDesc) => this._debugDesc = debugDesc;

      /// <summary>
      /// Returns whether the queue has at least one task that is currently in progress, about to be in progress, or a non-blocking task that's in progress.
      /// </summary>
      public bool HasAnyTask(bool includeNonBlocking = true)
      {
        return this.taskInProgress != null || this.HasNextTask() || includeNonBlocking && this.tasksNonBlocking.Count > 0;
      }

      public bool HasNextTask() => this.tasks.Count > 0;

      /// <summary>
      /// Returns a copy so callers can add tasks while iterating. Order is the active task, then
      /// waiting tasks, then non-blocking tasks.
      /// </summary>
      public IEnumerator<LoadingTask> GetEnumerator(bool includeActive, bool includeNonBlocking)
      {
        List<LoadingTask> tasksCopy = new List<LoadingTask>(this.tasks.Count + 1);
        if (includeActive && this.taskInProgress != null)
          tasksCopy.Add(this.taskInProgress);
        tasksCopy.AddRange(this.tasks);
        if (includeNonBlocking)
          tasksCopy.AddRange(this.tasksNonBlocking);
        return tasksCopy.GetEnumerator();
      }

      public void AddTask(LoadingTask task)
      {
        if (task == null)
          return;
        this.tasks.Enqueue(task);
        Log.Info(LogGroups.LoadingScreen, string.Format("{0} Task added: {1}", this._debugDesc, task));
      }

      /// <summary>
      /// Callers must check HasNextTask first. The problem checks only log, and Dequeue on an empty
      /// queue throws InvalidOperationException. A task still in progress is replaced.
      /// </summary>
      public void StartNextTask(LoadingScreen loadingScreen)
      {
        if (this.taskInProgress != null)
          Log.Error(LogGroups.LoadingScreen, "StartNextTask: " + this._debugDesc + ": _taskInProgress != null");
        if (this.tasks.Count <= 0)
          Log.Error(LogGroups.LoadingScreen, "StartNextTask: " + this._debugDesc + ": _tasks.Count == 0");
        this.taskInProgress = this.tasks.Dequeue();
        if (this.taskInProgress.IsDone())
          Log.Error(LogGroups.LoadingScreen, "StartNextTask: " + this._debugDesc + ": _taskInProgress.IsDone()");
        Log.Info(LogGroups.LoadingScreen, string.Format("{0} Task starting: {1}", this._debugDesc, this.taskInProgress));
        this.taskInProgress.StartTask(loadingScreen);
      }

      /// <summary>
      /// Add non blocking tasks to the queue.
      /// 
      /// If the LoadingScreen already exists, we can start the task immediately because we don't need to care at all about task order.
      /// If not, AddNonBlockingTask() will be called again when LoadingScreen does exist, so then we can start these tasks
      /// </summary>
      public void AddNonBlockingTask(LoadingTask task, LoadingScreen loadingScreen)
      {
        if (task == null)
          return;
        this.tasksNonBlocking.Add(task);
        if (loadingScreen != null)
          task.StartTask(loadingScreen);
        Log.Info(LogGroups.LoadingScreen, string.Format("{0} Task added: {1} (non-blocking)", this._debugDesc, task));
      }

      public void PruneNonBlockingTasks()
      {
        // Walks backward so RemoveAt does not shift indices still to be visited.
        for (int index = this.tasksNonBlocking.Count - 1; index >= 0; --index)
        {
          if (this.tasksNonBlocking[index].IsDone())
            this.tasksNonBlocking.RemoveAt(index);
        }
      }
    }
  }
}
