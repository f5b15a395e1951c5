/*
 * Declares a pairing of a selectable UI component with its tooltip provider component.
 */
using LansaLix;

public interface ITooltipRehoverable
{
    IGameUIComponent gameUISelectable { get; }
    TooltipProviderComponent tooltipProvider { get; }
}
