/*
 * Grants one specific card to the player's deck, then permanently upgrades that new card with
 * upgrades picked by ink story variables. GrantReward adds the card, asks GetUpgradeDatas which
 * upgrades the variables select, applies each one to the added card, then fires the granted and
 * interaction-complete callbacks. SetIdFromData and LoadFromFile keep the card reference and its
 * hidden id in step.
 */
using System;
using System.Collections.Generic;
using LansaLix.Logging;
using UnityEngine;

public class BuildCardRewardData : GrantableRewardData
  , IGrantableDataFromFileLoadable
  , IFromFileLoadable
{
  /// <summary>
  /// Pairs the name of an ink variable that holds an integer index with the list of upgrades that
  /// index selects from.
  /// </summary>
  [Serializable]
  public struct InkUpgradeKey
  {
    public string inkIndexVariableName;
    public List<CardUpgradeData> upgradeList;
  }
  
  private const int NULL_UPGRADE_INDEX = -1;

  [Header("GrantUpgradedCached CardReward")]
  [SerializeField]
  private CardData _cardData;

  [SerializeField, HideInInspector]
  private string _cardDataId;

  [SerializeField]
  private List<InkUpgradeKey> upgradeKeys;

  public override string GetRngDeterminismID()
  {
    return _cardDataId;
  }

  public override void GrantReward(GrantParams grantParams)
  {
    Log.Info(LogGroups.Gameplay, "Granted BuildCardRewardData reward " + GetCardData().GetAssetKey(), LogOptions.None);
    // The card state returned here is the one that receives every upgrade applied below.
    CardState cardState = grantParams.coreGameManagers.GetSaveManager().AddCardToDeck(GetCardData(), null, true, 0, false, false, false, false, true);
    List<CardUpgradeData> upgradeDatas = GetUpgradeDatas(grantParams.coreGameManagers.GetSaveManager());
    foreach (CardUpgradeData upgradeData in upgradeDatas)
    {
      CardUpgradeState upgradeState = new CardUpgradeState();
      upgradeState.Setup(upgradeData, false, false);
      cardState.ApplyPermanentUpgrade(upgradeState, grantParams.coreGameManagers.GetSaveManager(), true);
    }

    grantParams.rewardGrantedCallback?.Invoke(new GrantResult(GetCardData().GetID(), GetCardData().GetAssetKey(), "CardReward"));
    grantParams.interactionCompleteCallback?.Invoke();
  }

  public bool LoadFromFile(AllGameData allGameData, SaveManager saveManager)
  {
    // Resolves the stored id back to a card; false tells the caller the id matched no card.
    _cardData = allGameData.FindCardData(_cardDataId);
    return _cardData != null;
  }

  public void SetIdFromData()
  {
    _cardDataId = _cardData.GetID();
  }

  public CardData GetCardData()
  {
    return _cardData;
  }

  /// <summary>
  /// Keys are read in upgradeKeys order and each adds at most one upgrade: -1 adds nothing, and any
  /// other value picks that slot, so a variable holding 2 adds upgradeList[2].
  /// </summary>
  public List<CardUpgradeData> GetUpgradeDatas(SaveManager saveManager)
  {
    List<CardUpgradeData> upgradeDatas = new List<CardUpgradeData>();
    foreach (InkUpgradeKey inkUpgradeKey in upgradeKeys)
    {
      int index = saveManager.StoryManager.InkWriter.GetVariable<int>(inkUpgradeKey.inkIndexVariableName);
      if (index != NULL_UPGRADE_INDEX)
      {
        upgradeDatas.Add(inkUpgradeKey.upgradeList[index]);
      }
    }

    return upgradeDatas;
  }
}
