/*
 * Shows a text notification at full opacity for a set time and then fades it out, using a
 * coroutine driven by timing values from the balance data. Calling Show again stops the running
 * coroutine and fade before starting over. finishedShowing turns true once the hold time ends, or
 * when disabling the object cuts the hold short. Release is the hook that subclasses get after the
 * fade or after such a cancellation.
 */
using System.Collections;
using DG.Tweening;
using LansaLix;
using TMPro;
using UnityEngine;

public class NotificationUI : MonoBehaviour {
	/// <summary>
	/// Argument 0 is the text and argument 1 is the hex color, written after the leading hash.
	/// </summary>
	private const string COLOR_FORMAT = "<color=#{1}>{0}</color>";
	[SerializeField]
	protected TMP_Text label = null;
	[SerializeField]
	protected CanvasGroup canvasGroup = null;
	[SerializeField]
	protected Color highlightColor = default;

	public bool finishedShowing { get; private set; } = false;

	private Coroutine showCoroutine;

	private void OnDestroy() {
		CleanUpCoroutine();
	}

	private void OnDisable() {
		// Disabling during the hold phase cancels the notification and hides the canvas at once;
		// disabling during the fade, when finishedShowing is already true, does not take this
		// path.
		if(!finishedShowing && showCoroutine != null) {
			CancelNotification();
		}
	}

	private void CleanUpCoroutine() {
		if(showCoroutine != null) {
			StopCoroutine(showCoroutine);
		}

		canvasGroup.DOKill();
	}

	private void CancelNotification() {
		finishedShowing = true;
		showCoroutine = null;
		canvasGroup.alpha = 0;
		Release();
	}

	public void Show(string content, BalanceData.AnimationTimingData timing) {
		label.SetTextSafe(content);

		Show(timing);
	}

	public void Show(BalanceData.AnimationTimingData timing) {
		gameObject.SetActive(true);
		CleanUpCoroutine();
		showCoroutine = StartCoroutine(NotificationCoroutine(timing));
	}

	public string ColorText(string text) {
		return string.Format(COLOR_FORMAT, text, highlightColor.ToHtmlStringRGBCached());
	}

	protected IEnumerator NotificationCoroutine(BalanceData.AnimationTimingData timing) {
		CleanUpCoroutine();

		finishedShowing = false;
		canvasGroup.alpha = 1f;

		yield return CoreUtil.WaitForSecondsOrBreak(timing.presenceNotificationShowTime);
		// Set before the fade, so callers see the notification as finished while it is still
		// fading out.
		finishedShowing = true;

		yield return canvasGroup.DOFade(0f, timing.presenceNotificationTweenDuration).SetEase(Ease.InQuad).WaitForCompletion();
		Release();
	}

	protected virtual void Release() { }
}
