/*
 * At the end of the turn, before the hand is discarded, forges cards a number of times scaled by
 * the player's current energy. Initialize reads the upgrade, card filter, base count, target mode
 * and lifetime from the relic effect data. TestEffect passes only when energy is non-zero.
 * ApplyEffect multiplies the base count by energy and passes the total to
 * CardForgeHelper.HandleForge.
 */
using System.Collections;
using LansaLix;
using UnityEngine;

public class RelicEffectForgeEndOfTurnPerEmber : RelicEffectBase, ITurnPhaseEndTurnPreHandDiscardRelicEffect
{
  private CardUpgradeData _forgeUpgradeData;
  private CardUpgradeMaskData _forgeUpgradeFilter;
  private int _count;
  private ForgeTargetMode _targetMode;
  private CardUpgradeLifetime _upgradeLifetime;

  public override PropDescriptions CreateEditorInspectorDescriptions() => new()
  {
    { RelicEffectFieldNames.ParamInt.GetFieldName(), new PropDescription("Forge Count", "Number of times to Forge, scaled by Energy") },
    { RelicEffectFieldNames.ParamCardUpgradeData.GetFieldName(), new PropDescription("Forge Upgrade") },
    { RelicEffectFieldNames.ParamCardFilter.GetFieldName(), new PropDescription("Optional Card Filter", "Used to filter out Forge card targets.\n\nFilters on the Forge upgrade itself will also be checked.") },
    { RelicEffectFieldNames.ParamInt2.GetFieldName(),      new PropDescription("Forge Target Mode", "How valid Hand/Deck Pile cards should be targeted", typeof(ForgeTargetMode)) },
    { RelicEffectFieldNames.ParamInt3.GetFieldName(),      new PropDescription("Upgrade Lifetime", "", typeof(CardUpgradeLifetime)) },
  };

  public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
  {
    base.Initialize(relicState, relicData, relicEffectData);

    _forgeUpgradeData = relicEffectData.GetParamCardUpgradeData();
    _forgeUpgradeFilter = relicEffectData.GetParamCardFilter();
    // This is a count per unit of energy, not a total.
    _count = relicEffectData.GetParamInt();
    _targetMode = (ForgeTargetMode)relicEffectData.GetParamInt2();
    _upgradeLifetime = (CardUpgradeLifetime)relicEffectData.GetParamInt3();
  }

  public bool TestEffect(EndTurnPreHandDiscardRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
  {
    // Only energy is checked here; whether any card can take the upgrade is left to HandleForge.
    if (coreGameManagers.GetPlayerManager().GetEnergy() == 0)
    {
      return false;
    }

    return true;
  }

  public IEnumerator ApplyEffect(EndTurnPreHandDiscardRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
  {
    var playerManager = coreGameManagers.GetPlayerManager();
    // Energy is read when the effect applies. For example, a count of 2 with 3 energy forges 6
    // times.
    var totalCount = _count * playerManager.GetEnergy();

    yield return CardForgeHelper.HandleForge(_targetMode, totalCount, _forgeUpgradeData, _forgeUpgradeFilter, _upgradeLifetime, null, coreGameManagers);
  }
}
