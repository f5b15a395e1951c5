/*
 * End-of-combat relic effect that, after a set number of combats, may remove its own relic by a
 * percent roll. The wait is tracked by a counter in the save, not in this object, so it persists
 * across combats. When the relic is removed, its card modifiers are undone first.
 */
using System;
using System.Collections;

public sealed class GrosMichelRelicEffectChanceToDestroySelf : RelicEffectBase, ITurnPhaseEndOfCombatRelicEffect
{
    private int chanceToDestroySelf;
    private int numberOfRoundsToWaitBeforeApplyingEffect;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {            
        return new PropDescriptions()
        {
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Percent Chance To Destroy Relic (0-100)"),
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2)] = new PropDescription("Number of Turns To Wait Before Applying Effect")
        };
    }

    public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, srcRelicData, relicEffectData);
        
        // Percent chance, clamped to 0..100; the second param is the number of combats to wait.
        this.chanceToDestroySelf = Math.Clamp(relicEffectData.GetParamInt(), 0, 100);
        this.numberOfRoundsToWaitBeforeApplyingEffect = relicEffectData.GetParamInt2();
    }

    /// <summary>
    /// Always runs; the wait and the roll are decided in ApplyEffectEndOfCombat.
    /// </summary>
    public bool TestEffectEndOfCombat(EndOfTurnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        return true;
    }

    public IEnumerator ApplyEffectEndOfCombat(EndOfTurnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        var saveManager = coreGameManagers.GetSaveManager();
        var relicManager = coreGameManagers.GetRelicManager();
            
        if (saveManager == null || relicManager == null)
        {
            yield break;
        }
            
        // The roll is drawn before the wait check, so the battle random stream advances each end
        // of combat even while still waiting.
        var randomVal = RandomManager.Range(0, 100, RngId.Battle);
            
        // With a wait of 2, the first two combats raise the counter from 0 to 1 to 2 and stop;
        // from the third on, the roll decides.
        if (saveManager.GetBalatroGrosMichelCombatRoundCount() < this.numberOfRoundsToWaitBeforeApplyingEffect)
        {
            saveManager.IncrementBalatroGrosMichaelCombatRoundCount();
            yield break;
        }

        if (randomVal < this.chanceToDestroySelf)
        {
            NotifyRelicTriggered(relicManager);
            var deckState = saveManager.GetDeckState();
            // Card modifiers from this relic are reverted on the deck before the relic itself is
            // removed.
            relicManager.UndoCardStateModifiers(_srcRelicState, deckState);
            relicEffectParams.saveManager.RemoveRelic(_srcRelicState);
        }
    }
}
