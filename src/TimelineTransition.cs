/*
 * Shows and hides a screen by playing intro and outro timelines, with an optional overlay fade
 * timed from them. Showing activates the object and owner and restarts the intro. Hiding plays the
 * outro, then deactivates both and calls finishedCallback from the director's stopped event. A
 * single stored handler links these steps: each new transition detaches it, and OnDisable runs it
 * by hand if the outro is cut short. Without a director, durations fall back to 0.2 seconds.
 */
using LansaLix.Logging;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.UI;

public class TimelineTransition : ScreenTransition
{
	[SerializeField]
	[Tooltip("Ensures the first frame will be processed immediately to avoid hiccups. Should be false for screens which need to do setup work before the animation begins.")]
	private bool evaluateFirstFrameImmediately = true;

	[SerializeField]
	private CanvasGroup canvasGroup;

	[SerializeField]
	private PlayableDirector introDirector;

	[SerializeField]
	private PlayableDirector outroDirector;

	private bool playingOutro;

	private System.Action<PlayableDirector> onOutroStopped;

	private Sequence overlayFadeSequence;

	private const float defaultOverlayFadeDuration = 0.2f;

	public float IntroDuration
	{
		get
		{
			if (introDirector == null)
			{
				return defaultOverlayFadeDuration;
			}
			return (float)introDirector.duration;
		}
	}

	public float OutroDuration
	{
		get
		{
			if (outroDirector == null)
			{
				return defaultOverlayFadeDuration;
			}
			return (float)outroDirector.duration;
		}
	}

	protected void OnDestroy()
	{
		overlayFadeSequence?.Kill();
		if (introDirector != null)
		{
			introDirector.Stop();
		}
		if (outroDirector != null)
		{
			outroDirector.Stop();
		}
	}

	private void OnDisable()
	{
		overlayFadeSequence?.Kill();
		// If the object is disabled during the outro, the handler runs by hand so hiding and
		// finishedCallback still happen. Detaching it first keeps the handler's own
		// director.Stop() from invoking it a second time.
		if (outroDirector != null && playingOutro)
		{
			outroDirector.stopped -= onOutroStopped;
			onOutroStopped?.Invoke(outroDirector);
		}
	}

	public void HandleScreenOverlayFade(bool setActive, Image overlay, float overlayAlpha)
	{
		// Kills any running fade first so two fades never drive the overlay at once.
		overlayFadeSequence?.Kill();
		if (overlay != null)
		{
			overlayFadeSequence = DOTween.Sequence();
			float endValue = (setActive ? overlayAlpha : 0f);
			Ease ease = (setActive ? Ease.OutCubic : Ease.InCubic);
			float introDuration = ((introDirector != null) ? ((float)introDirector.duration) : defaultOverlayFadeDuration);
			float outroDuration = ((outroDirector != null) ? ((float)outroDirector.duration) : defaultOverlayFadeDuration);
			float num = (setActive ? introDuration : outroDuration);
			// The fade takes half of the matching timeline. For example, a 1 second outro fades to
			// 0 over 0.5 seconds, and a missing director gives 0.1 seconds.
			num /= 2f;
			overlayFadeSequence.Join(DOTweenModuleUI.DOFade(overlay, endValue, num).SetEase(ease));
		}
	}

	public override void TransitionToActive(bool setActive, GameObject owner, System.Action updateCallback, System.Action finishedCallback)
	{
		// Detaches a pending outro handler so an earlier hide cannot fire after a new transition
		// starts.
		if (outroDirector != null && onOutroStopped != null)
		{
			outroDirector.stopped -= onOutroStopped;
		}
		if (setActive)
		{
			Log.Assert(introDirector != null, LogGroups.Animation, "Trying TimelineTransition without a valid intro director.");
			base.gameObject.SetActive(value: true);
			GameObjectUtil.OrNull(owner)?.SetActive(value: true);
			playingOutro = false;
			if (introDirector != null)
			{
				// Stop followed by Play restarts the intro from its beginning even if it was
				// already running.
				introDirector.Stop();
				introDirector.Play();
				if (evaluateFirstFrameImmediately)
				{
					introDirector.Evaluate();
				}
			}
		}
		else
		{
			Log.Assert(outroDirector != null, LogGroups.Animation, "Trying TimelineTransition without a valid outro director.");
			// Runs when the outro director stops: it hides both objects and then reports
			// completion.
			onOutroStopped = delegate(PlayableDirector director)
			{
				director.Stop();
				playingOutro = false;
				base.gameObject.SetActive(value: false);
				GameObjectUtil.OrNull(owner)?.SetActive(value: false);
				finishedCallback?.Invoke();
			};
			if (outroDirector != null)
			{
				outroDirector.Stop();
				outroDirector.stopped += onOutroStopped;
				outroDirector.Play();
				// Applies the first outro frame at once. For the intro this step depends on
				// evaluateFirstFrameImmediately.
				outroDirector.Evaluate();
				playingOutro = true;
			}
			else
			{
				// Without an outro director the screen hides, and finishedCallback runs, at once.
				base.gameObject.SetActive(value: false);
				GameObjectUtil.OrNull(owner)?.SetActive(value: false);
				finishedCallback?.Invoke();
			}
		}
	}
}
