/*
 * At the end of the turn, before the hand is discarded, forges cards with a configured upgrade.
 * Initialize reads the upgrade, an optional card filter, a count, a target mode and an upgrade
 * lifetime from the relic effect data. TestEffect passes only when CardForgeHelper finds valid
 * targets for that mode, upgrade and filter. ApplyEffect then hands all five values to
 * CardForgeHelper.HandleForge, which does the targeting and upgrading.
 */
using System.Collections;
using LansaLix;
using UnityEngine;

public class RelicEffectForgeEndOfTurn : RelicEffectBase, ITurnPhaseEndTurnPreHandDiscardRelicEffect
{
  private CardUpgradeData _forgeUpgradeData;
  private CardUpgradeMaskData _forgeUpgradeFilter;
  private int _count;
  private ForgeTargetMode _targetMode;
  private CardUpgradeLifetime _upgradeLifetime;

  public override PropDescriptions CreateEditorInspectorDescriptions() => new()
  {
    { RelicEffectFieldNames.ParamInt.GetFieldName(), new PropDescription("Forge Count", "Number of times to apply the Forge Upgrade") },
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
    // This is the number of times the upgrade is applied, passed unchanged to HandleForge.
    _count = relicEffectData.GetParamInt();
    // The target mode and lifetime are stored as plain ints and cast to their enums here, so the
    // ints must match enum values.
    _targetMode = (ForgeTargetMode)relicEffectData.GetParamInt2();
    _upgradeLifetime = (CardUpgradeLifetime)relicEffectData.GetParamInt3();
  }
  
  public bool TestEffect(EndTurnPreHandDiscardRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
  {
    if (!CardForgeHelper.HasValidTargetCards(_targetMode, _forgeUpgradeData, _forgeUpgradeFilter, coreGameManagers))
    {
      return false;
    }

    return true;
  }

  public IEnumerator ApplyEffect(EndTurnPreHandDiscardRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
  {
    // A missing upgrade ends the coroutine without forging, even when the test passed.
    if (_forgeUpgradeData == null)
    {
      yield break;
    }

    yield return CardForgeHelper.HandleForge(_targetMode, _count, _forgeUpgradeData, _forgeUpgradeFilter, _upgradeLifetime, null, coreGameManagers);
  }
}
