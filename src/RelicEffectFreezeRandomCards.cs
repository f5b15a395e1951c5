/*
 * At the end of the turn, before the hand is discarded, gives up to numCards random hand cards a
 * temporary freeze trait. Both the test and the apply step copy the hand and filter it through
 * CardEffectFreezeRandomCard.FilterCards, so they agree on which cards qualify. The apply step
 * then shuffles the copy with the battle RNG and freezes the first entries.
 */
using System.Collections;
using LansaLix;
using UnityEngine;

public sealed class RelicEffectFreezeRandomCards : RelicEffectBase, ITurnPhaseEndTurnPreHandDiscardRelicEffect
{
  [SerializeField]
  private int numCards;

  public override PropDescriptions CreateEditorInspectorDescriptions() => new()
  {
    { RelicEffectFieldNames.ParamInt.GetFieldName(), new PropDescription("Num Cards") },
  };

  public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
  {
    base.Initialize(relicState, relicData, relicEffectData);
    this.numCards = relicEffectData.GetParamInt();
  }

  public bool TestEffect(EndTurnPreHandDiscardRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
  {
    var cardManager = coreGameManagers.GetCardManager();

    // Filtering works on a copy, so the card manager's own hand list is not altered.
    var handCards = cardManager.GetHand(shouldCopy: true);
    CardEffectFreezeRandomCard.FilterCards(handCards);

    // Passes only when numCards is positive and at least one card qualifies. For example, numCards
    // 2 with 1 eligible card gives 1.
    var numApplicableTargets = Mathf.Min(this.numCards, handCards.Count);

    return numApplicableTargets > 0;
  }

  public IEnumerator ApplyEffect(EndTurnPreHandDiscardRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
  {
    var cardManager = coreGameManagers.GetCardManager();

    var handCards = cardManager.GetHand(shouldCopy: true);
    CardEffectFreezeRandomCard.FilterCards(handCards);
    handCards.Shuffle(RngId.Battle);

    // The count is capped at the number of eligible cards, so asking for 3 with 2 eligible freezes
    // both.
    var numTargets = Mathf.Min(this.numCards, handCards.Count);

    for (int i = 0; i < numTargets; i++)
    {
      var targetCard = handCards[i];

      // A new trait data object is built for each card, set up from the freeze trait's class name.
      var cardTrait = new CardTraitData();
      cardTrait.Setup("CardTraitFreeze");

      cardManager.AddTemporaryTraitToCard(targetCard, cardTrait, true, false, true);
    }

    yield break;
  }
}
