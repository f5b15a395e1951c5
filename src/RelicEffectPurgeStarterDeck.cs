/*
 * Its deck purge removes every non-champion card from the save manager's deck state, so only
 * champion cards remain.
 */
using UnityEngine;

public sealed class RelicEffectPurgeStarterDeck : RelicEffectBase, IRelicEffect, IPurgeDeckRelicEffect
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }

    public void PurgeStarterDeck(RelicEffectParams relicEffectParams)
    {
        relicEffectParams.saveManager.GetDeckState().RemoveAll((CardState card) => !card.IsChampionCard());
    }
}
