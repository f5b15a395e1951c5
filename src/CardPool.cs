/*
 * ScriptableObject asset that holds an editor-ordered list of cards and serves them as a reward
 * pool. GetFilteredChoices hands rarity and choice filtering to PoolRewardData. When a SaveManager
 * is supplied, it then drops cards whose required DLC is not enabled for the current run. The
 * other members expose the raw list by index, copy, union or ID lookup without any filtering.
 */
using System;
using System.Collections.Generic;
using Malee;
using UnityEngine;

[CreateAssetMenu(fileName = "CardPool", menuName = "Hades/CardPool", order = 2002)]
public sealed class CardPool : ScriptableObject, PoolRewardData.IRewardPool<CardData>
{
  [SerializeField]
  [Reorderable(null, "Card", null)]
  private CardPool.CardDataList cardDataList = new CardPool.CardDataList();

  public int GetNumCards() => this.cardDataList.Length;

  public CardData GetCardAtIndex(int index) => this.cardDataList[index];

  public List<CardData> GetFilteredChoices(
    PoolRewardData.RandomChoiceData randomChoiceData = null)
  {
    List<CardData> filteredChoices = PoolRewardData.GetFilteredChoices<CardData>(new PoolRewardData.RandomChoiceParameters<CardData>()
    {
      list = this.cardDataList,
      randomChoiceData = randomChoiceData,
      rarityTicketType = RarityTicketType.Card
    });
    // GetRandomChoice passes no choice data, so its picks skip this DLC filter.
    if (filteredChoices != null && randomChoiceData != null && randomChoiceData.saveManager != null)
      filteredChoices.RemoveAll(card => !CardPool.CheckCardForDLC(card, randomChoiceData.saveManager));
    return filteredChoices;
  }

  public CardData GetRandomChoice(RngId rngId)
  {
    List<CardData> filteredChoices = this.GetFilteredChoices();
    // Returns null for an empty filtered list instead of picking.
    return filteredChoices.Count > 0 ? filteredChoices.RandomElement<CardData>(rngId) : null;
  }

  public void CollectAllCards(HashSet<CardData> intoSet)
  {
    intoSet.UnionWith(this.cardDataList);
  }

  public List<CardData> GetAllChoices(List<CardData> allChoices)
  {
    // The caller's list is cleared first, so afterwards it holds only this pool's cards.
    allChoices.Clear();
    allChoices.AddRange(this.cardDataList);
    return allChoices;
  }

  public bool Contains(string cardDataID)
  {
    foreach (CardData cardData in this.cardDataList)
    {
      if (cardData.GetID().Equals(cardDataID))
        return true;
    }
    return false;
  }

  private static bool CheckCardForDLC(CardData cardData, SaveManager saveManager)
  {
    return saveManager.IsDlcEnabledForCurrentRun(cardData.GetRequiredDLC());
  }

  [Serializable]
  private class CardDataList : ReorderableArray<CardData>
  {
  }
}
