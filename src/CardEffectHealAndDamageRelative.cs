/*
 * Heals each target and turns the HP it actually gained into damage on an enemy in that target's
 * room. The gain is measured by comparing HP before and after the heal, so a heal that restores
 * nothing deals no damage. The multiplier comes from AdditionalParamInt. The enemy is found
 * through a collection data object and a list kept on the instance, which CollectTargets refills
 * on every call.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[SearchWindowPath("Damage")]
public sealed class CardEffectHealAndDamageRelative : CardEffectHeal
{
    public override bool CanRandomizeTargetMode => false;

    /// <summary>
    /// Scratch state shared across calls on this instance. CollectTargets resets the data both
    /// before and after use, so no settings carry over into the next call.
    /// </summary>
    private TargetHelper.CollectTargetsData collectTargetsData;
    private List<CharacterState> toProcessCharacters = new List<CharacterState>();

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), new PropDescription("Heal Amount") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.AdditionalParamInt), new PropDescription("Damage Multiplier") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.UseIntRange), new PropDescription("Use Range For Heal Amount") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMinInt), new PropDescription("Min Heal Amount") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMaxInt), new PropDescription("Max Heal Amount") }, 
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMultiplier), new PropDescription("Range Multiplier") },
        };
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        return cardEffectParams.targets.Count > 0;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        int healAmount = GetHealAmount(cardEffectState);
        // The int parameter is stored as a float so that its product with the HP gain can be
        // rounded.
        float damageMultiplier = cardEffectState.GetAdditionalParamInt();
        foreach (CharacterState target in cardEffectParams.targets)
        {
            int oldHp = target.GetHP();
            yield return target.ApplyHeal(healAmount, true, cardEffectParams.playedCard);

            // Example: HP rises from 10 to 14 with a multiplier of 2, giving 8 damage. A zero or
            // negative product is clamped to 0 and the target is skipped.
            int leftOverDamage = Mathf.Max(Mathf.RoundToInt((target.GetHP() - oldHp) * damageMultiplier), 0);

            if (leftOverDamage <= 0)
            {
                continue;
            }

            // Collect targets from the healed target.
            this.CollectTargets(target, cardEffectParams, coreGameManagers);

            if (this.toProcessCharacters.Count == 0)
            {
                continue;
            }

            // Only the first character in the collected list is damaged. It receives the full
            // leftover amount.
            CharacterState damageTarget = toProcessCharacters[0];
            yield return coreGameManagers.GetCombatManager().ApplyDamageToTarget(leftOverDamage, damageTarget, new CombatManager.ApplyDamageToTargetParameters()
            {
                playedCard = cardEffectParams.playedCard,
                finalEffectInSequence = cardEffectParams.finalEffectInSequence,
                appliedVfx = cardEffectState.GetAppliedVFX(),
                appliedVfxId = cardEffectParams.appliedVfxId,
            });
        }
    }

    private void CollectTargets(CharacterState target, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, bool isTesting = false)
    {
        this.toProcessCharacters.Clear();

        // Fill in the relevant data required for the method to grab the targets.
        collectTargetsData.Reset(TargetMode.FrontInRoom);
        // Collects from the team opposite the healed character, in the room that character
        // currently occupies, using FrontInRoom mode.
        collectTargetsData.targetTeamType = Team.GetOppositeTeam(target.GetTeamType());
        collectTargetsData.roomIndex = target.GetCurrentRoomIndex();
        collectTargetsData.inCombat = false;
        collectTargetsData.isTesting = isTesting;

        TargetHelper.CollectTargets(collectTargetsData, coreGameManagers, ref toProcessCharacters);
        collectTargetsData.Reset(TargetMode.FrontInRoom);
    }
}
