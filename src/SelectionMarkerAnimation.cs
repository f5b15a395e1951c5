/*
 * Pulses its object by scaling to scale and back in endless yoyo loops, each half taking duration
 * seconds; the tween starts in Start and is killed on destroy.
 */
using DG.Tweening;
using UnityEngine;

public sealed class SelectionMarkerAnimation : MonoBehaviour
{
	[SerializeField]
	private float scale = 1.1f;

	[SerializeField]
	private float duration = 0.5f;

	[SerializeField]
	private Ease ease = Ease.Linear;

	private Tween tween;

	private void Start()
	{
		tween = transform.DOScale(scale, duration).SetLoops(-1, LoopType.Yoyo).SetEase(ease);
		tween.Play();
	}

	private void OnDestroy()
	{
		tween?.Kill();
	}
}
