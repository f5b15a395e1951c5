/*
 * Restricts the unit upgrade to targets whose room is in a chosen moon phase, while reusing the
 * base application path. ParamInt holds the phase, and zero means no restriction. TestEffect
 * passes when at least one target's room matches, and CollectTargetsForUpgrade keeps only the
 * matching targets, so the base ApplyEffect upgrades that filtered set.
 */
using System.Collections.Generic;

[SearchWindowPath("Card Upgrade")]
public class CardEffectAddCardUpgradeToUnitsOnMoonPhase: CardEffectAddCardUpgradeToUnits, IMoonPhaseCardEffect
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions {
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardUpgradeData), new PropDescription("Card Upgrade", onlyShowIfNotNull: false) },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), new PropDescription("Active Moon Phases", "Phases when upgrade can be applied.", typeof(PlayerManager.MoonPhase)) },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.AdditionalParamInt1), new PropDescription("Upgrade Lifetime", CardUpgradeHelper.UpgradeLifetimeEditorTooltip, typeof(UnitUpgradeLifetime)) }
        };
    }

    /// <summary>
    /// Reports moon-phase dependence whenever any phase value is configured.
    /// </summary>
    public bool GetIsAffectedByMoonPhase(CardEffectState cardEffectState)
    {
        return cardEffectState.GetParamInt() != 0;
    }

    public override void Setup(CardEffectState cardEffectState)
    {
        // Same as the base Setup; the lifetime must still be read because the inherited
        // ApplyEffect relies on it.
        upgradeLifetime = (UnitUpgradeLifetime)cardEffectState.GetAdditionalParamInt1();
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        PlayerManager pm = coreGameManagers.GetPlayerManager();
        // Starts as true so that, with no phase configured, only the target count decides the
        // result.
        bool anyTargetMatchesPhase = true;
        PlayerManager.MoonPhase moonPhase = (PlayerManager.MoonPhase)cardEffectState.GetParamInt();
        if (moonPhase != 0)
        {
            anyTargetMatchesPhase = false;
            foreach (CharacterState target in cardEffectParams.targets)
            {
                // Each target is tested against its own room, so targets in different rooms can
                // differ; one match is enough.
                if (pm.CurrentMoonPhaseMatches(
                    (int)moonPhase,
                    PlayerManager.MoonPhaseModifierMode.Additive,
                    target.GetCurrentRoomIndex(),
                    coreGameManagers))
                {
                    anyTargetMatchesPhase = true;
                    break;
                }
            }
        }

        bool hasTargetsToBuff = cardEffectParams.targets.Count > 0;
        return anyTargetMatchesPhase && hasTargetsToBuff;
    }

    protected override void CollectTargetsForUpgrade(CardEffectState cardEffectState, CardEffectParams cardEffectParams, List<CharacterState> upgradeTargets, ICoreGameManagers coreGameManagers)
    {
        PlayerManager pm = coreGameManagers.GetPlayerManager();
        PlayerManager.MoonPhase moonPhase = (PlayerManager.MoonPhase)cardEffectState.GetParamInt();
        upgradeTargets.Clear();

        foreach (CharacterState target in cardEffectParams.targets)
        {
            // A zero phase short-circuits the phase check, so every target is kept.
            if (moonPhase == 0 ||
                pm.CurrentMoonPhaseMatches(
                (int)moonPhase,
                PlayerManager.MoonPhaseModifierMode.Additive,
                target.GetCurrentRoomIndex(),
                coreGameManagers))
            {
                upgradeTargets.Add(target);
            }
        }
    }
}
