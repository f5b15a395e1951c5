/*
 * Hits only the first target and carries any damage beyond that target's HP over to a trample
 * target. The base amount comes from the inherited GetDamageAmount, using selfTarget. The overflow
 * is dealt as a second hit with the Trample damage type. A sound gate is held when targeting all
 * enemies in the room.
 */
using System.Collections;
using System.Collections.Generic;

[SearchWindowPath("Damage")]
public sealed class CardEffectDamageWithTrample : CardEffectDamage
{
    readonly List<CharacterState> trampleTargets = new List<CharacterState>();

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        CombatManager combat = coreGameManagers.GetCombatManager();
        
        // Computed once, before any target is checked.
        int damageAmount = GetDamageAmount(cardEffectState, cardEffectParams.selfTarget);

        int soundGateId = SoundManager.INVALID_SOUND_GATE;
        if (cardEffectState.GetTargetMode() == TargetMode.AllEnemiesInRoom)
        {
            soundGateId = combat.IgnoreDuplicateSounds();
        }

        if (cardEffectParams.targets.Count > 0)
        {
            CharacterState target = cardEffectParams.targets[0];

            // Overflow is measured against HP before the hit. For example, 10 damage into a 6 HP
            // target leaves 4 to trample.
            int trampleDamage = damageAmount - target.GetHP();

            yield return combat.ApplyDamageToTarget(damageAmount, target, new CombatManager.ApplyDamageToTargetParameters
            {
                playedCard = cardEffectParams.playedCard,
                finalEffectInSequence = cardEffectParams.finalEffectInSequence,
                relicState = cardEffectParams.sourceRelic,
                selfTarget = cardEffectParams.selfTarget,
                appliedVfx = cardEffectState.GetAppliedVFX(),
                appliedVfxId = cardEffectParams.appliedVfxId,
            });

            if (trampleDamage > 0)
            {
                // FindTrampleTarget receives no attacker, only the struck target. If it finds
                // nobody, the overflow is dropped.
                CharacterState farmostEnemy = StatusEffectTrampleState.FindTrampleTarget((CharacterState)null, target);
                if (farmostEnemy != null)
                {
                    // The trample hit carries only the damage type and VFX, with no played card,
                    // relic or selfTarget.
                    yield return combat.ApplyDamageToTarget(trampleDamage, farmostEnemy, new CombatManager.ApplyDamageToTargetParameters
                    {
                        damageType = Damage.Type.Trample,
                        appliedVfx = cardEffectState.GetAppliedVFX(),
                        appliedVfxId = cardEffectParams.appliedVfxId,
                    });
                }
            }
        }
        
        // Runs whether or not there was a target, so an opened gate is always released.
        combat.ReleaseIgnoreDuplicateCuesHandle(soundGateId);
    }
}
