/*
 * Keeps the int param and exposes it as Damage through the merchant damage interface; applying the
 * damage is left to whatever reads Damage.
 */
using LansaLix;

public class RelicEffectDamagePyreOnMerchantPurchase : RelicEffectBase, IMerchantDamageRelicEffect, IRelicEffect
{
    private int damageAmount;

    public int Damage => damageAmount;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("Damage Amount") },
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);

        damageAmount = relicEffectData.GetParamInt();
    }
}
