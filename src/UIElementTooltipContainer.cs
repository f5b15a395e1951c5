/*
 * Positions a pooled tooltip panel next to whichever UI element is feeding it tooltips.
 * ShowTooltipsForProvider accepts only providers that are Components on a RectTransform, and
 * SetSelectedElement rewires the clear signal, resets pivots and shows tooltips at once or after a
 * delay. During layout, UpdateLayoutAndPosition picks a side, turns it into a pivot and an edge
 * point on the target's corners, and maps that point onto this container's canvas.
 */
using DG.Tweening;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.UI;

//when trigger tooltip display, select and show TooltipContainer
//and have tooltipContainer child have the contents to display
//use this to trigger tooltips also remember to clear with hover leave or directly on these gameObjects
public sealed class UIElementTooltipContainer : TooltipContainer {

	public ITooltipProvider tooltipProvider { get; private set; }

	private RectTransform cachedTriggeredUiRectTransform;
	private Vector2       cachedContainerRectTransformPivot;
	private Tween         showTooltipDelayTween;

	public UIElementTooltipManager.ForcedDuration duration { get; private set; }

	protected override void Awake() {
		base.Awake();
		// Captured before any layout changes it, so each new selection can start from the original
		// pivot.
		cachedContainerRectTransformPivot = tooltipsContainerRectTransform.pivot;
	}

	protected override void OnDestroy() {
		base.OnDestroy();
		// Passing false stops a pending delayed show without running its callback on a destroyed
		// object.
		showTooltipDelayTween?.Kill(false);
	}

	public void ShowTooltipsForProvider(ITooltipProvider provider, UIElementTooltipManager.ForcedDuration duration) {
		if (provider is Component component && component.transform is RectTransform providerRectTransform) {
			SetSelectedElement(provider, providerRectTransform);
			// Assigned after SetSelectedElement, which resets duration to None; reversing the
			// order would lose the forced duration.
			this.duration = duration;
		}
		else {
			Log.Warning(LogGroups.UI, $"Can't show tooltips for {provider} because it doesn't have a RectTransform.");
		}
	}

	/// <summary>
	/// Only the current provider's clear signal is wired to DisableTooltips, so clears from a
	/// previously shown provider no longer hide this container.
	/// </summary>
	private void SetSelectedElement(ITooltipProvider element, RectTransform rectTransform) {
		if (tooltipProvider != null) {
			tooltipProvider.ClearTooltipsSignal?.RemoveListener(DisableTooltips);
		}
		tooltipProvider = element;
		tooltipProvider.ClearTooltipsSignal?.AddListener(DisableTooltips);

		cachedTriggeredUiRectTransform = rectTransform;

		// Restore last computed anchors and pivot
		tooltipsContainerRectTransform.pivot = cachedContainerRectTransformPivot;
		secondaryTooltipsContainerRectTransform.pivot = cachedContainerRectTransformPivot;

		duration = UIElementTooltipManager.ForcedDuration.None;
		// Cancels any delayed show from the previous selection before a new delay starts.
		showTooltipDelayTween?.Kill();
		if (element.TooltipDelay > 0.0f) {
			showTooltipDelayTween = DOVirtual.DelayedCall(element.TooltipDelay, ShowTooltipsForCurrentProvider);
		}
		else {
			ShowTooltipsForCurrentProvider();
		}
	}

	private void ShowTooltipsForCurrentProvider() {
		if (tooltipProvider != null) {
			ShowNewTooltips(tooltipProvider.Tooltips);
		}
	}

	protected override void UpdateLayoutAndPosition() {
		if (tooltipProvider == null) {
			Log.Error(LogGroups.Gameplay, "Missing tooltip provider to update tooltip container.");
			return;
		}
		if (cachedTriggeredUiRectTransform == null) {
			Log.Error(LogGroups.Gameplay, "Missing RectTransform to position the tooltip container alongwith.");
			return;
		}

		// Filled by GetWorldCorners in the order listed above GetPositionFromCorners.
		Vector3[] triggeredUIWorldCorners = new Vector3[4];
		
		var triggeredUICanvas = cachedTriggeredUiRectTransform.GetComponentInParent<Canvas>();
		// A null camera is what RectTransformUtility expects for overlay canvases.
		Camera triggeredUICamera = triggeredUICanvas.renderMode != RenderMode.ScreenSpaceOverlay ? triggeredUICanvas.worldCamera : null;
		TooltipSide tooltipSide   = ResolveSide(RectTransformUtility.WorldToScreenPoint(triggeredUICamera, cachedTriggeredUiRectTransform.position), tooltipProvider.TooltipSide);
		float       pivotAlongSide = tooltipProvider.TooltipSidePivot;
		// Both containers share one pivot so the secondary panel lines up with the primary.
		tooltipsContainerRectTransform.pivot = GetPivot(tooltipSide, pivotAlongSide, tooltipProvider.TooltipAdditionalOffset);
		secondaryTooltipsContainerRectTransform.pivot = GetPivot(tooltipSide, pivotAlongSide, tooltipProvider.TooltipAdditionalOffset);
		cachedTriggeredUiRectTransform.GetWorldCorners(triggeredUIWorldCorners);
		Vector3 containerPosition = GetPositionFromCorners(triggeredUIWorldCorners, tooltipSide, pivotAlongSide);

		// A world-space point on a camera canvas is converted to screen pixels; on an overlay
		// canvas, world coordinates already are screen pixels.
		if (triggeredUICanvas.renderMode != RenderMode.ScreenSpaceOverlay && triggeredUICanvas.worldCamera != null) {
			containerPosition = triggeredUICanvas.worldCamera.WorldToScreenPoint(containerPosition);
		}
		// The screen point is then placed into this container's own canvas space when that canvas
		// renders through a camera.
		if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay && canvas.worldCamera != null) {
			containerPosition = canvas.worldCamera.ScreenToWorldPoint(containerPosition);
		}
		tooltipsContainerRectTransform.position = containerPosition;
		secondaryTooltipsContainerRectTransform.position = containerPosition;

