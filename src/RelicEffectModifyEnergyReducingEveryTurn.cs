/*
 * Grants energy at the start of the player's turn, before the draw. The grant starts from an
 * initial amount that shrinks by a fixed step each turn and never drops below zero. Test and apply
 * both read the combat manager's turn count and cache it, so GetEnergyModification reports the
 * value for the last turn they saw. Right after Initialize, that is turn 0.
 */
using System.Collections;

public sealed class RelicEffectModifyEnergyReducingEveryTurn : RelicEffectBase, ITurnPhaseStartOfPlayerTurnBeforeDrawRelicEffect, IModifyEnergyPerTurnRelicEffect
{
    int _initialEnergyChange;
    int _reductionPerTurn;
    bool _allowDuringDeploymentPhase;

    int _lastCheckedTurnIndex = 0;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions = new PropDescriptions();

        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Initial Energy", "");
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2)] = new PropDescription("Reduction Per Turn", "");
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool)] = new PropDescription("Allow During Deployment Phase", "");

        return propDescriptions;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);

        _initialEnergyChange = relicEffectData.GetParamInt();
        _reductionPerTurn = relicEffectData.GetParamInt2();
        _allowDuringDeploymentPhase = relicEffectData.GetParamBool();
        _lastCheckedTurnIndex = 0;
    }

    public bool TestEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        CombatManager combatManager = coreGameManagers.GetCombatManager();

        _lastCheckedTurnIndex = combatManager.GetTurnCount();
        return (GetEnergyModificationImpl(_lastCheckedTurnIndex) != 0);
    }

    public IEnumerator ApplyEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        CombatManager combatManager = coreGameManagers.GetCombatManager();
        PlayerManager playerManager = coreGameManagers.GetPlayerManager();

        _lastCheckedTurnIndex = combatManager.GetTurnCount();
        int energyModification = GetEnergyModificationImpl(_lastCheckedTurnIndex);
        // Only positive amounts are applied, so a turn that has decayed to zero neither changes
        // energy nor notifies the relic manager.
        if (energyModification > 0)
        {
            playerManager.AddEnergy(energyModification, true);
            NotifyRelicTriggered(relicEffectParams.relicManager);
        }
        yield break;
    }

    public int GetEnergyModification(RelicEffectParams relicEffectParams)
    {
        return GetEnergyModificationImpl(_lastCheckedTurnIndex);
    }

    private int GetEnergyModificationImpl(int currentTurnIndex)
    {
        int result = 0;

        // Turn 0 yields nothing unless deployment is allowed; otherwise turn 1 is treated as step
        // zero, so the full amount is given then.
        if ((currentTurnIndex != 0) || _allowDuringDeploymentPhase)
        {
            int turnIndexCheck = _allowDuringDeploymentPhase ? currentTurnIndex : (currentTurnIndex - 1);
            // Example with initial 3, reduction 1 and deployment not allowed: turn 1 gives 3, turn
            // 2 gives 2, turn 4 gives 0, and later turns stay at 0 because of the Max clamp.
            result = System.Math.Max(0, _initialEnergyChange - (_reductionPerTurn * turnIndexCheck));
        }

        return result;
    }
}
