/*
 * Builds a tray of card views from a list of CardData: one prefab instance and one CardState per
 * entry. The views and states are kept in parallel lists, so a view can be mapped back to its
 * state. Each ShowCardsInPool call destroys the previous views first.
 */
using System.Collections.Generic;
using UnityEngine;

public class DraftPoolTrayUI : MonoBehaviour
{
    [SerializeField] private Transform contentTransform;
    [SerializeField] private GameObject cardPrefab;
    
    [SerializeField] private Vector3 cardLocalScale = Vector3.one;

    /// <summary>
    /// Index i of cards and cardStates refers to the same card, because both lists are appended
    /// together and cleared together.
    /// </summary>
    private List<CardUI> cards = new List<CardUI>();
    private List<CardState> cardStates = new List<CardState>();

    private void Clear()
    {
        foreach (var card in cards)
        {
            Destroy(card.gameObject);
        }
        
        cards.Clear();
        cardStates.Clear();
    }
    
    public void ShowCardsInPool(CardStatistics cardStats, MonsterManager monsterManager, HeroManager heroManager, RelicManager relicManager, SaveManager saveManager, List<CardData> cardDataPool)
    {
        Clear();

        foreach (var cardData in cardDataPool)
        {
            var cardObj = Instantiate(cardPrefab, this.contentTransform);
            cardObj.transform.localScale = cardLocalScale;

            // The prefab must carry a CardUI, since the result is used below without a null check.
            var cardUI = cardObj.GetComponent<CardUI>();
            cards.Add(cardUI);

            // The third argument is true only when card statistics were supplied.
            var cardState = new CardState(cardData, saveManager, cardStats != null);
            cardStates.Add(cardState);

            cardUI.SetUIState(CardUI.CardUIState.Screen);
            
            cardUI.ApplyStateToUI(cardState, cardStats, monsterManager, heroManager, relicManager, saveManager, saveManager.GetMastery(cardState));
        }
    }
    
    /// <summary>
    /// Compares views by reference in a linear search. Returns null for a view this tray did not
    /// create, or one removed by the last rebuild.
    /// </summary>
    public CardState GetUICardState(CardUI cardUI)
    {
        for (int i = 0; i < cards.Count; i++)
        {
            if (cardUI == cards[i])
            {
                return cardStates[i];
            }
        }
        return null;
    }
}
