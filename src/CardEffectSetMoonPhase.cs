/*
 * Switches the player's moon phase to the one stored in ParamInt, which the inspector edits as a
 * PlayerManager.MoonPhase value. The change happens only during the player action phase. At any
 * other time the effect finishes without doing anything.
 */
using System.Collections;
using UnityEngine;
using LansaLix;

[SearchWindowPath("Moon Phase")]
public class CardEffectSetMoonPhase : CardEffectBase, ICardEffectStatuslessTooltip, IMoonPhaseCardEffect
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), new PropDescription("Moon Phase", "", typeof(PlayerManager.MoonPhase)) }
        };
    }
    /// <summary>
    /// Always true.
    /// </summary>
    public bool GetIsAffectedByMoonPhase(CardEffectState effectState) {
        return true;
    }
    
    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        if (!coreGameManagers.GetCombatManager().IsPlayerActionPhase())
        {
            yield break;
        }

        // ParamInt holds the enum value, which is cast back here.
        PlayerManager.MoonPhase moonPhase = (PlayerManager.MoonPhase)cardEffectState.GetParamInt();

        yield return coreGameManagers.GetPlayerManager().SetMoonPhase(moonPhase);
    }

    public string GetTooltipBaseKey(CardEffectState cardEffectState) {
        return "CardEffectSetMoonPhase";
    }

    public int GetDynamicStrength(CardEffectState cardEffectState, RelicManager relicManager)
    {
        return 0;
    }
}
