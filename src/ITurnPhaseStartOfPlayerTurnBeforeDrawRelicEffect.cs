/// <summary>
/// Phase timing hook for the start of the player's turn, before the draw.
/// </summary>
public interface ITurnPhaseStartOfPlayerTurnBeforeDrawRelicEffect : ITurnPhaseTimingRelicEffect
{
}
