/*
 * One card slot in a mastery meter, whose state picks which card image is visible, if any.
 * AnimateChangeCoroutine flips the slot like a card: it grows, squashes to zero width, swaps
 * state, then expands and settles back to normal scale.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class CardMasteryItem : MonoBehaviour, IDataView<CardMasteryItem.State>
{
	public enum State
	{
		NONE,
		Mastered,
		Discovered,
		Undiscovered
	}

	[SerializeField]
	private Image normalCard;

	[SerializeField]
	private Image masteredCard;

	public State CurrentState { get; private set; }

	public void Set(State state, int index = 0)
	{
		// NONE hides the slot, and Undiscovered keeps it visible with both card images off.
		base.gameObject.SetActive(state != State.NONE);
		base.transform.localScale = Vector3.one;
		CurrentState = state;
		normalCard.gameObject.SetActive(state == State.Discovered);
		masteredCard.gameObject.SetActive(state == State.Mastered);
	}

	public void Clear()
	{
		base.gameObject.SetActive(false);
	}

	public IEnumerator AnimateChangeCoroutine(State toState, BalanceData.ChecklistChangeAnimationTiming timing, System.Action<Vector3> changeAppliedCallback)
	{
		float targetScale = 1.25f;
		// The four tween phases split the timing evenly, so a 1 second change gives 0.25 seconds
		// per phase.
		float duration = timing.changeAnimationDuration / 4f;
		yield return base.transform.DOScale(targetScale, duration).WaitForCompletion();
		yield return base.transform.DOScale(new Vector2(0f, targetScale), duration).WaitForCompletion();
		changeAppliedCallback?.Invoke(base.transform.position);
		Set(toState);
		// Set resets the scale to one, so the squashed scale is applied again to carry on the
		// flip.
		base.transform.localScale = new Vector2(0f, targetScale);
		yield return base.transform.DOScale(targetScale, duration).WaitForCompletion();
		yield return base.transform.DOScale(1f, duration).WaitForCompletion();
	}
}
