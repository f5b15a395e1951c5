/*
 * Represents one card offered as a reward, either set by hand or filled in from a pool through
 * SetDataFromPool. It reports its id for pools, replays and RNG, prices itself from an override or
 * from the balance data, and on grant adds the card to the deck GetNumCopies times before firing
 * the granted and completion callbacks. SetIdFromData and LoadFromFile keep the card reference and
 * its hidden id in step.
 */
using System;
using UnityEngine;

[Serializable]
public sealed class CardRewardData : GrantableRewardData
  , IGrantableDataFromFileLoadable
  , IFromFileLoadable
{
  [Header("Card Reward Data")]
  [SerializeField]
  private CardData _cardData;
  [SerializeField]
  [Min(1)]
  private int _numCopies = 1;
  [SerializeField, HideInInspector]
  private string _cardDataId;
  [SerializeField, HideInInspector]
  private int[] _costsOverride;

  public override string GetPoolDataID()
  {
    // Falls back to an empty string rather than null when no card is set.
    return GetCardData()?.GetID() ?? string.Empty;
  }

  public override bool CanBeSkipped => true;

  public override int GetGoldForSkipping(BalanceData.GoldForSkippingRewardsData data)
  {
    return GetGoldForSkippingOverride(data.individualCard);
  }

  public override bool IsContentUnlocked(SaveManager saveManager, bool skipClassUnlockedCheck = false)
  {
    // ForceContentUnlocked makes the reward count as unlocked even when the save says the card is
    // not unlocked for this run.
    return saveManager.IsItemUnlockedForRun(GetCardData(), skipClassUnlockedCheck) 
           || ForceContentUnlocked;
  }

  public override string GetReplayDataID()
  {
    return _cardDataId;
  }

  public override string GetRngDeterminismID()
  {
    return _cardDataId;
  }

  public CardData GetCardData()
  {
    return _cardData;
  }

  public int GetNumCopies()
  {
    // Never below one, so a serialized 0 or negative count still grants a single copy.
    return Math.Max(1, _numCopies);
  }
  
  public override void SetDataFromPool<T>(T poolData, Sprite poolSprite, int[] costsOverride)
  {
    _rewardSprite = poolSprite;
    _cardData = poolData as CardData;
    _costsOverride = costsOverride.CopyNullable();
  }

  public bool LoadFromFile(AllGameData allGameData, SaveManager saveManager)
  {
    _cardData = allGameData.FindCardData(_cardDataId);
    return _cardData != null;
  }

  public void SetIdFromData()
  {
    _cardDataId = _cardData.GetID();
  }

  public override int[] Costs
  {
    get
    {
      // A non-empty override array is returned as is; a null or empty one falls through to the
      // balance range.
      if(_costsOverride != null && _costsOverride.Length > 0)
      {
        return _costsOverride;
      }

      // With no override, each read draws a new random price from the gold draft range for the
      // card's rarity, so separate reads can give different prices.
      Vector2Int draftCostRange = saveManager.GetBalanceData().GetDraftCost(RewardType.Card, GetCardData().GetRarity(), MerchantData.Currency.Gold);
      if(draftCostRange != BalanceData.DraftCostNotFound)
      {
        // Rounding example: a draw of 38 gives 38/5 = 7.6, which rounds to 8 for a price of 40,
        // while 37 gives 7.4, then 7, for 35.
        int cost = RandomManager.Range(draftCostRange.x, draftCostRange.y+1, RngId.Rewards);
        // Round to nearest 5
        cost = Mathf.FloorToInt(Mathf.Round(cost / 5f) * 5);
        return new int[] { cost };
      }
      // Reached only when the balance data has no range for this rarity.
      return base.Costs;
    }
  }
  
  public override void GrantReward(GrantParams grantParams)
  {
    LansaLix.Logging.Log.Info(LansaLix.Logging.LogGroups.Gameplay, "Granted card reward " + GetCardData().GetAssetKey(), LansaLix.Logging.LogOptions.None);

    for (int i = 0; i < GetNumCopies(); i++)
    {
      grantParams.coreGameManagers.GetSaveManager().AddCardToDeck(GetCardData(), null, true, 0, false, ShowRewardAnimationInEvent, true, false, true);
    }

    grantParams.rewardGrantedCallback?.Invoke(new GrantResult(GetCardData().GetID(), GetCardData().GetAssetKey(), "CardReward"));
    grantParams.interactionCompleteCallback?.Invoke();
  }

  public override string GetFallbackRewardTitle()
  {
    return GetCardData().GetName();
  }

  public override Sprite GetFallbackRewardSprite()
  {
    return GetCardData().GetSprite();
  }

  public override string GetDescriptionText (SaveManager saveManager)
  {
    // The copy count picks the singular or plural format, and the card name fills its placeholder.
    string text = string.Format(LocalizationUtil.LocalizeWithNumberPlural("CardRewardData_Description_Format", GetNumCopies()), GetCardData().GetName());
    return text;
  }
  
  public override FloatingRewardUI.Data GetFloatingReward()
  {
    return new FloatingRewardUI.Data
    {
      type = RewardType.Card,
      count = 1
    };
  }

  public override void MarkDiscoveredWhenVisible(MetagameSaveData metagameSave)
  {
    metagameSave.MarkCardDiscovered(_cardData);
  }
}
