/*
 * Fades a CanvasGroup in or out, replacing any running fade. Opening activates the object and
 * owner and starts from alpha 0. Closing fades from the current alpha and deactivates both on
 * completion, and finishedCallback is invoked only on that close path.
 */
using DG.Tweening;
using System;
using UnityEngine;

public class ScreenFadeTransition : ScreenTransition {
    [SerializeField] private float transitionDuration = 0.2f;
    [SerializeField] private CanvasGroup canvasGroup;

    private Tween tween;

    protected void OnDestroy() {
        tween?.Kill();
    }

    public override void TransitionToActive(bool setActive, GameObject owner, Action updateCallback, Action finishedCallback) {
        if (setActive) {
            gameObject.SetActive(true);
            owner.OrNull<GameObject>()?.SetActive(true);

            canvasGroup.alpha = 0;
        }

        // Killing the old tween drops its OnComplete, so a close interrupted by an open never
        // deactivates the object.
        tween?.Kill();
        tween = canvasGroup.DOFade(setActive ? 1 : 0, transitionDuration);
        if (updateCallback != null) {
            tween.OnUpdate(() => {
                updateCallback.Invoke();
            });
        }

        if (!setActive) {
            tween.OnComplete(() => {
                gameObject.SetActive(false);
                owner.OrNull<GameObject>()?.SetActive(false);

                finishedCallback?.Invoke();
            });
        }
    }
}
