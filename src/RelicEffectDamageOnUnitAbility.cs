/// <summary>
/// Only stores the int param as DamageAmount for other code to read; no method here applies damage,
/// so the reader decides when it is used and on whom.
/// </summary>
public sealed class RelicEffectDamageOnUnitAbility : RelicEffectBase
{
    public int DamageAmount { get; private set; }

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("Damage Amount")},
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        DamageAmount = relicEffectData.GetParamInt();
    }
}
