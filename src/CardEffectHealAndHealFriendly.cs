/*
 * Heals the first target, then heals every other ally in that target's room by the HP the first
 * heal actually restored. Only the first target is healed directly, even when more targets are
 * given. The allies come from a Room-mode collection of the target's own team, stored in a list
 * kept on the instance.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[SearchWindowPath("Damage")]
public sealed class CardEffectHealAndHealFriendly : CardEffectHeal
{
    public override bool CanRandomizeTargetMode => false;

    private TargetHelper.CollectTargetsData collectTargetsData;
    private List<CharacterState> toProcessCharacters = new List<CharacterState>();

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), new PropDescription("Heal Amount") },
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

        // TestEffect requires at least one target, so index 0 exists when the test has been run
        // first.
        CharacterState target = cardEffectParams.targets[0];

        int oldHp = target.GetHP();

        // Heal initial target.
        yield return target.ApplyHeal(healAmount, true, cardEffectParams.playedCard, null, false, cardEffectState.GetAppliedVFX(), cardEffectParams.appliedVfxId);

        // Clear out the character list just in case.
        this.toProcessCharacters.Clear();

        // Heal the difference in healing to the party.
        int amoutToHeal = Mathf.Max(Mathf.RoundToInt(target.GetHP() - oldHp), 0);
        // The amount spread to allies is the real HP gain, not the requested heal. For example, HP
        // going from 17 to 20 spreads 3. A target whose HP did not rise spreads nothing.
        if (amoutToHeal <= 0)
        {
            yield break;
        }

        // Collect all heal targets.
        this.CollectTargets(target, cardEffectParams, coreGameManagers);

        if (toProcessCharacters.Count <= 0)
        {
            yield break;
        }

        // Apply heals to all targets (except for the initial target).
        foreach (CharacterState character in toProcessCharacters)
        {
            // The first target was already healed. Because it is on the collected team in that
            // room, it can appear in the list, so it is skipped here.
            if (character == target)
            {
                continue;
            }

            yield return character.ApplyHeal(amoutToHeal, true, cardEffectParams.playedCard, null, false, cardEffectState.GetAppliedVFX(), cardEffectParams.appliedVfxId);
        }
    }

    private void CollectTargets(CharacterState target, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, bool isTesting = false)
    {
        this.toProcessCharacters.Clear();

        // Fill in the relevant data required for the method to grab the targets.
        collectTargetsData.Reset(TargetMode.Room);
        // Uses the healed character's own team, unlike the damage variant, which collects from the
        // opposite team.
        collectTargetsData.targetTeamType = target.GetTeamType();
        collectTargetsData.roomIndex = target.GetCurrentRoomIndex();
        collectTargetsData.inCombat = false;
        collectTargetsData.isTesting = isTesting;

        TargetHelper.CollectTargets(collectTargetsData, coreGameManagers, ref toProcessCharacters);
        collectTargetsData.Reset(TargetMode.Room);
    }
}
