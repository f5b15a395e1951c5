using System;
using UnityEngine;

/// <summary>
/// The map screen's effects around the final battles: which animators turn on when the map opens,
/// when the train starts and when it arrives, before the true final boss and after a victory,
/// and the delays between the steps.
/// </summary>
[Serializable]
public sealed class VfxMapScreenFinalBattleData
{
    public GameObject PreFinalBossMapInitAnimator;
    public GameObject PreFinalBossTrainStartAnimator;
    public GameObject PreFinalBossTrainArrivedAnimator;
    public float PreFinalBossStartBattleDelay;

    public GameObject VictoryMapInitAnimator;
    public GameObject VictoryTrainStartAnimator;
    public GameObject VictoryTrainArrivedAnimator;

    public GameObject VictoryFinalBossMapInitAnimator;
    public GameObject VictoryFinalBossTrainStartAnimator;
    public GameObject VictoryFinalBossTrainArrivedAnimator;
    public float VictoryFinalBossStartMoveDelay;

    public float VictoryAnimationEndDelay;
}
