using System.Collections;

/// <summary>
/// Relic giving class that skips hand discard at the end of a turn.
/// </summary>
public sealed class RelicEffectSuppressHandDiscard : RelicEffectBase, ITurnPhaseEndTurnPreHandDiscardRelicEffect {
    override public PropDescriptions CreateEditorInspectorDescriptions() {
        return PropDescriptions.DisplayNone;
    }
    
    public bool TestEffect( EndTurnPreHandDiscardRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers ) {
        return true;
    }
	
    public IEnumerator ApplyEffect( EndTurnPreHandDiscardRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers ) {
        // Setting this flag during the pre-discard phase keeps the whole hand each turn; the test
        // always passes.
        relicEffectParams.outDiscardHand = false;
        yield break;
    }
}
