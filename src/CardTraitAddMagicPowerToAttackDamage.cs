/*
 * Adds to each hit's damage the value CardStatistics reports for this trait's StatValueData, which
 * is the only parameter shown in the inspector.
 */
using LansaLix;
using static CardStatistics;

public sealed class CardTraitAddMagicPowerToAttackDamage : CardTraitState
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions result = new()
        {
        };

        return result.Add(CreateStatValueDataInspectorDescriptions());        
    }

    public override int OnApplyingDamage(ApplyingDamageParameters damageParams, ICoreGameManagers coreGameManagers)
    {
        CardStatistics cardStatistics = coreGameManagers.GetCardStatistics();
        CardStatistics.StatValueData data = StatValueData;
        // The stat is read each time damage is applied, so the bonus follows its current value; a
        // value of 0 leaves damage unchanged.
        int magicShieldValue = cardStatistics.GetStatValue(data);        
        return damageParams.damage + magicShieldValue;
    }
}
