using System;
using System.Linq;
using LansaLix;
using UnityEngine;
using Object = UnityEngine.Object;

//place on gameObject that has a GameUIScreen
//listens to logic triggered on suppliedGameUIScreen of this object

public class UIElementTooltipManager : MonoBehaviour {

	/// <summary>
	/// Static signals, so a provider can force or hide tooltips without holding a reference to this
	/// manager.
	/// </summary>
	public static Signal<ITooltipProvider, ForcedDuration> ForceTooltipSignal { get; } = new Signal<ITooltipProvider, ForcedDuration>();
	public static Signal<ITooltipProvider>                 HideForcedTooltipTooltipSignal { get; } = new Signal<ITooltipProvider>();

	[SerializeField]
	private UIElementTooltipContainer exemplar;

	private ObjectPool<UIElementTooltipContainer> tooltipContainerPool;

	bool forcedTooltipsThisFrame;

	public enum ForcedDuration {
		None,
		Temporary,
		Persistent,
	}

	private void Start()
	{
		// The pool is created in Start, so handlers and ClearTooltips would fail if called before
		// Start runs.
		tooltipContainerPool = new ObjectPool<UIElementTooltipContainer>(() => {
			UIElementTooltipContainer c = Instantiate (exemplar, this.transform);
			c.gameObject.SetActive(false);
			return c;
		}, 1u, 5u);
		// The template stays inactive so only pooled copies ever show.
		exemplar.gameObject.SetActive(false);

		
		ForceTooltipSignal.AddListener(HandleForceTooltipSignal);
		HideForcedTooltipTooltipSignal.AddListener(HandleHideForcedTooltipTooltipSignal);
	}

	private void OnDestroy() {
		ForceTooltipSignal.RemoveListener(HandleForceTooltipSignal);
		HideForcedTooltipTooltipSignal.RemoveListener(HandleHideForcedTooltipTooltipSignal);
		tooltipContainerPool?.DestroyAll(go => Object.Destroy(go));
	}

	private void LateUpdate() {
		//Reset every frame to make sure only UI elements that trigger it every frame can be forced
		forcedTooltipsThisFrame = false;
	}
	
	private void HandleForceTooltipSignal(ITooltipProvider tooltipProvider, ForcedDuration duration) {
		if (tooltipProvider == null || duration == ForcedDuration.None) return;
		
		// The first forced provider in a frame clears everything; further ones in the same frame
		// stack beside it.
		if (!forcedTooltipsThisFrame) {
			ClearTooltips();
		}
		
		AddTooltip(tooltipProvider, duration);

		forcedTooltipsThisFrame = true;
	}

	private void HandleHideForcedTooltipTooltipSignal(ITooltipProvider provider) {
		if (provider == null || tooltipContainerPool == null) return;
		// ToList takes a copy, so releasing during the search doesn't modify the collection being
		// read.
		UIElementTooltipContainer tooltipForComponent = tooltipContainerPool.ToList().Find(c => c.tooltipProvider == provider);
		if (tooltipForComponent != null ) {
			tooltipForComponent.DisableTooltips();
			tooltipContainerPool.Release(tooltipForComponent);
		}
	}

	public void ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID, InputManager inputManager) {
		InputManager.Controls controlID = mapping != null ? (InputManager.Controls)mapping.GetID() : triggeredMappingID;
		//make sure to send in the actual goButton here and not the mapping button of raw etc if you want to detect a press on a button
		switch (controlID) {
			case InputManager.Controls.PointerEnter : {
				var         triggeredComponent = triggeredUI.component;
				var         tooltipProvider    = triggeredComponent.GetComponent<ITooltipProvider>();
				// Hovering a provider with no tooltips, or with tooltips disabled, leaves the
				// current tooltips in place.
				if (tooltipProvider != null && tooltipProvider.TooltipsEnabled && tooltipProvider.Tooltips.Count > 0) {
					ClearTooltips();
					AddTooltip(tooltipProvider);
					if (ShouldChangeCursor(triggeredUI)) {
						inputManager.ApplyCursorStyle(InputManager.CursorStyle.Examine);
					}
				}
				break;
			}
			case InputManager.Controls.PointerExit: {
				var         triggeredComponent = triggeredUI.component;
				var         tooltipProvider    = triggeredComponent.GetComponent<ITooltipProvider>();
				if (tooltipProvider != null) {
					ClearTooltips();
					if (ShouldChangeCursor(triggeredUI)) {
						inputManager.RemoveCursorStyle();
					}
				}

				break;
			}
		}
		
		InputDeviceType deviceType = mapping != null ? mapping.deviceID : InputDeviceType.Keyboard;
		
		//you can trigger a tooltip with pointer, but if the pointer has moved away or a click or 
		//something an update will stop the tooltips, as long as the forcedTooltipsThisFrame bool is not
		//reseted in Late Update
		if (!forcedTooltipsThisFrame) {
			// Navigation devices keep their tooltips unless the input is directional. Temporary
			// tooltips go for any device that reaches this point; persistent ones survive
			// navigation input.
			if (!CoreInput.DeviceUsesNavigation(deviceType) || InputManager.IsDirectional(triggeredMappingID)) {
				// Clear always and persistent for non navigation devices
				foreach (UIElementTooltipContainer container in tooltipContainerPool.ToList()) {
					if (container.duration == ForcedDuration.Temporary || (container.duration == ForcedDuration.Persistent && !CoreInput.DeviceUsesNavigation(deviceType))) {
						container.DisableTooltips();
						tooltipContainerPool.Release(container);
					}
				}
			}
		}
	}

	private bool ShouldChangeCursor(IGameUIComponent triggeredUI) {
		if (triggeredUI.component.GetComponent<IBlockExamineCursor>() != null) {
			return false;
		}
		// Buttons that can be activated keep their own cursor instead of the examine one.
		if (triggeredUI is GameUISelectableButton triggeredButton && triggeredButton.CanBeActivated()) {
			return false;
		}
		return true;
	}

	private void AddTooltip(ITooltipProvider tooltipProvider, ForcedDuration duration = ForcedDuration.None) {
		// Reuse the container already showing this provider, so it never appears twice.
		UIElementTooltipContainer tooltipContainer = tooltipContainerPool.ToList().Find(c => c.tooltipProvider == tooltipProvider);
		if (tooltipContainer == null) {
			tooltipContainer = tooltipContainerPool.Retrieve();
		}
		tooltipContainer.EnableTooltips();
		tooltipContainer.ShowTooltipsForProvider(tooltipProvider, duration);
	}


	public void ClearTooltips() {
		foreach (UIElementTooltipContainer container in tooltipContainerPool.ToList()) {
			container.DisableTooltips();
		}
		// Every container is disabled before release, so nothing pooled stays visible.
		tooltipContainerPool.ReleaseAll();
	}

	// If this tooltip provider object is actively being shown in a tooltip, "re-hover" it in order to refresh the tooltip
	public void RehoverSelectedObject(ITooltipRehoverable rehoverable, InputManager inputManager) {
		bool tooltipIsBeingShown = tooltipContainerPool.ToList().Any(c => c.tooltipProvider == rehoverable.tooltipProvider);
		if (tooltipIsBeingShown) {
			// The exit clears and the enter rebuilds the content; the order matters, as enter
			// alone would reuse the stale container's content.
			ApplyScreenInput(null, rehoverable.gameUISelectable, InputManager.Controls.PointerExit, inputManager);
			ApplyScreenInput(null, rehoverable.gameUISelectable, InputManager.Controls.PointerEnter, inputManager);
		}
	}
}
