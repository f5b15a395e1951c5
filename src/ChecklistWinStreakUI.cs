/*
 * A win-streak display that can animate one checklist change. Set stores the streak and drops any
 * pending change. SetChangeData shows the old value when the change matches this streak, and
 * AnimateChangeCoroutine pulses the scale while switching to the new value.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;

public sealed class ChecklistWinStreakUI : WinStreakUI, IDataView<WinStreak>
{
	private WinStreak winStreakData;

	private ChecklistChangeData checklistChangeData;

	public void Set(WinStreak setWinStreakData, int index = 0)
	{
		winStreakData = setWinStreakData;
		checklistChangeData = null;
		Refresh(winStreakData);
	}

	protected override void SetTooltip(string title, string body)
	{
		if (optionalTooltipProvider != null)
		{
			optionalTooltipProvider.SetTooltipLocalized(title, "<i>" + body + "</i>");
		}
	}

	public override void Clear()
	{
		base.Clear();
		winStreakData = null;
	}

	public void SetChangeData(ChecklistChangeData setChecklistChangeData)
	{
		// A change applies only when its level equals the streak's bucket start level and its true
		// final boss flag matches; otherwise it is ignored and nothing animates.
		if (winStreakData != null && setChecklistChangeData.level == winStreakData.bucketStartLevel && setChecklistChangeData.isTfbVictory == winStreakData.trueFinalBossStreak)
		{
			checklistChangeData = setChecklistChangeData;
			Set(setChecklistChangeData.oldValue, setChecklistChangeData.level, setChecklistChangeData.isTfbVictory);
		}
	}

	public IEnumerator AnimateChangeCoroutine(BalanceData.ChecklistChangeAnimationTiming timing, System.Action<Vector3> changeAppliedCallback)
	{
		if (checklistChangeData == null)
		{
			yield break;
		}
		// Half the duration grows the scale to 1.1 and the other half springs it back with
		// OutBack, and the spacing is waited out afterwards.
		float duration = timing.changeAnimationDuration / 2f;
		yield return base.transform.DOScale(1.1f, duration).SetEase(Ease.InOutQuad).WaitForCompletion();
		// The new value is swapped in at peak scale.
		Set(checklistChangeData.newValue, checklistChangeData.level, checklistChangeData.isTfbVictory);
		changeAppliedCallback.Invoke(base.transform.position);
		yield return base.transform.DOScale(1f, duration).SetEase(Ease.OutBack).WaitForCompletion();
		yield return CoreUtil.WaitForSecondsOrBreak(timing.changeAnimationSpacing);
	}
}
