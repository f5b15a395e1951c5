/*
 * Draft UI element with root and content transforms and a selectable part; it reveals instantly or
 * through a returned DOTween tween, and toggles interactivity and tooltip side.
 */
using DG.Tweening;
using LansaLix;
using UnityEngine;

public interface IDraftableUI : IGameUISubComponent
{
	Transform rootTransform { get; }

	Transform contentTransform { get; }

	IGameUIComponent SelectableUI { get; }

	void SetRevealed(bool revealed = true);

	Tween AnimateReveal();

	void EnableInteractivity(bool interactive);

	void SetTooltipSide(TooltipSide side);
}
