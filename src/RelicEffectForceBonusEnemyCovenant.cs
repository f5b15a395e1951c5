/*
 * Holds a covenant read from the relic effect data in Initialize and returns it through
 * GetCovenantData.
 */
using UnityEngine;

public class RelicEffectForceBonusEnemyCovenant : RelicEffectBase, IRelicEffectForceBonusEnemyCovenant
{
  private CovenantData covenantData;

  public override PropDescriptions CreateEditorInspectorDescriptions() => new()
  {
    { RelicEffectFieldNames.ParamCovenant.GetFieldName(), new PropDescription("Covenant") },
  };

  public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
  {
    base.Initialize(relicState, relicData, relicEffectData);

    covenantData = relicEffectData.GetParamCovenant();
  }

  /// <summary>
  /// Returns null until Initialize has run, because the field has no default value.
  /// </summary>
  public CovenantData GetCovenantData()
  {
    return this.covenantData;
  }
}
