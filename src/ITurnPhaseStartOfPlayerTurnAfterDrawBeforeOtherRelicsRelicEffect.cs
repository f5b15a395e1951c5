/// <summary>
/// Phase timing hook for the start of the player's turn, after the draw and before the other after-draw relics.
/// </summary>
public interface ITurnPhaseStartOfPlayerTurnAfterDrawBeforeOtherRelicsRelicEffect : ITurnPhaseTimingRelicEffect
{
}
