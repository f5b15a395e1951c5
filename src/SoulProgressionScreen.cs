/*
 * Shows how far each soul's unlock progress moved during a run. SetSoulUnlockProgress stores the
 * list and calls TryInitialize, which goes ahead only once a SaveManager has arrived through
 * NewProviderAvailable. Initialize then hides the content, fades the overlay on, hands the list to
 * soulProgressionUI and plays the intro sequence. The first click on empty space or on an item
 * skips the item animation, and the collect button fades the content out and closes the screen.
 * The intro and outro share the one sequence field, which is killed before a new sequence is built
 * and when the screen is destroyed.
 */
using System.Collections.Generic;
using DG.Tweening;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SoulProgressionScreen : UIScreen
{ 
    [SerializeField, AssertNotNull]
    private FaderUI overlay;
    [SerializeField, AssertNotNull]
    private CanvasGroup headerCanvasGroup;
    [SerializeField, AssertNotNull]
    private TextMeshProUGUI headerLabel;
    [Space()]
    [SerializeField, AssertNotNull]
    private CanvasGroup contentCanvasGroup;
    [SerializeField, AssertNotNull]
    private GameUISelectableButton collectButton;
    [SerializeField, AssertNotNull]
    private SoulProgressionUI soulProgressionUI;
    [Space()]
    [SerializeField]
    private float tweenDuration;
    private SaveManager saveManager;
    private MetagameSaveData metagameSave;
    private Sequence sequence;
    private bool hasClickedNullSpace;
    /// <summary>
    /// The same list reference is passed to soulProgressionUI, so ResetData's Clear empties the
    /// caller's list and the UI's data too.
    /// </summary>
    private List<GameOverScreen.SoulUnlockProgressInfo> soulsUnlockProgress = new List<GameOverScreen.SoulUnlockProgressInfo>();

    public override ScreenName GetScreenName() {
        return ScreenName.SoulProgression;
    }

    public override Hud.State GetHudState() {
        return Hud.State.NONE;
    }

    public override IGameUIComponent GetDefaultGameUISelectable() {
        return collectButton;
    }

    protected override void Start() {
        base.Start();
        CoreSignals.InputModeChanged.AddListener(OnInputModeChanged);
    }

    protected override void OnDestroy() {
        base.OnDestroy();
        KillTweens();
        CoreSignals.InputModeChanged.RemoveListener(OnInputModeChanged);
    }

    public override void NewProviderAvailable(IProvider newProvider) {
        base.NewProviderAvailable(newProvider);
        if (DepInjector.MapProvider<SaveManager>(newProvider, ref saveManager))
            metagameSave = saveManager.GetMetagameSave();
    }

    /// <summary>
    /// Without a SaveManager there is no metagame save or timing data, so initialization waits for
    /// the provider.
    /// </summary>
    protected override bool CanInitialize() {
        if (!base.CanInitialize())
            return false;

        if (!saveManager)
            return false;

        return true;
    }

    protected override void Initialize() {
        base.Initialize();
        HideContent();
        // Content is filled and animated only once the overlay fade-on finishes, or at once when
        // there is no overlay.
        if (overlay) {
            Tweener tween = overlay.FadeOn();
            tween.OnComplete(() => { SetSoulProgression(); });
        } else
            SetSoulProgression();
    }

    public override void Close() {
        ResetData();
        collectButton.gameObject.SetActive(false);
        if (overlay) {
            // Closing is deferred until the overlay has faded off, so the screen stays up during
            // the fade.
            TweenCallback onComplete = () => { base.Close(); };
            overlay.FadeOff().OnComplete(onComplete);
        } else
            base.Close();
    }

    public void SetSoulUnlockProgress(List<GameOverScreen.SoulUnlockProgressInfo> soulsUnlockProgress) {
        this.soulsUnlockProgress = soulsUnlockProgress;
        TryInitialize();
    }

    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID) {
        if (screenManager.TryHandleSettingsInput(triggeredMappingID))
            return true;

        if (soulProgressionUI.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
            return true;

        // post tween input
        if (InputHelper.IsClickInput(triggeredMappingID, mapping)) {
            // A null triggeredUI means the click hit no selectable element.
            bool clickedNull = triggeredUI == null;
            bool clickedOnItem = soulProgressionUI.IsItemClicked(triggeredUI);
            // Only the first such click fast-forwards; later clicks fall through to the collect
            // button check.
            if ((clickedNull || clickedOnItem) && !hasClickedNullSpace) {
                hasClickedNullSpace = true;
                soulProgressionUI.FastForward();
                return true;
            }
        }

        if (collectButton.TryTrigger(mapping, triggeredUI, triggeredMappingID)) {
            SoundManager.PlayButtonActivatedSfxSignal.Dispatch(collectButton);
            DoAnimateOut();
            return true;
        }

        // Every remaining input is consumed, so nothing behind this screen receives it.
        return true;
    }

    private void HideContent() {
        headerCanvasGroup.alpha = 0;
        contentCanvasGroup.alpha = 0;
        collectButton.gameObject.SetActive(false);
    }

    private void DoAnimateOut() {
        // Kills the intro sequence, which may still be running, so its tweens don't fight the
        // fade-out.
        KillTweens();
        sequence = DOTween.Sequence();

        collectButton.gameObject.SetActive(false);

        sequence.Append(contentCanvasGroup.DOFade(0, tweenDuration));
        // soulProgressionUI deactivates itself when it has no data, and then it gets no squash
        // tweens.
        if (soulProgressionUI.gameObject.activeSelf)
            soulProgressionUI.JoinTweenOutToSequence(sequence, tweenDuration);

        Close();
    }

    private void KillTweens() {
        // Before the first sequence is built the field is null, and ?? false treats that as
        // inactive; Kill(false) stops tweens where they are without completing them.
        if (sequence?.active ?? false)
            sequence.Kill(false);
    }

    private void SetSoulProgression() {
        SetSoulProgressionUI();
        ShowSoulProgressionSequence();
    }

    private void SetSoulProgressionUI() {
        soulProgressionUI.Set(
            soulsUnlockProgress,
            saveManager,
            soundManager
        );
    }

    private void ResetData() {
        soulsUnlockProgress.Clear();
    }

    private void ShowSoulProgressionSequence() {
        KillTweens();
        sequence = DOTween.Sequence();

        headerCanvasGroup.alpha = 1;
        contentCanvasGroup.alpha = 1;
        // The header grows 1.5 times slower than the other tweens, for example 0.6 s when
        // tweenDuration is 0.4.
        float sequenceTweenDuration = tweenDuration * 1.5f;

        // Disable input on content while animating in
        contentCanvasGroup.interactable = false;
        
        headerCanvasGroup.transform.SetScale(0f, 0.9f);
        sequence.Append(headerCanvasGroup.transform.DOScale(1f, sequenceTweenDuration).SetEase(Ease.OutBack));
        
        collectButton.gameObject.SetActive(true);
        sequence.Append(TweenInTransform(collectButton.transform));
        
        // This starts a coroutine on the item UI and adds nothing to the sequence, so the item
        // animation runs alongside the header and button tweens.
        soulProgressionUI.JoinTweenInToSequence();
        
        // Re-enable input after animations are done
        sequence.AppendCallback(() => contentCanvasGroup.interactable = true);
    }

    /// <summary>
    /// Kills any running scale tween on the transform, then pops it from zero to full scale with an
    /// OutBack overshoot.
    /// </summary>
    private Tween TweenInTransform(Transform transform) {
        transform.DOKill(false);
        transform.SetScale(0, 0);
        return transform.DOScale(1, tweenDuration).SetEase(Ease.OutBack);
    }
}
