/*
 * Runs the floor-rearrangement hooks of the relics the player holds, as a coroutine. It gathers
 * the current relics into a pooled list and walks each relic's effects in order. Only effects that
 * implement IFloorRearrangeRelicEffect and pass every gate get to act, and each one's enumerator
 * is yielded in turn.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using LansaLix;
using LansaLix.Logging;

public sealed partial class RelicManager : MonoBehaviour, ICharacterNotifications, IDeckNotifications, IProvider, IClient
{
    public enum AdditionalChampions
    {
        None,
        AlliedOnly,
        AllFour
    }

    public IEnumerator ApplyRelicEffectOnPreAffectFloorRearrangement(CharacterState characterState, CardState playedCard)
    {
        if (characterState == null)
        {
            yield break;
        }
        // Each call builds its own params object from the manager's relicEffectParams and points
        // it at the given character. Every effect in this pass then receives that same object.
        CharacterRelicEffectParams @params = new CharacterRelicEffectParams(this.relicEffectParams);
        @params.characterState = characterState;
        // The pooled list goes back to the pool when the using block ends, so it must not be kept
        // past this loop.
        using (GenericPools.GetList<RelicState>(out List<RelicState> relicStates))
        {
            this.GetCurrentRelics(relicStates);
            foreach (RelicState state in relicStates)
            {
                // A relic flagged this way is skipped only while a combat manager exists and
                // reports the placement phase. With no combat manager, the relic still runs.
                if (state.DisallowedInPlacementPhase)
                {
                    if (this.combatManager != null && this.combatManager.IsPlacementPhase)
                    {
                        continue;
                    }
                }
                foreach (IRelicEffect relicEffect in state.GetEffects())
                {
                    IFloorRearrangeRelicEffect floorRearrangeRelicEffect = relicEffect as IFloorRearrangeRelicEffect;
                    // The gates run in this order: implements the interface, allowed in preview
                    // mode if preview is on, conditions true for cardStatistics, then
                    // TestEffectOnFloorRearrange. Because of short-circuiting, the test is reached
                    // only when the cheaper checks pass.
                    if (floorRearrangeRelicEffect != null && !(!floorRearrangeRelicEffect.CanApplyInPreviewMode && this.saveManager.PreviewMode) && 
                        floorRearrangeRelicEffect.AreConditionsTrue(this.cardStatistics) && floorRearrangeRelicEffect.TestEffectOnFloorRearrange(@params, playedCard, this.allGameManagers.GetCoreManagers()))
                    {
                        // The effect's enumerator is yielded, so the running coroutine steps
                        // through it before moving on to the next effect.
                        yield return floorRearrangeRelicEffect.ApplyEffectOnFloorRearrange(@params, playedCard, this.allGameManagers.GetCoreManagers());
                    }
                }
            }
        }
        yield break;
    }
}
