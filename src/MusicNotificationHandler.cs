/*
 * Listens for battle music changes and, after a delay taken from the balance data, shows a
 * notification naming the new track, with the name in the notification's highlight color. The
 * listener is added in Start and removed in OnDestroy, which also kills the pending delay tween.
 * When the notification appears, it is moved to the first sibling, and the resizer snaps to its
 * alternative size and then tweens back to the default size.
 */
using DG.Tweening;
using LansaLix;
using UnityEngine;

public class MusicNotificationHandler : MonoBehaviour
{
	[SerializeField]
	private BalanceData balanceData;
	[SerializeField]
	private TransformResizer transformResizer;
	[SerializeField]
	private NotificationUI notificationUI;


	[SerializeField]
	[LocalizedTextKey]
	private string battleLabelTemplateKey;

	private Tween delayTween;

	protected void Start()
	{
		// The notification stays hidden until the first track change.
		notificationUI.gameObject.SetActive(false);
		SoundManager.BattleMusicChanged.AddListener(OnBattleMusicChanged);
	}

	private void OnDestroy()
	{
		SoundManager.BattleMusicChanged.RemoveListener(OnBattleMusicChanged);
		delayTween?.Kill();
	}

	private void OnBattleMusicChanged(string trackName)
	{
		// The localized template receives the already color-tagged track name as its argument.
		string content = string.Format(battleLabelTemplateKey.Localize(), notificationUI.ColorText(trackName));
		delayTween = DOVirtual.DelayedCall(balanceData.GetAnimationTimingData().musicNotificationDelayTime, () => ShowContent(content));
	}

	private void ShowContent(string content)
	{
		notificationUI.transform.SetAsFirstSibling();
		notificationUI.Show(content, balanceData.GetAnimationTimingData());
		// Snaps the alternative dimensions, then tweens back to the default ones over the tween
		// duration.
		transformResizer.ApplyAlternativeDimensions(alternative: true);
		transformResizer.ApplyAlternativeDimensions(alternative: false, balanceData.GetAnimationTimingData().presenceNotificationTweenDuration);
	}
}
