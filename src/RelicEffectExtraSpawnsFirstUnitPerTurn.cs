/*
 * Adds a fixed number of extra spawns when a unit spawns on a team that matches the configured
 * filter. Initialize reads the count and the filter from the relic effect data, and
 * GetUnitSpawnCountModifier returns either that count or zero.
 */
using UnityEngine;

public sealed class RelicEffectExtraSpawnsFirstUnitPerTurn : RelicEffectBase, IUnitSpawnCountModifierRelicEffect
{
  public override bool CanApplyInPreviewMode => true;
  public override bool CanShowNotifications => false;

  [SerializeField]
  private int extraSpawns;
  [SerializeField]
  private Team.Type teamFilter;

  public override PropDescriptions CreateEditorInspectorDescriptions() => new()
  {
    { RelicEffectFieldNames.ParamInt.GetFieldName(), new PropDescription("Num Extra Spawns") },
    { RelicEffectFieldNames.ParamSourceTeam.GetFieldName(), new PropDescription("Team Filter") },
  };

  public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
  {
    base.Initialize(relicState, relicData, relicEffectData);
    this.extraSpawns = relicEffectData.GetParamInt();
    this.teamFilter = relicEffectData.GetParamSourceTeam();
  }

  public int GetUnitSpawnCountModifier(CharacterData spawningUnitData, Team.Type spawningOnTeam)
  {
    // The filter is tested as bit flags, so a filter that combines several teams matches any one
    // of them. For example, with extraSpawns 2 a matching team returns 2 and any other team
    // returns 0.
    if ((spawningOnTeam & this.teamFilter) != 0)
    {
      return this.extraSpawns;
    }
    return 0;
  }
}
