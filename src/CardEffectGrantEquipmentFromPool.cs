using System.Collections;
using UnityEngine;

/// <summary>
/// Adds a random card from a pool as an equipment. This does not use the standard card moving code since
/// we ignore the standard card deck management.
/// </summary>
[SearchWindowPath("Equipment")]
public class CardEffectGrantEquipmentFromPool : CardEffectBase, ICardEffectAddsCards
{
    /// <summary>
    /// The rolled card is cached on the effect instance, so TestEffect and ApplyEffect act on the
    /// same card. ApplyEffect clears it, so the next play rolls a card of its own.
    /// </summary>
    private CardState cardState;

    public override bool CanApplyInPreviewMode => false;

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        SaveManager saveManager = coreGameManagers.GetSaveManager();
        // In preview mode the effect is never playable. Rolling would otherwise create a real card
        // as a side effect of testing.
        if (saveManager != null && saveManager.PreviewMode)
        {
            return false;
        }

        CharacterState target = GetDropTarget(cardEffectParams);
        if (target == null)
        {
            return false;
        }

        if (this.cardState == null)
        {
            // Testing can create the card. GetRandomCard adds a new card to the discard pile, so
            // the test is not free of side effects.
            cardState = GetRandomCard(cardEffectState, coreGameManagers.GetCardManager());
        }

        // If the pool was missing, cardState is null, and the result depends on how GetCanEquip
        // treats a null card.
        return target.GetCanEquip(cardState, coreGameManagers);
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        CharacterState target = GetDropTarget(cardEffectParams);
        if (target == null)
        {
            yield break;
        }

        CardManager cardManager = coreGameManagers.GetCardManager();
        CardState cardState = this.cardState ?? GetRandomCard(cardEffectState, coreGameManagers.GetCardManager());
        this.cardState = null;

        // Attach the equipment immediately upon adding.
        yield return target.AddEquipment(cardState, coreGameManagers, false);

        // Remove the card from the standby pile once it is no longer needed. This is because
        // custom logic is used to attach and detach the card.
        if (!target.SpawnedInPreviewMode)
        {
            // Equipment lives outside normal deck flow. The card waits in the standby pile until
            // the card manager reports that this target no longer needs it.
            RemoveFromStandByCondition removeFromStandByCondition = new RemoveFromStandByCondition(() =>
            {
                return cardManager.CheckEquipmentRemoveFromStandByCondition(target, cardState);
            }, null);
            cardManager.MoveToStandByPile(cardState, false, false, removeFromStandByCondition);
        }
    }

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardPool), new PropDescription("Card Pool") },
        };
    }

    /// <summary>
    /// Grab the first target that is not null. If there are no targets then return null.
    /// </summary>
    private static CharacterState GetDropTarget(CardEffectParams cardEffectParams)
    {
        // Returns the first entry in the list, even if it is null. The caller then treats a null
        // first entry as "no target".
        if (cardEffectParams?.targets is null)
        {
            return null;
        }

        if (cardEffectParams.targets.Count <= 0)
        {
            return null;
        }

        return cardEffectParams.targets[0];
    }

    private CardState GetRandomCard(CardEffectState cardEffectState, CardManager cardManager)
    {
        CardPool cardPool = cardEffectState.GetParamCardPool();
        if (cardPool != null)
        {
            // Select a random card from the numbers of cards in the pool.
            int randomCardIndex = RandomManager.Range(0, cardPool.GetNumCards(), RngId.Battle);
            CardData randomCardData = cardPool.GetCardAtIndex(randomCardIndex);
            
            // Add a new card to the game.
            return cardManager.AddNewCard(randomCardData, CardPile.DiscardPile);
        }

        return null;
    }
}
