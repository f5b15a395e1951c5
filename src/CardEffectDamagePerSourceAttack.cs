/*
 * Hits every target with a caster's attack damage times a multiplier. GetCaster prefers the
 * character that activated a unit ability and falls back to selfTarget. TestEffect and ApplyEffect
 * both depend on it, so without a caster the effect fails its test and does nothing. When
 * targeting all enemies in a room, duplicate sounds are gated for the length of the damage loop.
 */
using System.Collections;

[SearchWindowPath("Damage")]
public sealed class CardEffectDamagePerSourceAttack : CardEffectDamage
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool), 
                new PropDescription("Use Card Traits not Attacker Traits", "TRUE - Only Bonus Traits authored on this card will be considered\n\nFALSE - Only Bonus Traits authored on the Attacker will be considered")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), 
                new PropDescription("Damage Multiplier", "")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.UseIntRange), 
                new PropDescription("Use Range For Damage Multiplier", "")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMinInt), 
                new PropDescription("Min Damage Multiplier", "")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMaxInt),
                new PropDescription("Max Damage Multiplier", "")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMultiplier),
                new PropDescription("Range Multiplier", "")
            }
        };
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        CharacterState caster = GetCaster(cardEffectParams, coreGameManagers);
        return cardEffectParams.targets.Count > 0 && caster != null;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        CharacterState caster = GetCaster(cardEffectParams, coreGameManagers);
        if (caster == null)
        {
            yield break;
        }

        CombatManager combat = coreGameManagers.GetCombatManager();
                                                          
        // For example, a multiplier of 2 and caster attack of 7 deal 14 to each target. The amount
        // is fixed before any hit, so attack changes during the loop are not picked up.
        int multiplier = cardEffectState.GetUnmodifiedIntInRange();
        int damageAmount = multiplier * caster.GetAttackDamage();

        int soundGateId = SoundManager.INVALID_SOUND_GATE;
        // Only AllEnemiesInRoom opens a sound gate. Otherwise the handle stays INVALID_SOUND_GATE
        // and is still passed to the release call at the end.
        if (cardEffectState.GetTargetMode() == TargetMode.AllEnemiesInRoom)
        {
            soundGateId = combat.IgnoreDuplicateSounds();
        }
        
        foreach (CharacterState character in cardEffectParams.targets)
        {
            // When the bool is set, selfTarget is passed as null. The inspector tooltip ties this
            // to using this card's bonus traits instead of the attacker's.
            CharacterState selfTarget = cardEffectState.GetParamBool() ? null : cardEffectParams.selfTarget;

            yield return combat.ApplyDamageToTarget(damageAmount, character, new CombatManager.ApplyDamageToTargetParameters
            {
                playedCard = cardEffectParams.playedCard,
                finalEffectInSequence = cardEffectParams.finalEffectInSequence,
                relicState = cardEffectParams.sourceRelic,
                selfTarget = selfTarget,
                appliedVfx = cardEffectState.GetAppliedVFX(),
                appliedVfxId = cardEffectParams.appliedVfxId,
            });
        }
        
        combat.ReleaseIgnoreDuplicateCuesHandle(soundGateId);
    }

    CharacterState GetCaster(CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        // All three conditions must hold for the activating character to be used: a played card,
        // that card being a unit ability, and a recorded activator.
        if (cardEffectParams.playedCard != null && cardEffectParams.playedCard.IsUnitAbility() && cardEffectParams.characterThatActivatedAbility != null)
        {
            return cardEffectParams.characterThatActivatedAbility;
        }
        else if (cardEffectParams.selfTarget != null)
        {
            // Otherwise falls back to selfTarget. The method returns null when neither source is
            // available.
            return cardEffectParams.selfTarget;
        }
        return null;
    }
}
