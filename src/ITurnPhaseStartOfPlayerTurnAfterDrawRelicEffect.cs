/// <summary>
/// Phase timing hook for the start of the player's turn, after the draw.
/// </summary>
public interface ITurnPhaseStartOfPlayerTurnAfterDrawRelicEffect : ITurnPhaseTimingRelicEffect
{
}
