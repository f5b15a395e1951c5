/*
 * Animates a dialog inside a UIScreen between its shown and hidden states. Open and Close go
 * through SetActive, and Close may close the whole parent screen instead, depending on a
 * serialized flag. Awake hides a dialog that starts inactive by zeroing its scale and overlay
 * alpha, after storing the authored overlay alpha so that opening can fade back to it.
 * TransitionToActive hands off to a TimelineTransition when one is assigned. Otherwise it builds a
 * DOTween sequence of scale, canvas fade and overlay fade, and on close it deactivates the dialog
 * and its owner only when the sequence completes.
 */
using DG.Tweening;
using LansaLix;
using LansaLix.Logging;
using System;
using UnityEngine;
using UnityEngine.UI;

public class ScreenDialog : ScreenTransition {
    [SerializeField] protected Image _screenOverlay;
    [SerializeField] protected CanvasGroup _canvasGroup;
    [SerializeField] protected GameUISelectableButton _closeButton;

    [SerializeField, Tooltip("Whether the parent UIScreen should close when this dialog is closed.")]
    private bool _closeScreenOnDialogClosed;
    [SerializeField] private TimelineTransition _timelineTransition;

    private UIScreen _parentScreen;
    private INavigationLayer _navigationLayer;
    private Sequence transitionSequence;

    private INavigationLayer navigationLayer => _navigationLayer ?? (_navigationLayer = GetComponent<INavigationLayer>());
    /// <summary>
    /// Overlay alpha to restore on open, captured in Awake only when the dialog starts inactive;
    /// otherwise it keeps its default of 1.
    /// </summary>
    private float _screenOverlayAlpha = 1;

    public static float OPEN_DURATION = 0.2f;
    public static float CLOSE_DURATION = 0.2f;

    private void Awake() {
        _parentScreen = GetComponentInParent<UIScreen>();
        if (_parentScreen == null) {
            Log.Warning(LogGroups.Gameplay, "Screen dialog is being used outside a UIScreen");
        }

        // A starting scale of 0 lets the opening DOScale tween grow the dialog into view.
        if (Active == false) {
            GameObjectUtil.SetScale(transform, 0, 0);

            if (_screenOverlay) {
                _screenOverlayAlpha = _screenOverlay.color.a;
                _screenOverlay.color = ColorUtil.SetAlpha(_screenOverlay.color, 0);
            }
        }
    }

    private void OnDestroy() {
        this.transitionSequence?.Kill();
    }

    /// <summary>
    /// Returns true only when a close input targets this dialog's close button; all other input is
    /// left for the caller to handle.
    /// </summary>
    public virtual bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID) {
        if (InputHelper.IsCloseInput(triggeredMappingID) && triggeredUI!=null) {
            if (triggeredUI.IsGameUIComponent(_closeButton)) {
                Close();
                return true;
            }
        }

        return false;
    }

    public void Open() {
        SetActive(true);
    }

    public virtual void Close() {
        if (_closeScreenOnDialogClosed) {
            // When the parent is missing, nothing is closed at all, not even the dialog itself.
            _parentScreen?.Close();
        } else {
            CloseSelf();
        }
    }

    private void CloseSelf() {
        SetActive(false);
    }

    public delegate void OnUpdateCallback();

    public override void TransitionToActive(bool setActive, GameObject owner, Action updateCallback, Action finishedCallback) {
        // Killing the running sequence stops a previous open or close from fighting this one, and
        // under DOTween's default its OnComplete does not run.
        this.transitionSequence?.Kill();

        // The owner and dialog are activated even when closing, so the closing animation is
        // visible.
        owner.OrNull<GameObject>()?.SetActive(true);
        gameObject.SetActive(true);

        if (_timelineTransition != null) {

            _timelineTransition.TransitionToActive(setActive, owner, updateCallback, finishedCallback);
            _timelineTransition.HandleScreenOverlayFade(setActive, _screenOverlay, _screenOverlayAlpha);

        } else {

            Ease ease = setActive ? Ease.OutCubic : Ease.InCubic;
            float duration = setActive ? OPEN_DURATION : CLOSE_DURATION;

            this.transitionSequence = DOTween.Sequence();

            // The update callback is attached only when opening.
            if (setActive) {
                this.transitionSequence.OnUpdate(() => {
                    updateCallback?.Invoke();
                });
            }

            if (_canvasGroup) {
                float alpha = setActive ? 1f : 0f;
                // Worked timing with duration 0.2: opening fades the canvas in over 0 to 0.1s, and
                // closing fades it out over 0.1 to 0.2s, so on close it finishes together with the
                // scale tween.
                float delay = setActive ? 0 : duration / 2;
                this.transitionSequence.Insert(delay, _canvasGroup.DOFade(alpha, duration / 2).SetEase(ease));
            }

            // Closing shrinks only to 0.9, so the canvas fade is what hides the dialog.
            float scale = setActive ? 1f : 0.9f;
            this.transitionSequence.Insert(0, transform.DOScale(scale, duration).SetEase(ease));

            if (_screenOverlay) {
                float amount = setActive ? _screenOverlayAlpha : 0;
                // Join places the overlay fade at the same start time as the scale tween inserted
                // at 0.
                this.transitionSequence.Join(_screenOverlay.DOFade(amount, duration).SetEase(ease));
            }

            if (!setActive) {
                this.transitionSequence.OnComplete(() => {
                    // The completion runs after a delay, so the dialog and owner are checked in
                    // case they were destroyed meanwhile.
                    if (gameObject) {
                        gameObject.SetActive(false);
                    }
                    if (owner) {
                        owner.SetActive(false);
                    }
                    finishedCallback?.Invoke();
                });
            } else {
                this.transitionSequence.OnComplete(() => {
                    finishedCallback?.Invoke();
                });
            }
        }
    }
}
