/*
 * Its deck purge removes every champion card from the deck state held by the save manager and
 * keeps every other card.
 */
using UnityEngine;

public sealed class RelicEffectPurgeChampion : RelicEffectBase, IRelicEffect, IPurgeDeckRelicEffect
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }

    public void PurgeStarterDeck(RelicEffectParams relicEffectParams)
    {
        relicEffectParams.saveManager.GetDeckState().RemoveAll((CardState card) => card.IsChampionCard()); //Purge all champions cards
    }
}
