using DG.Tweening;
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// This allows for a permanent shimmer / fade tween along the alpha channel of a graphic.
/// NOTE: This does not inherit from DoTweenBase, as that class only allows for using a tween one time and controls the object activity
/// </summary>
public sealed class AutoFadeTween : MonoBehaviour
{
	[SerializeField] private float from = 1.0f;
	[SerializeField] private float to = 0.0f;
	[SerializeField] private Image target;
	[SerializeField] private float duration;
	[SerializeField] private Ease ease;

	public void StartTween()
	{
		// Kills any running tween first, so Start and OnEnable both calling this on the first
		// frame do not stack two loops.
		target.DOKill();
		target.color = ColorUtil.SetAlpha( target.color, from );
		target.DOFade( to, duration )
			.SetEase( ease )
			.SetLoops( -1, LoopType.Yoyo );
	}

	public void StopTween()
	{
		target.DOKill();

	}

	#region Unity Lifecycle

	void Start()
	{
		this.StartTween();
	}

	void OnEnable()
	{
		this.StartTween();
	}

	void OnDisable()
	{
		this.StopTween();
	}

	void OnDestroy()
	{
		this.StopTween();
	}

	#endregion
}
