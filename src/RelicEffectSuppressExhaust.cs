/*
 * Gives played cards of one card type that carry the exhaust trait a percentage chance to skip
 * exhausting when discarded. The roll happens in TestOnPlayCardPreDiscard, which stores its
 * outcome in testPassed. TestEffectOnCardDiscarded returns that stored result, and the apply step
 * marks the trait as suppressed again, notifies the room and clears the flag, so the pre-discard
 * test must run first.
 */
using System.Collections;
using UnityEngine;

public sealed class RelicEffectSuppressExhaust : RelicEffectBase, IOnDiscardRandomRelicEffect, IExhaustRelicEffect
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            {RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("% Chance", "")},
            {RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardType), new PropDescription("Card Type", "")},
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        
        // Clamping keeps the chance between 0 and 100; configured values outside that range act as
        // the nearest end.
        percentageChance = Mathf.Clamp(relicEffectData.GetParamInt(), 0, 100);
        cardType = relicEffectData.GetParamCardType();
    }

    public bool TestOnPlayCardPreDiscard(CardDiscardedRelicEffectParams relicEffectParams)
    {
        CardState cardState = relicEffectParams.discardCardParams.discardCard;
        // The flag is cleared first, so any early return leaves no stale success from an earlier
        // card.
        testPassed = false;
        if (!relicEffectParams.discardCardParams.wasPlayed || !cardState.HasTrait(typeof(CardTraitExhaustState)))
        {
            return false;
        }

        if (cardState.GetCardType() != cardType)
        {
            return false;
        }

        // Cannot suppress exhaust if its infusion
        if (cardState.HasTrait<CardTraitInfusion>() || cardState.HasTrait<CardTraitPersistent>())
        {
            return false;
        }

        int randomNum = RandomManager.Range(0, 100, RngId.Battle);
        // With a 25 percent chance, a roll below 25 succeeds and any higher roll fails.
        testPassed = randomNum < percentageChance;
        if (testPassed)
        {
            relicEffectParams.discardCardParams.outSuppressTraitOnDiscard = typeof(CardTraitExhaustState);
        }

        return testPassed;
    }

    public bool TestEffectOnCardDiscarded(CardDiscardedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        return testPassed;
    }

    public IEnumerator ApplyEffectOnCardDiscarded(CardDiscardedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        NotifyRoomRelicTriggered(coreGameManagers);
        relicEffectParams.discardCardParams.outSuppressTraitOnDiscard = typeof(CardTraitExhaustState);
        testPassed = false;
        yield break;
    }

    private int percentageChance;

    private CardType cardType;

    private bool testPassed;
}
