/*
 * Sums the attack damage of all targets, multiplies the sum, and deals that total to each target.
 * Each target therefore takes the group's combined attack rather than its own. The amount is
 * computed once before any hit. A sound gate is held during the loop when targeting all enemies in
 * the room.
 */
using System.Collections;
using System.Collections.Generic;

[SearchWindowPath("Damage")]
public sealed class CardEffectDamagePerTargetAttack : CardEffectHeal
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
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
        return (cardEffectParams.targets.Count > 0);
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        CombatManager combat = coreGameManagers.GetCombatManager();
                                                          
        int multiplier = cardEffectState.GetIntInRange();
        // For example, two targets with attack 3 and 5 and a multiplier of 2 give (3 + 5) × 2 = 16
        // damage to each of them.
        int damageAmount = GetDamageAmount(multiplier, cardEffectParams.targets);

        int soundGateId = SoundManager.INVALID_SOUND_GATE;
        // Only AllEnemiesInRoom opens a gate. Otherwise the INVALID_SOUND_GATE handle is what gets
        // released below.
        if (cardEffectState.GetTargetMode() == TargetMode.AllEnemiesInRoom)
        {
            soundGateId = combat.IgnoreDuplicateSounds();
        }
        
        // Every target receives the same precomputed amount, and each hit is awaited before the
        // next.
        for (int i = 0; i < cardEffectParams.targets.Count; i++)
        {
            CharacterState character = cardEffectParams.targets[i];
            yield return combat.ApplyDamageToTarget(damageAmount, character, new CombatManager.ApplyDamageToTargetParameters
            {
                playedCard = cardEffectParams.playedCard,
                finalEffectInSequence = cardEffectParams.finalEffectInSequence,
                relicState = cardEffectParams.sourceRelic,
                selfTarget = cardEffectParams.selfTarget,
                appliedVfx = cardEffectState.GetAppliedVFX(),
                appliedVfxId = cardEffectParams.appliedVfxId,
            });
        }
        
        combat.ReleaseIgnoreDuplicateCuesHandle(soundGateId);
    }

    /// <summary>
    /// The attack values are summed first and multiplied once. An empty list gives 0.
    /// </summary>
    static int GetDamageAmount(int multiplier, List<CharacterState> targets)
    {
        int totalDamage = 0;
        foreach (CharacterState character in targets)
        {
            totalDamage += character.GetAttackDamage();
        }
        return multiplier * totalDamage;
    }
}
