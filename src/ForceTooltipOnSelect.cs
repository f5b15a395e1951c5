/*
 * When this element is selected and the current input mode uses navigation, dispatches a signal
 * asking the tooltip manager to force the referenced provider's tooltip for the configured
 * duration.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class ForceTooltipOnSelect : MonoBehaviour, ISelectHandler
{
    [SerializeField] private TooltipProviderComponent tooltipProvider;
    [SerializeField] private UIElementTooltipManager.ForcedDuration forcedDuration = UIElementTooltipManager.ForcedDuration.Temporary;

    private void Start() {
    }

    public void OnSelect(BaseEventData eventData) {
        if (enabled && tooltipProvider && InputManager.Inst.currentInputModeUsesNavigation) {
            UIElementTooltipManager.ForceTooltipSignal.Dispatch(tooltipProvider, forcedDuration);
        }
    }
}
