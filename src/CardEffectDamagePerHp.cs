/*
 * Turns one target's HP, optionally plus its armor stacks, into damage and deals it to a different
 * character. By default that character is the front unit of the opposing team in the target's
 * room; when the bool param is set, it is the last attacker. Only the first entry of targets
 * supplies the HP. CollectTargets fills the reused list through TargetHelper, and ApplyEffect
 * damages only the first result.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[SearchWindowPath("Damage")]
public sealed class CardEffectDamagePerHp : CardEffectDamage
{
    /// <summary>
    /// Filled by CollectTargets and passed by ref into TargetHelper.CollectTargets.
    /// </summary>
    List<CharacterState> toProcessCharacters = new List<CharacterState>();
    /// <summary>
    /// Reused query data, reset before and after each use so no settings carry into the next call.
    /// </summary>
    TargetHelper.CollectTargetsData collectTargetsData;
    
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
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool),
                new PropDescription("Damage last attacker", "")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool2),
                new PropDescription("Include armor", "")
            }
        };
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        return (cardEffectParams.targets.Count > 0);
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    { 
        // Only the first target is read. TestEffect ensures the list is not empty before this
        // runs.
        CharacterState target = cardEffectParams.targets[0];

        int targetHp = target.GetHP();

        bool includeArmor = cardEffectState.GetParamBool2();
        if (includeArmor)
            targetHp += target.GetStatusEffectStacks("armor");
        
        // With 8 and a multiplier of 2, damage is 16. A result of 0 or below, such as from 0 HP or
        // a 0 multiplier, skips target collection and deals nothing.
        int damage = targetHp * cardEffectState.GetUnmodifiedIntInRange();
        if (damage > 0)
        {
            CollectTargets(target, cardEffectParams, cardEffectState, coreGameManagers);
            if (toProcessCharacters.Count > 0)
            {
                // Only the first collected character is hit, even when several were found.
                CharacterState targetForDamageEffect = toProcessCharacters[0];
                yield return coreGameManagers.GetCombatManager().ApplyDamageToTarget(damage, targetForDamageEffect,
                    new CombatManager.ApplyDamageToTargetParameters
                    {
                        playedCard = cardEffectParams.playedCard,
                        finalEffectInSequence = cardEffectParams.finalEffectInSequence,
                        appliedVfx = cardEffectState.GetAppliedVFX(),
                        appliedVfxId = cardEffectParams.appliedVfxId,
                        selfTarget = cardEffectParams.selfTarget
                    });
            }
        }
    }

    void CollectTargets(CharacterState target, CardEffectParams cardEffectParams,
        CardEffectState cardEffectState, ICoreGameManagers coreGameManagers, bool isTesting = false)
    {
        toProcessCharacters.Clear();

        bool useLastAttacker = cardEffectState.GetParamBool();

        collectTargetsData.Reset(TargetMode.FrontInRoom);
        // Looks on the team opposite the HP source, in the room that source is currently in.
        collectTargetsData.targetTeamType = Team.GetOppositeTeam(target.GetTeamType());
        collectTargetsData.roomIndex = target.GetCurrentRoomIndex();
        collectTargetsData.inCombat = false;
        collectTargetsData.isTesting = isTesting;

        // Last-attacker mode overrides the FrontInRoom mode set by Reset above and also passes
        // selfTarget.
        if (useLastAttacker)
        {
            collectTargetsData.selfTarget = cardEffectParams.selfTarget;
            collectTargetsData.targetMode = TargetMode.LastAttackerCharacter;
        }

        TargetHelper.CollectTargets(collectTargetsData, coreGameManagers, ref toProcessCharacters);
        // Reset again after the query so the stored data is left in its default FrontInRoom state.
        collectTargetsData.Reset(TargetMode.FrontInRoom);
    }
}
