/*
 * Builds card rewards from a card pool, with an optional fixed cost array for each rarity. Both
 * gather methods pass the pool and GetCostsOverride, as a per-card cost lookup, to the shared
 * generators.
 */
using System.Collections.Generic;

public sealed class CardPoolRewardData : PoolRewardData
{
  [System.Serializable]
  public sealed class CardCosts
  {
    public CollectableRarity rarity;
    public int[] costs;
  }

  [UnityEngine.Space]
  [UnityEngine.SerializeField] private CardPool cardPool;
  [UnityEngine.SerializeField] private List<CardCosts> cardCostsOverride;
  private List<string> excludedIds = new List<string>();
  public override void GatherGrantableRewards(ICollection<GrantableRewardData> rewardsList, SaveManager saveManager, PregeneratedRewardID pregenId, ICollection<GrantableRewardData> excludeList = null, bool fromReroll = false)
  {
    // The list is a field reused across calls, so it is emptied first to keep ids from an earlier
    // exclude list from carrying over.
    excludedIds.Clear();
    if (excludeList != null)
      foreach (var excludedReward in excludeList)
      {
        excludedIds.Add(excludedReward.GetPoolDataID());
      }
    GenerateGrantableReward<CardData, CardRewardData>(cardPool, rewardsList, saveManager, fromReroll, excludedIds, GetCostsOverride);
  }

  public override void GatherAllPossibleRewards(ICollection<GrantableRewardData> rewardsList)
  {
    GenerateAllPossibleRewards<CardData, CardRewardData>(cardPool, rewardsList, GetCostsOverride);
  }

  private int[] GetCostsOverride(CardData cardData)
  {
    // The first entry whose rarity matches the card wins; null means this rarity has no override.
    for (int i = 0; i < cardCostsOverride.Count; i++)
    {
      if (cardCostsOverride[i].rarity == cardData.GetRarity())
      {
        return cardCostsOverride[i].costs;
      }
    }
    
    return null;
  }
}
