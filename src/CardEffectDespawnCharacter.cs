/*
 * Counts down each time the effect is applied to the character it is attached to. When the count
 * reaches zero it plays a VFX and sound, marks the character despawned and waits for it to be
 * removed. Setup reads the counter, possibly from a range, and the flag for respecting relic-based
 * despawn disabling. It stores both in fields that ApplyEffect and TestEffect read later.
 * ShouldDisableEffect is shared by the card text, Setup and TestEffect, so all three agree on when
 * the effect is off.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

[SearchWindowPath("Units")]
public sealed class CardEffectDespawnCharacter : CardEffectBase
{
    /// <summary>
    /// Stays -1 until Setup runs, then drops by one on each ApplyEffect call.
    /// </summary>
    private int despawnCounter = -1;
    /// <summary>
    /// Cached from ParamBool in Setup so TestEffect can check it without the effect state.
    /// </summary>
    private bool respectDespawnDisableEffect = false;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions props = new PropDescriptions();
        props[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt)] = new PropDescription("Despawn Counter", "Must be >= 1");

        props[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.UseIntRange)] = new PropDescription("Use Range For Despawn Counter");
        props[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMinInt)] = new PropDescription("Min Despawn Counter");
        props[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMaxInt)] = new PropDescription("Max Despawn Counter");
        props[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMultiplier)] = new PropDescription("Range Multiplier");

        props[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool)] = new PropDescription("Respect Disable Character Despawns Effect");

        return props;
    }

    /// <summary>
    /// The number shown is rolled with the non-deterministic RNG id, separately from the roll Setup
    /// makes, so with a range the text can differ from the stored counter; when the effect is
    /// disabled the text is empty.
    /// </summary>
    public static void GetCardText(CardEffectData cardEffectData, out string outText)
    {
        RelicManager relicManager = AllGameManagers.Instance?.GetRelicManager();
        bool shouldDisableEffect = ShouldDisableEffect(cardEffectData.GetParamBool(), relicManager);
        
        outText = !shouldDisableEffect ? string.Format("CardEffectDespawnCharacter_CardText".Localize(), cardEffectData.GetIntInRange(RngId.NonDeterministic)) : string.Empty;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        // Decrementing before the check means a counter of 1 despawns on the first application and
        // a counter of 3 on the third.
        despawnCounter--;

        // With null params the counter still drops, but nothing else happens.
        if (despawnCounter <= 0 && cardEffectParams != null)
        {
            CharacterState selfTarget = cardEffectParams.selfTarget;
            if (selfTarget != null)
            {
                selfTarget.GetCharacterUI().ShowEffectVFX(selfTarget, cardEffectState.GetAppliedVFX(), cardEffectParams.appliedVfxId);
                selfTarget.SetDespawned();
                selfTarget.PlayCharacterSound("Combat_Despawn");
                // Yielding the removal coroutine makes ApplyEffect finish only after the character
                // manager has removed the character.
                yield return selfTarget.GetCharacterManager().RemoveCharacter(selfTarget, false, true);
            }
            else
            {
                Log.Error(LogGroups.Gameplay, $"Self target could not be found for CardEffectDespawnCharacter! Make sure this effect is only attached to characterData.");
            }
        }
    }


    public override void Setup(CardEffectState cardEffectState)
    {
        RelicManager relicManager = AllGameManagers.Instance?.GetRelicManager();
        
        cardEffectState.SetShouldOverrideTriggerUI(true);

        respectDespawnDisableEffect = cardEffectState.GetParamBool();
        bool shouldDisableEffect = ShouldDisableEffect(respectDespawnDisableEffect, relicManager);

        // Hides the trigger tooltip when the disable rule is active, matching the empty card text.
        cardEffectState.SetShouldDisableTriggerTooltip(shouldDisableEffect);

        despawnCounter = cardEffectState.GetIntInRange();

        // A non-positive value is clamped to 1, so a paramInt of 0 despawns on the first
        // application.
        if (despawnCounter <= 0)
        {
            Log.Warning(LogGroups.Gameplay, "CardEffectDespawnCharacter should have paramInt set to a value greater than 0! Setting to 1...");
            despawnCounter = 1;
        }
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        RelicManager relicManager = coreGameManagers.GetRelicManager();

        // Fails when there is no self target, when it is dead, or when the disable rule applies.
        return (cardEffectParams?.selfTarget?.IsAlive ?? false) && !ShouldDisableEffect(respectDespawnDisableEffect, relicManager);
    }
    
    private static bool ShouldDisableEffect(bool respectDespawnDisableEffect, RelicManager relicManager)
    {
        using UsingGenericPoolObject<List<RelicEffectDisableCharacterDespawns>> res = GenericPools.GetList<RelicEffectDisableCharacterDespawns>(out List<RelicEffectDisableCharacterDespawns> relicEffects);
        // The flag short-circuits the relic lookup. A null from OrNull or GetRelicEffects makes
        // the lifted comparison false, leaving the effect enabled. The pooled list is returned
        // when the using scope ends.
        return respectDespawnDisableEffect && relicManager.OrNull()?.GetRelicEffects(relicEffects)?.Count > 0;
    }
}