		base.UpdateLayoutAndPosition();
	}


	/// <summary>
	/// The pivot is set on the side facing the target. For example, Left with offset 0.1 gives x =
	/// 1.1, putting the panel's right edge just past the anchor point, away from the target.
	/// </summary>
	public static Vector2 GetPivot(TooltipSide side, float pivotAlongSide, float additionalOffset = 0.0f) {
		switch (side) {
			case TooltipSide.Left:
				return new Vector2(1 + additionalOffset, pivotAlongSide);
			case TooltipSide.Right:
				return new Vector2(0 - additionalOffset, pivotAlongSide);
			case TooltipSide.Bottom:
				return new Vector2(pivotAlongSide, 1 + additionalOffset);
			case TooltipSide.TopRight:
				return new Vector2(0 - additionalOffset, 0 - additionalOffset);
			case TooltipSide.BottomRight:
				return new Vector2(0 - additionalOffset, 1 + additionalOffset);
			case TooltipSide.TopLeft:
				return new Vector2(1 + additionalOffset, 0 - additionalOffset);
			case TooltipSide.BottomLeft:
				return new Vector2(1 + additionalOffset, 1 + additionalOffset);
			default:
				return new Vector2(pivotAlongSide, 0 - additionalOffset);
		}
	}
	
	//index
	//0 - bottom left
	//1 - top left
	//2 - top right
	//3 - bottom right
	public static Vector3 GetPositionFromCorners(Vector3[] corners, TooltipSide side, float pivotAlongSide) {
		// Each edge point is interpolated along its edge. For example, pivotAlongSide 0.25 puts
		// leftMiddle a quarter of the way up from bottom left; corner sides average two such edge
		// points.
		float   increment  = 1.0f - pivotAlongSide;
		Vector3 leftMiddle = corners[0] * increment + corners[1] * pivotAlongSide;
		Vector3 rightMiddle  = corners[3] * increment + corners[2] * pivotAlongSide;
		Vector3 topMiddle    = corners[1] * increment + corners[2] * pivotAlongSide;
		Vector3 bottomMiddle = corners[0] * increment + corners[3] * pivotAlongSide;

		switch (side) {
			case TooltipSide.Left:
				return leftMiddle;
			case TooltipSide.Right:
				return rightMiddle;
			case TooltipSide.Bottom:
				return bottomMiddle;
			case TooltipSide.TopRight:
				return (topMiddle + rightMiddle) * 0.5f;
			case TooltipSide.BottomRight:
				return (bottomMiddle + rightMiddle) * 0.5f;
			case TooltipSide.TopLeft:
				return (topMiddle + leftMiddle) * 0.5f;
			case TooltipSide.BottomLeft:
				return (bottomMiddle + leftMiddle) * 0.5f;
			default:
				return topMiddle;
		}
	}
	
	/// <summary>
	/// Auto picks the side with more room. For example, with Screen.width 1920 and a target at x
	/// 500, 500 &lt; 960 gives Right. VerticalAuto does the same for y, whose screen origin is at
	/// the bottom.
	/// </summary>
	public static TooltipSide ResolveSide(Vector3 targetPos, TooltipSide side) {
		if (side == TooltipSide.Auto) {
			side = (targetPos.x < Screen.width / 2) ? TooltipSide.Right : TooltipSide.Left;
		} else if (side == TooltipSide.VerticalAuto) {
			side = (targetPos.y < Screen.height / 2) ? TooltipSide.Top : TooltipSide.Bottom;
		}
		return side;
	}


	/// <summary>
	/// Adds no top offset to the base layout.
	/// </summary>
	protected override float GetTopOffset() {
		return 0;
	}

}
