/// <summary>
/// Adds stacks when a status effect is applied, scaled by pile size through the inherited per-pile
/// modifier, for the status effects listed in ParamStatusEffects. GetAdditionalStacks returns 0
/// when the list is empty or when a non-empty status id is not in it; an empty id matches the first
/// entry. The base amount is GetPileCountModifier for per-pile traits and 0 for others. When a
/// relic manager exists, that amount is passed through relic modifiers on a copy of the matched
/// entry. With 7 cards, threshold 3 and per-threshold scaling, the base before relics is 2.
/// </summary>
public sealed class CardTraitScalingStatusEffectPerPile : CardTraitScalingModifierPerPile, ICardTraitStatusEffectCountPerPile
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt), new PropDescription("Modifier Amount") },
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt2), new PropDescription("Target Card Pile", "Pile to Count cards from", typeof(CardPile)) },
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt3), new PropDescription("Pile Count Threshold", "There must be at least this many cards in the target pile in order to add the modifier") },
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamBool), new PropDescription("Apply Modifier Per Threshold", "Scale bonus each succesive time it hits the Pile Count Threshold") },
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamStatusEffects), new PropDescription("Status Effects", "Status Effects that will be modified by this CardTrait") },
        };
    }

    public override int OnStatusEffectApplied(CharacterState affectedCharacter, CardState thisCard, ICoreGameManagers coreGameManagers, string statusId, int sourceStacks = 0)
    {
        return GetAdditionalStacks(this, coreGameManagers, statusId, false);
    }

    public static int GetAdditionalStacks(CardTraitState thisTrait, ICoreGameManagers coreGameManagers, string statusId, bool forPreviewText)
    {
        CardManager cardManager = coreGameManagers.GetCardManager();
        RelicManager relicManager = coreGameManagers.GetRelicManager();
        SaveManager saveManager = coreGameManagers.GetSaveManager();

        var targetStatuses = thisTrait.GetParamStatusEffects();

        bool success = true;
        int index = 0;

        if (!IEnumerableUtility.IsNullOrEmpty(statusId))
        {
            success = false;
            for (int i = 0; i < targetStatuses.Length; i++)
            {
                StatusEffectStackData statusData = targetStatuses[i];
                if (statusId == statusData.statusId)
                {
                    success = true;
                    index = i;
                    break;
                }
            }
        }

        if (targetStatuses.Length < 1 || !success)
        {
            // there's no StatusEffectApplied to adjust, or it's not the StatusEffectApplied to adjust
            return 0;
        }

        int modifiedParamInt = 0;
        if (thisTrait is CardTraitScalingModifierPerPile perPile)
        {
            modifiedParamInt += perPile.GetPileCountModifier(cardManager, saveManager);
        }

        // the effectiveness of the trait to increase the status apply is subjected to (other) relics effect!
        if (relicManager != null)
        {
            StatusEffectStackData statusEffectStackData = targetStatuses[index].Copy();
            statusEffectStackData.count = modifiedParamInt;
            statusEffectStackData.count = relicManager.GetStatusEffectStacksModifiedByRelics(statusEffectStackData);
            modifiedParamInt = statusEffectStackData.count;
        }

        return modifiedParamInt;
    }
}
