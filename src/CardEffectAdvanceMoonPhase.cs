/*
 * A card effect that, only during the player action phase, advances the moon phase by its int
 * param clamped to at least one step, and reports that same step count as its dynamic strength.
 */
using System.Collections;
using LansaLix;

/// <summary>
/// Advances the moon phase by the int param's number of steps (at least one).
/// </summary>
[SearchWindowPath("Moon Phase")]
public class CardEffectAdvanceMoonPhase : CardEffectBase, ICardEffectStatuslessTooltip, IMoonPhaseCardEffect
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), new PropDescription("Steps") }
        };
    }

    public bool GetIsAffectedByMoonPhase(CardEffectState effectState)
    {
        // Always true, whatever the effect state holds.
        return true;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        // Does nothing outside the player action phase.
        if (!coreGameManagers.GetCombatManager().IsPlayerActionPhase())
        {
            yield break;
        }

        // Max with 1 turns a param of 0 or -2 into a single step, while a param of 3 stays 3.
        yield return coreGameManagers.GetPlayerManager().AdvanceMoonPhase(UnityEngine.Mathf.Max(cardEffectState.GetParamInt(), 1));
    }

    public string GetTooltipBaseKey(CardEffectState cardEffectState)
    {
        return "CardEffectAdvanceMoonPhase";
    }

    public int GetDynamicStrength(CardEffectState cardEffectState, RelicManager relicManager)
    {
        // Uses the same clamp as ApplyEffect, so the shown strength matches the steps actually
        // applied.
        return UnityEngine.Mathf.Max(cardEffectState.GetParamInt(), 1);
    }
}
