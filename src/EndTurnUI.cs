/*
 * Drives the end-turn button's state and a pulsing highlight on it. SetActive keeps the button's
 * interactable flag in line with the Active property, and SetEnergy records whether energy has
 * reached zero. Both then call RefreshHighlight, which shows the highlight only while the button
 * is active and energy is zero. The highlight pulses with an endless yoyo scale tween, which is
 * killed when the highlight turns off or the object is destroyed.
 */
using DG.Tweening;
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

public sealed class EndTurnUI : MonoBehaviour, IGameUISubComponent
{
	[SerializeField] private Image highlight = null!;
	[SerializeField] private float tweenHighlightDuration = 0.75f;

	[SerializeField] private float highlightStartScale = 1f;

	[SerializeField] private float highlightEndScale = 1.2f;

	[SerializeField] private Ease highlightEase = Ease.Linear;

	GameUISelectableButton? button;
	public GameUISelectableButton? Button => button ??= GetComponent<GameUISelectableButton>();

	public bool Active { get; private set; }

	bool       outOfEnergy;

	void OnDestroy()
	{
		highlight.transform.DOKill();	
	}

	public void SetEnergy(int newEnergy)
	{
		outOfEnergy = newEnergy == 0;

		RefreshHighlight();
	}

	public void SetActive(bool active)
	{
		var interactable = true;
		if (Button)
		{
			// This also catches the case where only the button's interactable flag has drifted
			// from Active, for example Active is true but something else set interactable to
			// false; the state is then reapplied instead of returning early.
			interactable = Button.interactable == active;
		}

		if (active == Active && interactable) return;

		if (Button)
		{
			Button.interactable = active;
		}
	
		Active = active;

		RefreshHighlight();
	}

	void RefreshHighlight()
	{
		bool highlightActive = Active && outOfEnergy;

		highlight.gameObject.SetActive(highlightActive);

		if (highlightActive)
		{
			highlight.transform.localScale = new Vector3(highlightStartScale, highlightStartScale, 0);
			var end = new Vector3(highlightEndScale, highlightEndScale, 0);
			highlight.transform.DOScale(end, tweenHighlightDuration).SetEase(highlightEase).SetLoops(-1, LoopType.Yoyo);
		}
		else
		{
			highlight.transform.DOKill();
			highlight.transform.localScale = Vector3.one;
		}
	}

	public void ToggleNavigation(bool isActive)
	{
		if (Button != null)
		{
			Button?.ToggleNavigation(isActive);
			Button!.interactable = isActive;
			Button.enabled = isActive;
		}
	}

}
