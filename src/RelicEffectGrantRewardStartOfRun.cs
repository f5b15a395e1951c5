/*
 * Queues a configured reward for the start of the run. CopyStartOfRunRewards appends the reward,
 * paired with this effect, to the caller's list when one was set. ApplyEffect grants nothing
 * itself and only logs an error when the reward is missing.
 */
using System.Collections.Generic;
using LansaLix.Logging;
using UnityEngine;

public sealed class RelicEffectGrantRewardStartOfRun : RelicEffectBase, ITurnPhaseStartOfRunRelicEffect
{
  [SerializeField] private GrantableRewardData _reward;

  public override PropDescriptions CreateEditorInspectorDescriptions() => new()
  {
    { RelicEffectFieldNames.ParamGrantableReward.GetFieldName(), new PropDescription("Reward") },
  };

  public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
  {
    base.Initialize(relicState, relicData, relicEffectData);
    // The reward is read from _srcRelicEffectData rather than from the relicEffectData parameter.
    _reward = _srcRelicEffectData.GetParamGrantableReward();
  }

  public void ApplyEffect(RelicEffectParams relicEffectParams)
  {
    if (_reward == null)
    {
      Log.Error(LogGroups.Gameplay, "Cannot grant reward, Reward must be initialized first");
    }
  }

  /// <summary>
  /// A null reward adds nothing, leaving the list unchanged.
  /// </summary>
  public void CopyStartOfRunRewards(ref List<SaveManager.StartOfRunReward> startOfRunRewards)
  {
    if (_reward != null)
    {
      startOfRunRewards.Add(new SaveManager.StartOfRunReward(_reward, this));
    }
  }
}
