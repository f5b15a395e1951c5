/*
 * Runs one Ink-driven story event screen: the arrival animation, typed-out story text, choice
 * buttons with reward previews, and the door-close exit back to the map. SetupStory stores the
 * event data, and Initialize runs once the injected managers are present; it resets the view and
 * loads the event's art. The BeginEvent signal then starts the Ink story with this screen as the
 * reader. The story calls back into OnContentReady, OnChoicesPresented and OnStoryFinished, which
 * buffer text and fade it in before the buttons. Clicks reach ApplyScreenInput and go on to
 * SelectChoice or Leave, and the door-close animation event schedules ReturnToMap. EventState and
 * the fastForward flag decide what a skip input does at each stage.
 */
using DG.Tweening;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LansaLix;
using LansaLix.Analytics;
using LansaLix.Audio;
using LansaLix.Loading;
using LansaLix.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class StoryEventScreen : UIScreen, IInkReader
{
    /// <summary>
    /// Static signals shared by every instance. Awake subscribes and OnDestroy unsubscribes, so
    /// dispatching BeginEvent starts the story and dispatching OnDoorOpenEvent fires the DoorOpen
    /// animator trigger.
    /// </summary>
    public static Signal OnBeginEvent = new Signal();
    public static Signal OnDoorOpenEvent = new Signal();

    [Header("Story Event Screen")]
    [SerializeField] private AllGameData allGameData;
    [SerializeField] private RectTransform contentContainer;
    [SerializeField] private TextMeshProUGUI contentLabel;
    [SerializeField] private GameObject choiceButtonContainer;
    [SerializeField] private CanvasGroup contentCanvasGroup;
    [SerializeField] private GameUISelectableButton continueButton;
    [SerializeField] private ChoiceRewardPreview rewardPreview;
    [SerializeField] private GameObject zoomButton;
    [Space]
    [SerializeField] private StoryEventAssetController assetController;
    [Space]
    [SerializeField] private GameObject storySectionRoot;
    [SerializeField] private Sprite narrationBgSprite;
    [Space]
    [SerializeField] private LayoutElement choiceLayoutElement;
    /// <summary>
    /// Indexed by the number of choices minus one, so it needs an entry for the largest choice
    /// count a story can present. For example, three choices read choiceMinHeight[2].
    /// </summary>
    [SerializeField] private List<float> choiceMinHeight;
    [Space]
    [SerializeField, AssertNotNull] GameObject designContributor;
    [SerializeField, AssertNotNull] TMP_Text designContributorName;

    /// <summary>
    /// Story lines not yet shown. OnContentReady appends to it, RevealTextContent reads its length,
    /// and AppendTextContent copies it into the label and empties it.
    /// </summary>
    private readonly StringBuilder currentTextContent = new StringBuilder(200);

    /// <summary>
    /// Set to null by SelectChoice and refilled by the next OnChoicesPresented, so readers must
    /// handle both an empty list and a null one.
    /// </summary>
    private List<StoryChoiceItem> currentChoiceItems = new List<StoryChoiceItem>();
    private StoryManager storyManager;
    private StoryEventData storyContent;
    private BalanceData.StoryEventTiming timing;
    /// <summary>
    /// The Card or Reward preview entry of the hovered choice. It drives the zoom button and the
    /// ShowCardPreview input, and it is cleared on pointer exit, on a choice, and after the preview
    /// opens.
    /// </summary>
    private StoryChoiceData.RewardInfo selectedCardReward;
    private Tween textAppearTween;
    private Tween virtualStartTween;
    private Tween doorCloseTween;
    private Sequence buttonAppearSequence;
    /// <summary>
    /// Becomes true as soon as RevealButtons starts the fades, which is before raycasts are
    /// enabled, and false in HideButtons. Choice and continue clicks are only handled while it is
    /// true.
    /// </summary>
    private bool buttonsVisible;
    private SaveManager saveManager;
    private RelicManager relicManager;
    private StatusEffectManager statusEffectManager;
    private FloatingRewardManager floatingRewardManager;
    private AudioHandle scribbleAudioHandle;
    private EventState currentEventState;
    private Animator animator;
    /// <summary>
    /// True only while FastForward runs. Any RevealButtons call made synchronously inside it uses
    /// zero durations.
    /// </summary>
    private bool fastForward;

    private void Awake() {
        // Timing values are read once here and reused for every text and button reveal.
        timing = allGameData.GetBalanceData().GetStoryEventTimingData();
        animator = GetComponent<Animator>();
        rewardPreview.Hide();
        OnBeginEvent.AddListener(BeginEvent);
        OnDoorOpenEvent.AddListener(AnimationEvent_OpenDoor);
        // Hides the text, buttons and story section before the first Initialize, so nothing shows
        // during the arrival animation.
        Reset();
    }
    
    protected override void Start()
    {
        base.Start();
        
        CoreSignals.InputModeChanged.AddListener(OnInputModeChanged);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // saveManager may never have been injected, so the null-aware check avoids touching a
        // missing or destroyed manager.
        GameObjectUtil.OrNull(saveManager)?.gameSequenceChangedSignal.RemoveListener(HandleGameSequenceChange);
        OnBeginEvent.RemoveListener(BeginEvent);
        OnDoorOpenEvent.RemoveListener(AnimationEvent_OpenDoor);
        
        soundManager?.StopSfx(scribbleAudioHandle);
        
        LoadingScreen.AddTask(new UnloadStoryEventAssets(null), true);

        // Kills every running tween so that no OnComplete callback (button enabling, ReturnToMap)
        // fires after the screen is gone.
        textAppearTween?.Kill();
        virtualStartTween?.Kill();
        doorCloseTween?.Kill();
        contentCanvasGroup?.DOKill();
        buttonAppearSequence?.Kill();
        
        CoreSignals.InputModeChanged.RemoveListener(OnInputModeChanged);
    }

    public override ScreenName GetScreenName()
    {
        return ScreenName.StoryEvent;
    }

    public override Hud.State GetHudState()
    {
        return Hud.State.Normal;
    }

    public override ScreenManager.ScreenPriority GetScreenPriority()
    {
        return ScreenManager.ScreenPriority.Bottom;
    }

    public override IGameUIComponent GetDefaultGameUISelectable()
    {
        // Picks the continue button when it is active, otherwise the first choice item.
        // GetValueOrDefault(0) yields null when the list is empty, so there may be no default.
        return continueButton.gameObject.activeSelf ? continueButton : currentChoiceItems.GetValueOrDefault(0)?.button;
    }

    /// <summary>
    /// Story data and the managers can arrive in either order (SetupStory versus
    /// NewProviderAvailable). This gate holds initialization until all of them are set;
    /// floatingRewardManager is not part of it.
    /// </summary>
    protected override bool CanInitialize() =>
        base.CanInitialize() &&
        storyManager != null &&
        saveManager != null &&
        statusEffectManager != null &&
        relicManager != null &&
        storyContent != null;

    protected override void Initialize()
    {
        Log.Info(LogGroups.Gameflow, $"Entered Story Event ({(storyContent != null ? storyContent.KnotName : "Unknown")})");

        base.Initialize();
        
        // Each entry starts fresh in the Arriving state with the buttons hidden, so only
        // BeginEvent or a fast-forward can start the story.
        buttonsVisible = false;
        currentEventState = EventState.Arriving;
        rewardPreview.SetUp(saveManager, statusEffectManager, relicManager);
        soundManager.PlaySfx(Sfx.UI_Event_TrainStop);
        soundManager.TransitionToSnapshot("Event");
        // Lets HandleGameSequenceChange cancel a pending return to the map on game over.
        saveManager.gameSequenceChangedSignal.AddListener(HandleGameSequenceChange);

        // Clears the previous event's text, buttons, pending door-close tween and loaded event
        // assets before the new event is set up.
        Reset();
        ResetDisplay();

        if (storyContent != null) {
            AnalyticsTrackStoryStart();
            SetUpDisplay(storyContent);
        }
    }

    /// <summary>
    /// Killing doorCloseTween here stops a delayed ReturnToMap from an earlier exit from firing
    /// into a new event.
    /// </summary>
    private void Reset()
    {
        ResetCurrentContent();
        continueButton.gameObject.SetActive(false);
        storySectionRoot.SetActive(false);
        doorCloseTween?.Kill();
    }

    /// <summary>
    /// Clears the label and deactivates every choice button under the container without destroying
    /// it. It also sets the canvas alpha to 0 so the next RevealTextContent fades in from nothing.
    /// </summary>
    private void ResetCurrentContent()
    {
        contentLabel.SetTextSafe(string.Empty);
        contentLabel.gameObject.SetActive(false);
        rewardPreview.Hide();
        for (var i = choiceButtonContainer.transform.childCount - 1; i >= 0; i--) {
            var t = choiceButtonContainer.transform.GetChild(i);
            t.gameObject.SetActive(false);
        }
        choiceButtonContainer.SetActive(false);
        textAppearTween = null;
        contentCanvasGroup.alpha = 0;
    }

    /// <summary>
    /// Captures each manager the provider offers; the CanInitialize gate checks these fields.
    /// </summary>
    public override void NewProviderAvailable(IProvider provider)
    {
        base.NewProviderAvailable(provider);

        DepInjector.MapProvider(provider, ref storyManager);
        DepInjector.MapProvider(provider, ref statusEffectManager);
        DepInjector.MapProvider(provider, ref saveManager);
        DepInjector.MapProvider(provider, ref relicManager);
        DepInjector.MapProvider(provider, ref floatingRewardManager);
    }

    /// <summary>
    /// Entry point for showing an event; initialization happens now or once the remaining
    /// dependencies are injected.
    /// </summary>
    public void SetupStory(StoryEventData storyData)
    {
        storyContent = storyData;
        TryInitialize();
    }

    /// <summary>
    /// Builds one StoryChoiceItem per choice under the container, sizes the choice block by count,
    /// then reveals the buffered text followed by the choice buttons.
    /// </summary>
    public void OnChoicesPresented(List<StoryChoiceData> choices)
    {
        choiceButtonContainer.SetActive(true);
        currentChoiceItems = GameObjectUtil.PopulateViewList<StoryChoiceData, StoryChoiceItem>(
            choiceButtonContainer.transform, choices
        );
        // Example: two choices give choiceMinHeight[1].
        choiceLayoutElement.minHeight = choiceMinHeight[currentChoiceItems.Count - 1];
        RevealContent(currentChoiceItems.Select(item => item.GetComponent<CanvasGroup>()).ToList());
    }

    /// <summary>
    /// Text is only buffered here, not shown. It reaches the screen when choices arrive or the
    /// story finishes, so consecutive lines appear together in one reveal.
    /// </summary>
    public void OnContentReady(string line, StoryCharacterData speaker, List<string> tags, List<Ink.Runtime.Choice> choices)
    {
        // A line with no text and no choices carries nothing to show, so the story is stepped
        // forward at once.
        if (line.Length <= 0 && choices.Count <= 0)
        {
            storyManager.InkWriter.AdvanceStory();
            return;
        }
        line = line.LocalizeInk(storyManager.StateInspector);
        // Separates paragraphs with two line breaks. For example, lines "A" then "B" become "A", a
        // blank line, then "B".
        if (currentTextContent.Length > 0)
        {
            currentTextContent.AppendLine();
            currentTextContent.AppendLine();
        }
        currentTextContent.Append(line);
        AdvanceStory();
    }

    /// <summary>
    /// If nothing is visible and no text is buffered, the event leaves at once with no continue
    /// button. Otherwise the continue button is faded in after the remaining text.
    /// </summary>
    public void OnStoryFinished(List<RewardData> pendingRewards)
    {
        // After a choice, ResetCurrentContent has deactivated the label and the container. A
        // choice followed by no new text therefore goes straight to Leave.
        if (!contentLabel.gameObject.activeInHierarchy && !choiceButtonContainer.activeInHierarchy && currentTextContent.Length <= 0)
        {
            Leave();
            return;
        }

        // Restores the single-button height and normal layout, which EnableButtonInteractivity may
        // have switched to pinned.
        choiceLayoutElement.minHeight = choiceMinHeight[0];
        choiceLayoutElement.ignoreLayout = false;     // default layout
        
        continueButton.gameObject.SetActive(true);
        RevealContent(new List<CanvasGroup> { continueButton.GetComponent<CanvasGroup>() });
    }

    /// <summary>
    /// Picks the event prefab, using the region-run variant only when the run is a region run, the
    /// flag is set and the variant is assigned. It also shows the contributor credit only when a
    /// name is present.
    /// </summary>
    public void SetUpDisplay(StoryEventData storyEventData) {

        var eventPrefab = storyEventData.EventPrefab;
        
        if (saveManager.IsRegionRun &&
            storyEventData.HasRegionRunEventPrefabVariant &&
            storyEventData.RegionRunEventPrefabVariant != null)
        {
            eventPrefab = storyEventData.RegionRunEventPrefabVariant;
        }
        
        var isContributor = !string.IsNullOrEmpty(storyEventData.DesignContributor);
        designContributor.gameObject.SetActive(isContributor);
        if (isContributor) {
            designContributorName.SetTextSafe(storyEventData.DesignContributor);
        }
        
        assetController.Setup(eventPrefab);
    }

    private void ResetDisplay() {

        assetController.Reset();
    }

    /// <summary>
    /// Clears the story so a later SetupStory starts over. If deactivate callbacks are registered
    /// for this screen it only closes itself; otherwise it opens the map for the current run type.
    /// Both paths go through an instant full-screen loading task.
    /// </summary>
    private void ReturnToMap()
    {
        soundManager.StopSfx(scribbleAudioHandle);
        soundManager.TransitionToSnapshot("Map");
        storyContent = null;
        if (screenManager.HasDeactivateCallbacks(GetScreenName()))
        {
            LoadingScreen.AddTask(new LoadInstantly(LoadingScreen.DisplayStyle.FullScreen, () => screenManager.SetScreenActive(GetScreenName(), false), false), true);
            return;
        }

        LoadingScreen.AddTask(new LoadInstantly(LoadingScreen.DisplayStyle.FullScreen, () => screenManager.OpenMap(saveManager.IsRegionRun), false), true);
    }

    public override void OnInputModeChanged(InputDeviceType deviceID, InputDeviceType previousdeviceID)
    {
        base.OnInputModeChanged(deviceID, previousdeviceID);
        // The zoom button only makes sense when a previewable reward is hovered and input is not
        // the mouse.
        zoomButton.SetActive(selectedCardReward != null && InputManager.Inst.currentInputDeviceMode != InputDeviceType.Mouse);
    }
        
    /// <summary>
    /// Choice buttons are only interactable after the reveal has finished and their conditions
    /// passed, so quitting mid-reveal or mid-selection is refused.
    /// </summary>
    public bool TryToQuit()
    {
        // Allow quitting at the end of an event (i.e. when buttons are displayed and active)
        if (currentEventState == EventState.Showing && IsAnyChoiceButtonInteractable())
        {
            Leave();
            return true;
        }
        return false;
    }
        
    /*
        Private
    */
        
    private void Leave()
    {
        storyManager.InkWriter.SaveCurrentStory();
        storySectionRoot.SetActive(false);
        currentEventState = EventState.Leaving;
        animator.SetTrigger("DoorClose");
        soundManager.PlaySfx(Sfx.UI_Event_TrainStart);
    }

    /// <summary>
    /// Builds a throwaway CardState for preview. Relic modifiers go on first, then any permanent
    /// upgrades copied from startingModifiers, then each listed upgrade in order. With a null
    /// screen the card is built but not shown.
    /// </summary>
    private void ShowUpgradedCard(CardDetailsScreen screen, List<CardUpgradeData> cardUpgradeDatas, CardData cardData,
        CardStateModifiers startingModifiers) {
        if (cardUpgradeDatas == null || cardData == null)
        {
            return;
        }

        var card = new CardState(cardData, saveManager, false, false);
        relicManager?.ApplyCardStateModifiers(card, true);
        if (startingModifiers != null)
        {
            card.CopyPermanentUpgrades(startingModifiers, saveManager.GetAllGameData(), saveManager);
        }

        foreach (var cardUpgradeData in cardUpgradeDatas)
        {
            var upgrade = new CardUpgradeState();
            upgrade.Setup(cardUpgradeData, false, false);
            card.ApplyPermanentUpgrade(upgrade, saveManager, true);
        }

        screen?.ShowCard(card);
    }

    /// <summary>
    /// Text always goes first, then the given buttons.
    /// </summary>
    private void RevealContent(IReadOnlyList<CanvasGroup> buttonsToReveal)
    {
        textAppearTween = RevealTextContent();
        scribbleAudioHandle = soundManager.PlaySfx(Sfx.UI_Event_WriteScribble);
        
        if (textAppearTween != null) {
            // The buttons stay invisible and unclickable while the text types out; the tween's
            // completion stops the scribble sound and starts the button fades.
            HideButtons(buttonsToReveal);
            textAppearTween.OnComplete(() => {
                                           soundManager.StopSfx(scribbleAudioHandle);
                                           RevealButtons(buttonsToReveal);
                                       }
            );
        }
        else {
            // With no buffered text there is no tween, so the buttons start fading at once.
            RevealButtons(buttonsToReveal);
        }
    }

    /// <summary>
    /// Replaces the label's text with the whole buffer and then empties the buffer, so each reveal
    /// shows only the text gathered since the last one.
    /// </summary>
    private void AppendTextContent()
    {
        if (currentTextContent.Length > 0)
        {
            contentLabel.gameObject.SetActive(true);
            var textToShow = currentTextContent.ToString();
            contentLabel.SetTextSafe(textToShow);
            currentTextContent.Clear();
        }
    }

    /// <summary>
    /// The length is read before AppendTextContent clears the buffer. The canvas fades in after
    /// timing.pause, then the typewriter runs from 0 to charCount over textCharacterDelay ×
    /// charCount seconds. Example: 120 characters at 0.02 s take 2.4 s, starting after pause +
    /// contentAppearDuration. Null means nothing was buffered.
    /// </summary>
    private Tween RevealTextContent() {
        var charCount = (float) currentTextContent.Length;
        if (charCount > 0) {
            AppendTextContent();
            contentCanvasGroup.alpha = 0;
            contentCanvasGroup.DOFade(1, timing.contentAppearDuration).SetDelay(timing.pause);
            
            var equalCharEaseDuration = timing.textCharacterDelay * charCount;
            contentLabel.maxVisibleCharacters = 0;
            return DOVirtual.Float(0, charCount, equalCharEaseDuration,
                                   f => {
                                       // The cast truncates, so characters appear one whole step
                                       // at a time; the final value charCount shows everything.
                                       contentLabel.maxVisibleCharacters = (int) f;
                                   }
                )
                .SetDelay(timing.pause + timing.contentAppearDuration)
                .SetEase(Ease.Linear);
        }

        return null;
    }

    /// <summary>
    /// Null canvas groups are skipped. Turning off blocksRaycasts keeps hidden buttons from taking
    /// clicks.
    /// </summary>
    private void HideButtons(IReadOnlyList<CanvasGroup> buttons) {
        foreach (CanvasGroup buttonGroup in buttons)
        {
            if(buttonGroup != null) {
                buttonGroup.alpha = 0;
                buttonGroup.blocksRaycasts = false;
            }
        }
        buttonsVisible = false;
    }
        
    /// <summary>
    /// Items whose conditions failed stay disabled even when enable is true.
    /// </summary>
    private void MarkButtonsInteractableIfConditionsPassed(bool enable)
    {
        foreach(var item in currentChoiceItems)
        {
            item.button.interactable = (enable && item.conditionsPassed);
        }
    }
        
    /// <summary>
    /// False when the list is null, which is the case from a choice until the next set of choices.
    /// </summary>
    private bool IsAnyChoiceButtonInteractable()
    {
        if (currentChoiceItems != null) {
            foreach(var item in currentChoiceItems)
            {
                if (item.button.interactable)
                {
                    return true;
                }
            }
        }
            
        return false;
    }
        
    /// <summary>
    /// Staggers the fades: with pause 0.3 s the buttons start at 0.3, 0.6 and 0.9 s, each fading
    /// over contentAppearDuration. When fast-forwarding all of them appear instantly, followed by a
    /// 0.75 s wait. Raycasts are enabled only when the sequence completes.
    /// </summary>
    private void RevealButtons(IReadOnlyList<CanvasGroup> buttons)
    {
        textAppearTween = null;
            
        var appearDuration = timing.contentAppearDuration;
        var pauseTime = timing.pause;
        var interAppearPause = timing.pause;
        if (fastForward)
        {
            appearDuration = 0;
            pauseTime = 0;
            interAppearPause = 0;
        }
            
        buttonAppearSequence = DOTween.Sequence();
        foreach (CanvasGroup buttonGroup in buttons)
        {
            buttonAppearSequence.Insert(pauseTime, buttonGroup.DOFade(1, appearDuration).SetEase(Ease.InQuart));
            pauseTime += interAppearPause;
        }
            
        if (fastForward) {
            buttonAppearSequence.AppendInterval(0.75f);
        }
            
        buttonAppearSequence.OnComplete(() => {
                                            EnableButtonInteractivity(buttons);
                                        }
            );
            
        buttonsVisible = true;
    }

    /// <summary>
    /// Re-selects the default control once the buttons can be clicked. With navigation input, the
    /// first choice's reward preview is shown right away, since no hover will trigger it.
    /// </summary>
    private void EnableButtonInteractivity(IReadOnlyList<CanvasGroup> buttons)
    {
        foreach (CanvasGroup buttonGroup in buttons)
        {
            buttonGroup.blocksRaycasts = true;
        }
            
        PreviouslySelectedUI = null;
        screenManager.SelectDefaultGameObject(keepCurSelection: false, useCurHighlighted: false);

        // OrNull guards against a destroyed component behind the default selectable, such as when
        // there are no choices.
        var firstChoice = GameObjectUtil.OrNull(GetDefaultGameUISelectable()?.component)?.GetComponent<StoryChoiceItem>();
        if (firstChoice != null && inputManager.currentInputModeUsesNavigation)
        {
            rewardPreview.Show(firstChoice);
            zoomButton.SetActive(selectedCardReward != null);
        }

        // By default on vertical layout groups, the choices block will not include the continue button in its eventual size
        // Ensure that if a story won't be getting a continue button, the choices block is aligned at the bottom of the content block
        choiceLayoutElement.ignoreLayout = (storyContent != null && storyContent.PinChoiceButtons);
    }
        
    /// <summary>
    /// Skips whichever stage is current. From Arriving it starts the story directly, as BeginEvent
    /// does but without the StopShake trigger. While text types it completes the tween. From
    /// Leaving it cancels the delay and returns to the map at once.
    /// </summary>
    private void FastForward()
    {
        fastForward = true;
        if (currentEventState == EventState.Arriving)
        {
            currentEventState = EventState.Showing;
            storySectionRoot.SetActive(true);
            storyManager.InkWriter.BeginStory(storyContent, this);
            // Reset here because the Arriving path returns early and skips the reset at the end.
            fastForward = false;
            return;
        }

        if (textAppearTween != null && textAppearTween.IsActive())
        {
            // Passing true runs the OnComplete callback now, so the scribble stops and
            // RevealButtons runs while fastForward is still true, making the buttons appear
            // instantly.
            textAppearTween.Complete(true);
            textAppearTween = null;
        }

        if (currentEventState == EventState.Leaving)
        {
            doorCloseTween?.Kill();
            ReturnToMap();
        }

        fastForward = false;
    }

    private void AdvanceStory()
    {
        storyManager.InkWriter.AdvanceStory();
    }

    /// <summary>
    /// Records the analytics event before the choice changes any state.
    /// </summary>
    private void OnChoicePresented(StoryChoiceItem choiceItem)
    {
        AnalyticsTrackStoryChoice(choiceItem);
        SelectChoice(choiceItem.choiceIndex);
    }

    /// <summary>
    /// Commits the preview's reward first, then disables every button so no second choice can be
    /// made. Content is reset before StoryManager.SelectChoice, so any new story text lands in a
    /// cleared view. If no item matches the index, a null choice is passed on.
    /// </summary>
    private void SelectChoice(int choiceIndex)
    {
        rewardPreview.SelectReward(floatingRewardManager);

        Ink.Runtime.Choice choice = null;
        foreach (var item in currentChoiceItems)
        {
            // Every button is made non-interactable so the choice cannot be picked twice. Only the
            // chosen one stays at full alpha.
            item.SetInteractable(false, markAsChosen: (item.choiceIndex == choiceIndex));
            if (item.choiceIndex == choiceIndex)
            {
                choice = item.choice;
            }
        }
        // Nulling the list makes TryToQuit and FindChoiceItemButton see no choices until the story
        // presents new ones.
        currentChoiceItems = null;
        ResetCurrentContent();
        storyManager.SelectChoice(choice);

        // Hide preview if necessary
        selectedCardReward = null;
        zoomButton.SetActive(false);
    }

    /// <summary>
    /// Falls back to "Unknown" for a missing story, and skips tracking without the save manager,
    /// which supplies the common run properties.
    /// </summary>
    private void AnalyticsTrackStoryStart()
    {
        var knotName = (storyContent != null) ? storyContent.KnotName : "Unknown";
        if (saveManager == null) {
            Log.Warning(LogGroups.Analytics, $"AnalyticsTrackStoryEventStart: Story [{knotName}] not tracked because saveManager is null");
            return;
        }
        Analytics.Track(new AnalyticsEvent.StoryEventStartEvent(saveManager.GetCommonAnalyticsRunProperties()) { string1 = knotName });
    }

    private void AnalyticsTrackStoryChoice(StoryChoiceItem choiceItem)
    {
        var knotName = (storyContent != null) ? storyContent.KnotName : "Unknown";
        // A null item is recorded with the "<QuitConversation>" marker instead of a choice id.
        var choiceId = choiceItem != null ? choiceItem.choice.choiceId :
            "<QuitConversation>";
        
        if (saveManager == null) {
            Log.Warning(LogGroups.Analytics, $"AnalyticsTrackStoryChoice: choice [{choiceId}] in story [{knotName}] not tracked because saveManager is null");
            return;
        }
        Analytics.Track(new AnalyticsEvent.StoryChoiceEvent(saveManager.GetCommonAnalyticsRunProperties()) { string1 = knotName, string2 = choiceId });
    }

    #region Animation
    
    private void AnimationEvent_OpenDoor() {
        animator.SetTrigger("DoorOpen");
    }

    /// <summary>
    /// The story starts only from Arriving, so the signal arriving again, or after a fast-forward,
    /// does not restart it; StopShake fires either way.
    /// </summary>
    private void BeginEvent() {
        animator.SetTrigger("StopShake");
        if (currentEventState == EventState.Arriving) {
            currentEventState = EventState.Showing;
            storySectionRoot.SetActive(true);
            storyManager.InkWriter.BeginStory(storyContent, this);
        }
    }
    
    /// <summary>
    /// Schedules ReturnToMap one second after the door closes, independent of time scale. The old
    /// tween is killed first so only one return can be pending, and FastForward can cancel it.
    /// </summary>
    private void AnimationEvent_DoorClosed() {
        animator.SetTrigger("StartShake");
        doorCloseTween?.Kill();
        doorCloseTween = DOVirtual.DelayedCall(1f, ReturnToMap, true);
    }
    
    #endregion

    /// <summary>
    /// On game over the pending return to the map is cancelled, so the screen does not reopen the
    /// map.
    /// </summary>
    private void HandleGameSequenceChange(SaveData.GameSequence previousGameSequence)
    {
        if (saveManager == null) {
            return;
        }

        // Avoids a softlock where we are no longer in the map screen
        // but also no longer in the story event during game over
        if (saveManager.GetGameSequence() == SaveData.GameSequence.GameOver) {
            doorCloseTween?.Kill();
        }
    }

    /// <summary>
    /// Returns the item whose choiceIndex matches, or null when nothing matches or no choices are
    /// current.
    /// </summary>
    public MonoBehaviour FindChoiceItemButton(int choiceIndex) {
        return currentChoiceItems?.Where(item => item.choiceIndex == choiceIndex).FirstOrDefault();
    }
    
    public GameUISelectableButton GetContinueButton() {
        return continueButton;
    }

    /// <summary>
    /// Only the arrival and exit animations can be skipped through this call, and not while a
    /// fast-forward is already running.
    /// </summary>
    public void TryToFastForward()
    {
        if (!fastForward && (currentEventState == EventState.Arriving || currentEventState == EventState.Leaving))
        {
            FastForward();
        }
    }

    /// <summary>
    /// Every input is consumed (the method always returns true). The settings input is handled
    /// first. A click commits a choice or the continue button when buttons are visible, and
    /// otherwise fast-forwards. A close input fast-forwards, and hover and preview inputs drive the
    /// reward preview.
    /// </summary>
    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (screenManager.TryHandleSettingsInput(triggeredMappingID))
        {
            return true;
        }
        
        if (InputHelper.IsClickInput(triggeredMappingID, mapping))
        {
            if (buttonsVisible)
            {
                var choiceItem = triggeredUI?.component?.GetComponent<StoryChoiceItem>();
                if (choiceItem != null)
                {
                    SoundManager.PlayButtonActivatedSfxSignal.Dispatch(triggeredUI);

                    // The replay entry is recorded when the button is pressed, before any deck
                    // picker, so it is kept even if the reward is then declined.
                    allGameManagers.GetReplayManager()
                        .RecordEntry(new ReplayEntryStoryChoiceButton(choiceItem.choiceIndex, choiceItem.WillOpenDeckScreen(saveManager)));
                    
                    if (choiceItem.IsDeckReward())
                    {
                        // While the deck picker is open all choices are disabled. Collecting the
                        // reward commits the choice; declining restores the choices whose
                        // conditions passed.
                        MarkButtonsInteractableIfConditionsPassed(false);
                        rewardPreview.Hide();
                        choiceItem.PresentDeckReward(saveManager, storyManager,
                            didCollectReward =>
                            {
                                if (didCollectReward)
                                {
                                    OnChoicePresented(choiceItem);
                                }
                                else
                                {
                                    MarkButtonsInteractableIfConditionsPassed(true);
                                }
                            });
                    }
                    else if (choiceItem.IsDeckRewards())
                    {
                        rewardPreview.Hide();
                        MarkButtonsInteractableIfConditionsPassed(false);
                        choiceItem.PresentDeckRewards(saveManager, storyManager,
                            didCollectReward =>
                            {
                                if (didCollectReward)
                                {
                                    OnChoicePresented(choiceItem);
                                }
                                else
                                {
                                    MarkButtonsInteractableIfConditionsPassed(true);
                                }
                            });
                    }
                    else
                    {
                        rewardPreview.Show(choiceItem);
                        OnChoicePresented(choiceItem);
                    }

                    return true;
                }
                
                if (continueButton.TryTrigger(mapping, triggeredUI, triggeredMappingID, false))
                {
                    Leave();
                    return true;
                }
            }

            // Any other click, including one on a choice before the buttons are visible, skips the
            // current stage.
            FastForward();
            return true;
        }
        
        if (InputHelper.IsCloseInput(triggeredMappingID))
        {
            FastForward();
            return true;
        }
        
        switch (triggeredMappingID)
        {
            case InputManager.Controls.PointerEnter:
                // Show the card preview for this button if buttons are visible, the button is a card button and a card is set
                var enterHoverChoice = triggeredUI?.component?.GetComponent<StoryChoiceItem>();
                if (buttonsVisible && enterHoverChoice != null)
                {
                    // Takes the last Card or Reward preview entry among the choice's rewards. For
                    // example, entries [Card A, Reward B] select Reward B, and a choice with
                    // neither clears the selection.
                    selectedCardReward = enterHoverChoice.GetRewardsInfo(true)
                        .LastOrDefault(i => i.previewType is StoryChoiceData.PreviewType.Card or StoryChoiceData.PreviewType.Reward);
                    zoomButton.SetActive(selectedCardReward != null && InputManager.Inst.currentInputDeviceMode != InputDeviceType.Mouse);
                    rewardPreview.Show(enterHoverChoice);
                }
                break;
            case InputManager.Controls.PointerExit:
                // Hide the card preview when exiting a hover on a previewable button
                var exitHoverChoice = triggeredUI?.component?.GetComponent<StoryChoiceItem>();
                if (exitHoverChoice != null)
                {
                    selectedCardReward = null;
                    zoomButton.SetActive(false);
                    rewardPreview.Hide();
                }
                break;
            // Opens the card details screen for the selected preview. A Card entry is built from
            // its dataKey, while a Reward entry is only shown for the two upgraded-card reward
            // types handled below. The selection and preview are cleared afterwards.
            case InputManager.Controls.ShowCardPreview:
            {
                if (selectedCardReward != null)
                {
                    screenManager.ShowScreen(ScreenName.CardDetails, screen =>
                    {
                        switch (selectedCardReward.previewType)
                        {
                            case StoryChoiceData.PreviewType.Card:
                                var card = new CardState(saveManager.GetAllGameData().FindCardDataByName(selectedCardReward.dataKey), saveManager, true, false);
                                relicManager?.ApplyCardStateModifiers(card, true);
                                (screen as CardDetailsScreen)?.ShowCard(card);
                                break;
                            case StoryChoiceData.PreviewType.Reward:
                                var reward =
                                    saveManager.GetAllGameData().FindRewardDataByName(selectedCardReward.dataKey);
                                if (reward is GrantUpgradedCachedCardRewardData)
                                {
                                    var grantUpgradedCachedCardRewardData =
                                        (GrantUpgradedCachedCardRewardData) reward;
                                    // The cached card's current modifiers are the base, so the
                                    // preview shows its existing upgrades plus the new one.
                                    var startingModifiers = grantUpgradedCachedCardRewardData.GetCardState(saveManager)
                                        .GetCardStateModifiers();
                                    var upgrades = new List<CardUpgradeData>
                                        {grantUpgradedCachedCardRewardData.GetCardUpgradeData()};

                                    ShowUpgradedCard(screen as CardDetailsScreen, upgrades,
                                        grantUpgradedCachedCardRewardData.GetCardData(saveManager),
                                        startingModifiers);
                                }

                                if (reward is BuildCardRewardData)
                                {
                                    var buildCardRewardData = (BuildCardRewardData) reward;
                                    var cardData = buildCardRewardData.GetCardData();
                                    ShowUpgradedCard(screen as CardDetailsScreen,
                                        buildCardRewardData.GetUpgradeDatas(saveManager), cardData, null);
                                }
                                break;
                        }
                        selectedCardReward = null;
                        rewardPreview.Hide();
                    });
                }
            }
                break;
        }
        
        return true;
    }

    #region Typedefs

    /// <summary>
    /// Arriving lasts until BeginEvent or a fast-forward starts the story, Showing covers the story
    /// itself, and Leaving lasts from Leave until the return to the map.
    /// </summary>
    private enum EventState {
        Arriving,
        Showing,
        Leaving
    }

    #endregion
}
