/*
 * On departing a destination, converts pyre health above a threshold into gold. ApplyEffect
 * subtracts the configured amount from tower HP, triples the remainder, and rounds the result to
 * the nearest multiple of five. It notifies even when no gold is granted.
 */
using System;
using UnityEngine;

public sealed class RelicEffectGoldForPyreHealthOnDeparture : RelicEffectBase, IDepartDestinationRelicEffect
{
  [SerializeField]
  private int goldAbovePyreHealth;

  public override PropDescriptions CreateEditorInspectorDescriptions() => new()
  {
    { RelicEffectFieldNames.ParamInt.GetFieldName(), new PropDescription("Gold for Above Health") },
  };

  public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
  {
    base.Initialize(relicState, srcRelicData, relicEffectData);
    this.goldAbovePyreHealth = relicEffectData.GetParamInt();
  }
  public bool TestEffect(RelicEffectParams relicEffectParams)
  {
    return true;
  }

  public void ApplyEffect(RelicEffectParams relicEffectParams)
  {
    var pyreHp = relicEffectParams.saveManager.GetTowerHP() - this.goldAbovePyreHealth;
    var gold = pyreHp * 3;
    if (gold > 0)
    {
      // For example, HP 30 with a threshold of 23 gives (30-23)*3 = 21, and 21/5.0 = 4.2 rounds to
      // 4, so 20 gold is added.
      gold = (int)Math.Round(gold / 5.0) * 5;
      relicEffectParams.saveManager.AdjustGold(gold);
    }

    this.NotifyRelicTriggered(relicEffectParams.relicManager, (CharacterUI)null);
  }
}
