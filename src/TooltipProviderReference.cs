/*
 * Returns the tooltip provider component assigned in the inspector, unchanged.
 */
using UnityEngine;

public class TooltipProviderReference : MonoBehaviour
{
    [SerializeField] private TooltipProviderComponent tooltipComponent = null;

    public TooltipProviderComponent GetTooltipProvider() { return tooltipComponent; }
}
