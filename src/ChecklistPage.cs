/*
 * Base for compendium pages that take part in checklist updates; here ApplyChanges reports false
 * and the animation ends at once, so subclasses override the hooks they need.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ChecklistPage : CompendiumPage
{
	public bool HasChanges { get; protected set; }

	public virtual void Initialize(SaveManager saveManager)
	{
	}

	public virtual bool ApplyChanges(IReadOnlyList<ChecklistChangeData> changeDatas)
	{
		return false;
	}

	public virtual IEnumerator AnimateChangesCoroutine(BalanceData.ChecklistChangeAnimationTiming timing, System.Action<Vector3> changeAppliedCallback)
	{
		yield break;
	}
}
