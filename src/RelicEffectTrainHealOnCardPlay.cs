/*
 * Heals the tower by a configured amount each time a played card matches the configured card type
 * and character subtype. Initialize copies the heal amount, subtype and card type from the effect
 * data. The played-card test applies both filters, and the apply step reports the trigger and then
 * heals.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Relic giving class that heals the pyre when a matching card is played.
/// </summary>
public sealed class RelicEffectTrainHealOnCardPlay : RelicEffectBase, ICardPlayedRelicEffect {
    private SubtypeData subtypeData = SubtypeData.None;
    
    private int healAmount = 0;
    private CardType cardType;
    
    public override PropDescriptions CreateEditorInspectorDescriptions() {
        return new PropDescriptions {
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("Heal Amount", "") },
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacterSubtype), new PropDescription("Character Subtype", "") },
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardType), new PropDescription("Card Type", "") },
        };
    }

    public override void Initialize( RelicState relicState, RelicData relicData, RelicEffectData relicEffectData ) {
        base.Initialize( relicState, relicData, relicEffectData );
        healAmount = relicEffectData.GetParamInt();
        subtypeData = relicEffectData.GetParamCharacterSubtype();
        cardType = relicEffectData.GetParamCardType();
    }

    public bool TestEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // CardType.Invalid acts as a wildcard: any card type passes, and only the subtype check
        // decides.
        if (cardType != CardType.Invalid && relicEffectParams.cardState.GetCardType() != cardType)
        {
            return false;
        }

        // The subtype check is handed to the card manager's shared rule, which also receives the
        // relic manager.
        return CardManager.DoesCardStatePassSubtypeCheck(relicEffectParams.cardState, subtypeData, relicEffectParams.relicManager);
    }

    public IEnumerator ApplyEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers) {
        NotifyRelicTriggered(relicEffectParams.relicManager);
        coreGameManagers.GetPlayerManager().HealTowerHP(healAmount);
        yield break;
    }
}
