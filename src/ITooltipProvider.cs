/*
 * Declares read-only tooltip settings (enabled flag, side, pivot, extra offset and delay), the
 * list of tooltip contents, and a Signal for clearing tooltips.
 */
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

public interface ITooltipProvider
{
    bool TooltipsEnabled { get; }

    TooltipSide TooltipSide { get; }

    List<TooltipContent> Tooltips { get; }

    Signal ClearTooltipsSignal { get; }

    float TooltipSidePivot { get; }

    float TooltipAdditionalOffset { get; }

    float TooltipDelay { get; }
}
