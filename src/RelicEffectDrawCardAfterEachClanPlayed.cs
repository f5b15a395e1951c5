/*
 * Rewards playing both a main-class card and a sub-class card: once a non-ability card linked to
 * each has been played, it either draws cards immediately or raises the draw count modifier, then
 * stays inactive until reset. Progress is kept in three flags that the card-played handler reads
 * and writes. ResetState clears these flags in both the start-of-battle hook and the end-of-combat
 * hook. The draw amount and draw mode are read once, in Initialize.
 */
using System.Collections;

public sealed class RelicEffectDrawCardAfterEachClanPlayed : RelicEffectBase, ICardPlayedRelicEffect, ITurnPhaseEndOfCombatRelicEffect, ITurnPhaseStartOfBattleRelicEffect
{
    /// <summary>
    /// These defaults only apply until Initialize overwrites them from ParamInt2 and ParamBool.
    /// </summary>
    private int numCardsToDraw = 1;
    private bool hasPlayedMainClan = false;
    private bool hasPlayedSubClan = false;
    /// <summary>
    /// Acts as a latch: once set, both TestEffectOnCardPlayed and ApplyEffectOnCardPlayed do
    /// nothing until ResetState runs.
    /// </summary>
    private bool hasDrawnBonusCardsThisTurn = false;
    private bool drawCardNextTurn = false;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions descriptions = new PropDescriptions
        {
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2)] = new PropDescription("Num Cards to Draw"),
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool)] = new PropDescription("Draw Card Next Turn"),
        };
        return descriptions;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        numCardsToDraw = relicEffectData.GetParamInt2();
        drawCardNextTurn = relicEffectData.GetParamBool();
    }

    public bool TestEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        return true;
    }

    public IEnumerator ApplyEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        ResetState();

        yield break;
    }

    public bool TestEffectEndOfCombat(EndOfTurnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        return true;
    }

    public IEnumerator ApplyEffectEndOfCombat(EndOfTurnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        ResetState();

        yield break;
    }

    /// <summary>
    /// Leaves numCardsToDraw and drawCardNextTurn untouched, because those come from data rather
    /// than from play.
    /// </summary>
    private void ResetState()
    {
        hasPlayedMainClan = false;
        hasPlayedSubClan = false;
        hasDrawnBonusCardsThisTurn = false;
    }
    
    public bool TestEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        return hasDrawnBonusCardsThisTurn == false;
    }

    public IEnumerator ApplyEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Repeats the test's guard, so the apply step honours the latch on its own as well.
        if(hasDrawnBonusCardsThisTurn) yield break;
        
        CardManager cardManager = coreGameManagers.GetCardManager();
        SaveManager saveManager = coreGameManagers.GetSaveManager();
        if (saveManager == null || cardManager == null) yield break;

        //Do not count Ability Cards
        if (relicEffectParams.cardState.IsAnyAbility()) yield break;

        ClassData mainClass = saveManager.GetMainClass();
        ClassData subClass = saveManager.GetSubClass();

        string playedCardLinkedClass = relicEffectParams.cardState.GetLinkedClassID();

        // The two checks are independent, so a card whose linked class id equals both the main and
        // the sub class id sets both flags and triggers the effect in a single play.
        if (playedCardLinkedClass == mainClass.GetID())
            hasPlayedMainClan = true;

        if (playedCardLinkedClass == subClass.GetID())
            hasPlayedSubClan = true;

        if(hasPlayedMainClan && hasPlayedSubClan)
        {
            // ParamBool chooses between adjusting the draw count modifier by numCardsToDraw and
            // drawing that many cards right away.
            if(drawCardNextTurn)
                cardManager.AdjustDrawCountModifier(numCardsToDraw, null, null);
            else
                cardManager.DrawCards(numCardsToDraw, null, CardType.Invalid, -1);

            // The latch is set after the draw; both class flags stay true until reset, so later
            // plays stop at the guard above instead of drawing again.
            hasDrawnBonusCardsThisTurn = true;

            NotifyRoomRelicTriggered(coreGameManagers);
        }
    }
}
