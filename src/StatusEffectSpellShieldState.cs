/// <summary>
/// Spell shield status effect. It cancels positive damage from a spell card by setting the output
/// damage to 0, unless that damage counts as piercing.
/// </summary>
[SearchWindowPath("Core")]
public class StatusEffectSpellShieldState : StatusEffectState
{
    public const string StatusId = "spell shield";

    public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
    {
        // Piercing is only checked when a source card exists. Without a card the shield never
        // acts, because the spell test below also needs one.
        bool isPiercingDamage = false;
        if (inputTriggerParams.damageSourceCard != null)
        {
            isPiercingDamage = DamageHelper.IsPiercingDamage(inputTriggerParams.damageSourceCard, inputTriggerParams.damageSourceRelic, coreGameManagers, null, inputTriggerParams.damageType);
        }
        if (isPiercingDamage == false && inputTriggerParams.damage > 0 &&
            inputTriggerParams.damageSourceCard != null && inputTriggerParams.damageSourceCard.GetCardType() == CardType.Spell)
        {
            outputTriggerParams.damage = 0;
            return true;
        }

        return false;
    }
}
