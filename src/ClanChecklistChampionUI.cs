/*
 * Shows a champion portrait in its locked or unlocked sprite with an optional mastery frame, and
 * animates that frame in by fading from clear and scaling from 0.8 to 1.
 */
using System.Collections;
using DG.Tweening;
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

public class ClanChecklistChampionUI : MonoBehaviour
{
	[SerializeField]
	private Image championImage;

	[SerializeField]
	private Image masteryFrame;

	public void Set(bool unlocked, Sprite spriteUnlocked, Sprite spriteLocked)
	{
		championImage.sprite = ((!unlocked) ? spriteLocked : spriteUnlocked);
	}

	public void SetMastered(bool mastered)
	{
		masteryFrame.gameObject.SetActive(mastered);
	}

	public IEnumerator AnimateMasteryCoroutine(BalanceData.ChecklistChangeAnimationTiming timing, System.Action<Vector3> changeAppliedCallback)
	{
		float duration = timing.changeAnimationDuration;
		masteryFrame.gameObject.SetActive(value: true);
		masteryFrame.color = ColorUtil.SetAlpha(masteryFrame.color, 0f);
		GameObjectUtil.SetScale(masteryFrame.transform, 0.8f, 0.8f);
		masteryFrame.DOFade(1f, duration);
		masteryFrame.transform.DOScale(1f, duration).SetEase(Ease.OutBack).WaitForCompletion();
		// The callback fires halfway through, at the frame's position. With a duration of 1, it
		// fires at 0.5 seconds and the coroutine ends after 1 second plus the spacing.
		yield return new WaitForSeconds(duration / 2f);
		changeAppliedCallback?.Invoke(masteryFrame.transform.position);
		yield return new WaitForSeconds(duration / 2f);
		yield return CoreUtil.WaitForSecondsOrBreak(timing.changeAnimationSpacing);
	}
}
