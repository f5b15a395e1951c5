/*
 * Card-pool relic effect that only describes its pool for the inspector; it adds no behavior, and
 * getAllCardsInPool stays false.
 */
using LansaLix;
using LansaLix.Logging;

public sealed class RelicEffectAddCardsNull : RelicEffectAddCardBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions() => new PropDescriptions()
        {
            {
                RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardPool), new PropDescription("Card Pool")
            }
        };
}
