/*
 * Replaces the gold cost of skipping with a pyre health cost that grows. A count kept in the relic
 * persistent state is added to a base of 2. Initialize reads that count, so a new instance picks
 * up the value already saved. ApplyEffectEndOfBattle increments the count after each completed
 * scenario with an outer train boss, saves it and recomputes the cost.
 */
using UnityEngine;

/// <summary>
/// Gives a chance to skip a repeatable Neverlit mini battle for the cost of Pyre Health instead of Gold.
/// </summary>
public sealed class RelicEffectPaySkipCostWithPyreHealth : RelicEffectBase, IModifyDraftSkipRelicEffect, ITurnPhaseEndOfBattleRelicEffect
{
    private const int   _basePyreHealthCostForSkipping = 2;

    /// <summary>
    /// Always 0, because this effect takes pyre health instead of gold.
    /// </summary>
    public int          GoldForSkipping => 0;

    public int          PyreHealthCostForSkipping { get; private set; }

    public bool         CostsPyreHealthInsteadOfGold => true;

    public bool         HideSkipButton => false;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);

        SaveManager                     saveManager             = AllGameManagers.Instance?.GetSaveManager();
        RelicPersistentState            relicPersistentState    = saveManager?.GetRelicPersistentState();
        // Every step is null-conditional. When the game managers, the save manager or the
        // persistent state is missing, the extra cost is 0 and the cost is the base 2.
        int                             salvageDebt             = relicPersistentState?.GetAdditionalPyreHealthCostForSkipping() ?? 0;

        PyreHealthCostForSkipping = _basePyreHealthCostForSkipping + salvageDebt;
    }

    #region - ITurnPhaseEndOfBattleRelicEffect; For tracking that the player skipped an instance of Neverlit -

    public void ApplyEffectEndOfBattle(ScenarioData completedScenario, RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Only completed scenarios that have an outer train boss raise the count; a null scenario
        // or any other scenario leaves it unchanged.
        if (completedScenario == null || !completedScenario.HasOuterTrainBoss())
        {
            return;
        }

        SaveManager                     saveManager             = AllGameManagers.Instance?.GetSaveManager();
        RelicPersistentState            relicPersistentState    = saveManager?.GetRelicPersistentState();

        int salvageDebt = relicPersistentState?.GetAdditionalPyreHealthCostForSkipping() ?? 0;

        // Example: a saved count of 1 becomes 2 and the cost becomes 4. Without persistent state
        // the increment isn't stored, but the cost is still updated on this instance.
        ++salvageDebt;

        relicPersistentState?.SetAdditionalPyreHealthCostForSkipping(salvageDebt);

        // Update Cost
        PyreHealthCostForSkipping = _basePyreHealthCostForSkipping + salvageDebt;
    }

    #endregion
}
