/*
 * A card effect that copies the played card's upgrades, scaled by a multiplier, onto each target
 * unit, and can also give those units scaled stacks of the self target's visible, stackable
 * positive status effects. ApplyEffect first gathers the played card's temporary and permanent
 * modifier sets and filters the self target's status stacks. It then applies both to each target,
 * skipping any unit spawned by the played card.
 */
using LansaLix.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[SearchWindowPath("Card Upgrade")]
public sealed class CardEffectCopyCardUpgradesToUnits : CardEffectBase
{
    /// <summary>
    /// Setup overwrites this default with ParamFloat.
    /// </summary>
    private float _multiplier = 1.0f;
    private bool _copyPositiveStatusEffects;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions = new PropDescriptions();
        propDescriptions[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamFloat)] = new PropDescription("Multiplier", string.Empty, null, false);
        propDescriptions[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool)] = new PropDescription("Copy Positive Status Effects", string.Empty, null, false);
        return propDescriptions;
    }

    public override void Setup(CardEffectState cardEffectState)
    {
        base.Setup(cardEffectState);
        _multiplier = cardEffectState.GetParamFloat();
        _copyPositiveStatusEffects = cardEffectState.GetParamBool();
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Playable only when at least one unit is targeted.
        return cardEffectParams.targets.Count > 0;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        // Temporary modifiers are gathered before permanent ones, and a null set is skipped.
        using var __check_pooledobj__ = LansaLix.GenericPools.GetList<CardStateModifiers>(out List<CardStateModifiers> cardStates);
        CardState playedCard = cardEffectParams.playedCard;
        if(playedCard != null)
        {
            if(playedCard.GetTemporaryCardStateModifiers() != null)
            {
                cardStates.Add(playedCard.GetTemporaryCardStateModifiers());
            }
            if (playedCard.GetCardStateModifiers() != null)
            {
                cardStates.Add(playedCard.GetCardStateModifiers());
            }
        }
        using var __check_pooledobj2__ = LansaLix.GenericPools.GetList<CharacterState.StatusEffectStack>(out List<CharacterState.StatusEffectStack> statusEffectStacks);
        // Stacks are collected only when the flag is set and the self target is a live
        // CharacterState; otherwise the list stays empty and no status effects are added.
        if (_copyPositiveStatusEffects && GameObjectUtil.OrNull(cardEffectParams.selfTarget) is CharacterState selfTargetCharacter)
        {
            selfTargetCharacter.GetStatusEffects(ref statusEffectStacks, false);

            // Walking backward keeps RemoveAt from skipping the entry that shifts into the removed
            // slot.
            for (int i = statusEffectStacks.Count - 1; i >= 0; --i)
            {
                CharacterState.StatusEffectStack visualStatusEffectStack = statusEffectStacks[i];
                // Only visible, stackable effects in the Positive display category are copied.
                if(visualStatusEffectStack.State.IsHidden() 
                    || !visualStatusEffectStack.State.IsStackable() 
                    || visualStatusEffectStack.State.GetDisplayCategory() != StatusEffectData.DisplayCategory.Positive)
                {
                    statusEffectStacks.RemoveAt(i);
                }
            }
        }

        foreach(CharacterState characterState in cardEffectParams.targets)
        {
            if (playedCard != null && characterState.GetSpawnerCard() == playedCard)
            {
                continue;
            }
            foreach(CardStateModifiers cardStateModifiers in cardStates)
            {
                foreach (CardUpgradeState cardUpgradeState in cardStateModifiers.GetCardUpgrades())
                {
                    // Scaling is done on a new CardUpgradeState set up from the source, not on the
                    // played card's own upgrade.
                    CardUpgradeState scaledCardUpgradeState = new CardUpgradeState();
                    scaledCardUpgradeState.Setup(cardUpgradeState);
                    scaledCardUpgradeState.ScaleValues(_multiplier);
                    // Don't copy status effects from upgrades, these will be copied separately based on what the unit already has
                    scaledCardUpgradeState.GetStatusEffectUpgrades().Clear();

                    yield return characterState.ApplyCardUpgrade(scaledCardUpgradeState);
                }
            }

            // copy status effect stacks from the self target
            foreach(CharacterState.StatusEffectStack statusEffectStack in statusEffectStacks)
            {
                // Rounded up, so a partial stack counts as a full one. Example: multiplier 0.5 on
                // 3 stacks gives 1.5, then 2; a zero or negative result adds nothing.
                int statusEffectStackAmount = Mathf.CeilToInt(_multiplier * statusEffectStack.Count);
                if (statusEffectStackAmount > 0)
                {
                    characterState.AddStatusEffect(statusEffectStack.State.GetStatusId(), statusEffectStackAmount);
                }
            }
        }
    }
}
