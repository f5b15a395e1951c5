/*
 * Each time corruption is added, notifies that the relic triggered and then draws ParamInt cards;
 * it opts out of preview mode.
 */
using System.Collections;

public sealed class RelicEffectDrawOnCorruptionAdded : RelicEffectBase, ICorruptionRelicEffect
{
    private int numCards;
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions descriptions = new PropDescriptions
        {
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Num Cards"),
        };
        return descriptions;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        numCards = relicEffectData.GetParamInt();
    }

    /// <summary>
    /// Returning false opts this effect out of being applied in preview mode.
    /// </summary>
    public override bool CanApplyInPreviewMode => false;

    public IEnumerator ApplyCorruptionAddedEffect(CorruptionRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // The notification comes before the draw, so it fires even when numCards is 0.
        NotifyRoomRelicTriggered(coreGameManagers);

        coreGameManagers.GetCardManager().DrawCards(numCards);
        yield break;
    }
}
