/*
 * Records the outcome of one battle in a run, from its indices, turn counts, health lost and trial
 * flags to the score event that WonBattle reads.
 */
using System;

[Serializable]
public sealed class CompletedBattleRecord
{
    public int loopIndex;
    public int battleIndex;
    public int scenarioIndex;
    public int turnsLasted;
    public int totalTurns;
    public int healthLost;
    public string trialID;
    public float bossHPRemaining;
    public bool titanTrial;

    public ScoreEvent scoreEvent = ScoreEvent.NONE;

    public bool HasScoreEvent()
    {
        return scoreEvent != ScoreEvent.NONE;
    }

    public bool WasTrialEnabled()
    {
        return !string.IsNullOrEmpty(trialID);
    }

    public bool WasTitanTrialEnabled()
    {
        return titanTrial;
    }

    /// <summary>
    /// Any score event other than NONE and the three loss events counts as a win, so this returns
    /// false for a record still at NONE as well as for losses.
    /// </summary>
    public bool WonBattle()
    {
        return scoreEvent != ScoreEvent.NONE &&
            scoreEvent != ScoreEvent.BossBattleLoss && scoreEvent != ScoreEvent.HardBattleLoss && scoreEvent != ScoreEvent.NormalBattleLoss;
    }
}
