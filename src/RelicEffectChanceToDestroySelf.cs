/*
 * At the end of each combat, with a clamped percent chance, undoes this relic's card modifiers
 * across the saved deck and then removes the relic from the save. If no relic manager is
 * available, nothing happens.
 */
using System.Collections;
using System.Collections.Generic;

public sealed class RelicEffectChanceToDestroySelf : RelicEffectBase, ITurnPhaseEndOfCombatRelicEffect
{
    private int chanceToDestroySelf;
    

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("Percent Chance To Destroy Relic (0-100)", "") }
        };
    }

    public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, srcRelicData, relicEffectData);
        // Clamped to 0 to 100; for example, a parameter of 150 becomes 100 and -5 becomes 0.
        this.chanceToDestroySelf = System.Math.Clamp(relicEffectData.GetParamInt(), 0, 100);
    }

    public bool TestEffectEndOfCombat(EndOfTurnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        return true;
    }

    public IEnumerator ApplyEffectEndOfCombat(EndOfTurnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        RelicManager relicManager = coreGameManagers.GetRelicManager();
        if (relicManager == null)
        {
            yield break;
        }

        if (RandomManager.Range(0, 100, RngId.Battle) < this.chanceToDestroySelf)
        {
            this.NotifyRelicTriggered(relicManager);
            List<CardState> deckState = relicEffectParams.saveManager.GetDeckState();
            // Modifiers this relic placed on deck cards are undone while the relic state is still
            // held, before the relic itself is removed.
            relicManager.UndoCardStateModifiers(this._srcRelicState, deckState);
            relicEffectParams.saveManager.RemoveRelic(this._srcRelicState);
        }
    }
}
