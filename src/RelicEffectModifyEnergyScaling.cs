/*
 * Grants energy at the start of the player's turn, before the draw, in proportion to how many
 * cards of one type the save manager counts. It gives one energy per configured number of cards,
 * rounded down or up by a flag. The same calculation backs the test, the apply step and
 * GetEnergyModification, so all three agree on the amount for the current card count.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public sealed class RelicEffectModifyEnergyScaling : RelicEffectBase, ITurnPhaseStartOfPlayerTurnBeforeDrawRelicEffect, IModifyEnergyPerTurnRelicEffect
{
    int unitsPerEnergy;
    bool roundDown;

    CardType cardType;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions = new PropDescriptions();

        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Cards Per Energy", "");
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool)] = new PropDescription("Round Down", "");
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardType)] = new PropDescription("Card Type", "");

        return propDescriptions;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);

        unitsPerEnergy = relicEffectData.GetParamInt();
        roundDown = relicEffectData.GetParamBool();
        cardType = relicEffectData.GetParamCardType();
    }

    public bool TestEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        return (GetAdditionalEnergyAmount(relicEffectParams) != 0);
    }

    public IEnumerator ApplyEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Recomputed here rather than cached from the test, so a card count change between the two
        // calls is reflected.
        int energyChange = GetAdditionalEnergyAmount(relicEffectParams);
        if (energyChange > 0)
        {
            coreGameManagers.GetPlayerManager().AddEnergy(energyChange, false);
        }
        else
        {
            coreGameManagers.GetPlayerManager().RemoveEnergy(Mathf.Abs(energyChange));
        }
        NotifyRelicTriggered(coreGameManagers.GetRelicManager());
        yield break;
    }

    private int GetAdditionalEnergyAmount(RelicEffectParams relicEffectParams)
    {
        if (roundDown)
        {
            // Example with 3 cards per energy and 7 matching cards: 7 / 3 = 2.33, so rounding down
            // gives 2 and the ceiling branch below gives 3. With 0 cards both give 0, and the test
            // method skips the effect.
            return Mathf.FloorToInt(((float)relicEffectParams.saveManager.GetCardCount(cardType) / unitsPerEnergy));
        }
        else
        {
            return Mathf.CeilToInt(((float)relicEffectParams.saveManager.GetCardCount(cardType) / unitsPerEnergy));
        }
    }

    public int GetEnergyModification(RelicEffectParams relicEffectParams)
    {
        return GetAdditionalEnergyAmount(relicEffectParams);
    }
}
