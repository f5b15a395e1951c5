/*
 * On acquisition, removes a configured number of random cards from the deck through the save
 * manager, using the Battle RNG stream. The same count is inserted into the activated description.
 * Removing the relic restores nothing.
 */
using UnityEngine;

public sealed class RelicEffectPurgeCards : RelicEffectBase, IRelicAcquireRelicEffect
{
    private int _cardCount;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            {RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("Num Cards To Purge", "") }
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        _cardCount = relicEffectData.GetParamInt();
    }

    public override string GetActivatedDescription()
    {
        string activatedKey = _srcRelicData.GetRelicActivatedKey();
        // A key with no translation yields an empty description rather than the raw key.
        if (!activatedKey.HasTranslation())
        {
            return string.Empty;
        }
        // The card count fills the first placeholder of the localized text.
        return string.Format(activatedKey.Localize(), _cardCount);
    }

    public void OnRelicAcquired(RelicEffectParams relicEffectParams)
    {
        // With no save manager the purge is skipped without any error.
        if (relicEffectParams.saveManager != null)
        {
            relicEffectParams.saveManager.RemoveRandomCardsFromDeck(_cardCount, RngId.Battle);
        }
    }

    public void OnRelicRemoved(RelicEffectParams relicEffectParams)
    {
    }
}
