/*
 * Raises each target's cooldown status to either its spawn cooldown or its after-activation
 * cooldown, chosen by the bool parameter. Only the missing difference is added, so a cooldown
 * already at or above the goal is left alone.
 */
using System.Collections;

[SearchWindowPath("Unit Abilities")]
public sealed class CardEffectResetCooldown : CardEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool),
                new PropDescription("Cooldown At Spawn", "If true, sets cooldown to the Cooldown At Spawn. Otherwise, sets cooldown to Cooldown After Activated")
            }
        };

    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        for (int i = cardEffectParams.targets.Count - 1; i >= 0; i--)
        {
            CharacterState target = cardEffectParams.targets[i];

            // A horde unit that is still spawning is skipped when this effect runs from its
            // OnSpawn trigger.
            if (target.HasStatusEffect(StatusEffectConsts.horde) && cardEffectParams.sourceCharacterTriggerState != null && cardEffectParams.sourceCharacterTriggerState.GetTrigger() == CharacterTriggerData.Trigger.OnSpawn && target.IsSpawning)
            {
                continue;
            }

            int targetCooldown = target.GetStatusEffectStacks(StatusEffectConsts.cooldown);
            // Example: a goal of 3 with 1 cooldown stack held adds 2; holding 4 stacks gives -1
            // and adds nothing.
            int cooldownCount = (cardEffectState.GetParamBool() ? target.GetUnitAbilityCooldownAtSpawn() : target.GetUnitAbilityCooldown()) - targetCooldown;

            if (cooldownCount > 0)
            {
                // Immunity is overridden so the cooldown is applied even to units immune to it,
                // and the source is flagged as a hero when the effect's team is heroes.
                CharacterState.AddStatusEffectParams cooldownParams = new CharacterState.AddStatusEffectParams { sourceRelicState = cardEffectParams.sourceRelic, sourceCardState = cardEffectParams.playedCard, sourceIsHero = cardEffectState.GetSourceTeamType() == Team.Type.Heroes, overrideImmunity = true };
                target.AddStatusEffect(StatusEffectConsts.cooldown, cooldownCount, cooldownParams, isFromHiddenTrigger: cardEffectParams.isFromHiddenTrigger);
            }
        }
        yield break;
    }
}
