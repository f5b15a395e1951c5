/*
 * Tweens moveObject up over duration, optionally shrinking it and fading its sprite, and destroys
 * this component's GameObject when the move ends. OnDestroy kills those tweens so none keep
 * running.
 */
using System;
using DG.Tweening;
using UnityEngine;

public sealed class MoveUpAndDestroy : MonoBehaviour
{
	[SerializeField]
	private GameObject moveObject;

	[SerializeField]
	private float distance = 1f;

	[SerializeField]
	private float duration = 1f;

	[SerializeField]
	private bool scaleDown;

	[SerializeField]
	private bool fadeOut;

	private SpriteRenderer spriteRenderer;

	private void Start()
	{
		if (scaleDown)
		{
			moveObject.transform.DOScale(new Vector3(0f, 0f, 0f), duration);
		}
		spriteRenderer = moveObject.GetComponent<SpriteRenderer>();
		if (fadeOut)
		{
			spriteRenderer.OrNull()?.DOFade(0f, duration);
		}
		// Targets the local position (0, distance, 0) rather than an offset, so x and z end at
		// zero.
		moveObject.transform.DOLocalMove(new Vector3(0f, distance, 0f), duration).OnComplete(delegate
		{
			UnityEngine.Object.Destroy(base.gameObject);
		});
	}

	private void OnDestroy()
	{
		moveObject.transform.DOKill();
		spriteRenderer.OrNull()?.DOKill();
	}
}
