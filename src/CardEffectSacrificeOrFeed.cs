/*
 * Either feeds the targets to the effect's owner or sacrifices them, depending on whether any
 * target is a food unit. Food targets go through the feeder rules. Otherwise every target is
 * sacrificed through CardEffectSacrifice.SacrificeTargets, and the owner then receives the feeding
 * VFX and the OnFeed triggers.
 */
using System.Collections;
using System.Collections.Generic;

[SearchWindowPath("Misc")]
public sealed class CardEffectSacrificeOrFeed : CardEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamSubtype), new PropDescription("Target Subtype", "") }
        };
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Needs at least one target, and the first target must not be the owner. Later targets are
        // not checked.
        return cardEffectParams.targets.Count > 0 && cardEffectParams.targets[0] != cardEffectParams.selfTarget;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        if (CombatFeederRules.GetAnyFoodUnits(cardEffectParams.targets))
        {
            yield return CardEffectFeederRules.RunFeederRules(cardEffectState, cardEffectParams, true, coreGameManagers);
        }
        else
        {
            // doNotFullyRemove is always false on this path.
            yield return CardEffectSacrifice.SacrificeTargets(cardEffectState, cardEffectParams, false, coreGameManagers);

            var owner = cardEffectParams.selfTarget;
            if (owner != null)
            {
                var combatManager = coreGameManagers.GetCombatManager();
                owner.GetCharacterUI().ShowEffectVFX(owner, combatManager.FeedingVFX);
                // The queued character trigger runs only in RunTriggerQueue, which comes after the
                // card OnFeed triggers.
                combatManager.QueueTrigger(owner, CharacterTriggerData.Trigger.OnFeed);
                yield return combatManager.ApplyCardTriggers(CardTriggerType.OnFeed, owner.GetSpawnerCard(), triggeredCharacter: owner);
                yield return combatManager.RunTriggerQueue();
            }
        }
    }
}
