/*
 * Upgrades the deck's champion card for the main class or, for an allied champion, for the
 * sub-class. GrantReward finds that card and the upgrade tree for its spawned character, and if
 * either is missing it uses up one use and reports a skip. Otherwise it either applies one random
 * tree upgrade at once and plays an animation, or loads the champion upgrade assets and opens the
 * ChampionUpgrade screen so the player can choose. ApplyStartingUpgradesFromPoolToChampion uses
 * the same lookups to apply a tree's starting upgrade.
 */
using System.Collections.Generic;
using LansaLix;
using LansaLix.Loading;
using UnityEngine;

public sealed class ChampionUpgradeRewardData : GrantableRewardData 
{
  [SerializeField] 
  private bool isForAlliedChampion;
  [SerializeField] 
  private bool chooseRandomUpgrade;
  [Header("Champion Upgrade Reward Data")]
  [SerializeField]
  [Range(0, 5)]
  private int numUpgrades = 1;
  
  /// <summary>
  /// NumUses mirrors numUpgrades, which the inspector limits to 0 through 5.
  /// </summary>
  public override int NumUses => numUpgrades;
  public override InteractionType interactionType => InteractionType.Draft;

  public override void GrantReward(GrantParams grantParams)
  {
    RelicManager relicManager = grantParams.coreGameManagers.GetRelicManager();
    ClassData classData = GetClass(isForAlliedChampion, saveManager, relicManager);
    string targetChampionClassId = classData.GetID();
    CardState championCard = GetChampionCard(saveManager);
    CardUpgradeTreeData upgradeTree = GetUpgradeTree(saveManager);
    if (championCard == null || upgradeTree == null)
    {
      // Both the skip and completion callbacks fire, so the caller learns the interaction ended
      // even though nothing was granted.
      grantParams.correspondingReward.RemainingUses--;
      grantParams.rewardSkippedCallback?.Invoke();
      grantParams.interactionCompleteCallback?.Invoke();
      return;
    }

    if (chooseRandomUpgrade)
    {
      CardState singleton = saveManager.GetDeckState().Find((cs)=>cs.IsChampionCard() && cs.GetLinkedClassID()==targetChampionClassId);
      List<CardUpgradeData> randomChoices = upgradeTree.GetRandomChoices(1, singleton, false);
      if (singleton != null)
      {
        CardUpgradeState upgradeState = new CardUpgradeState();
        upgradeState.Setup(randomChoices[0], false, false);
        singleton.ApplyPermanentUpgrade(upgradeState, saveManager, false);
        // After the new upgrade is applied, earlier upgrades from the same tree are taken off the
        // card.
        singleton.RemoveEarlierTreeUpgrades(upgradeState, upgradeTree);
        // The use count and both callbacks wait until the card-added animation finishes.
        saveManager.ShowCardAddedAnimation(singleton, () =>
        {
          grantParams.correspondingReward.RemainingUses--;
          grantParams.rewardGrantedCallback?.Invoke(new GrantResult(upgradeState.GetCardUpgradeDataId(), upgradeState.GetAssetName(), "ChampionUpgrade"));
          grantParams.interactionCompleteCallback?.Invoke();
        });
        return;
      }
    }
    else
    {
      // The screen opens only after the champion upgrade assets for the target class have loaded
      // in a full-screen loading task.
      LoadingScreen.AddTask(new LoadChampionUpgradeAssets(targetChampionClassId, LoadingScreen.DisplayStyle.FullScreen,
        () =>
        {
          // With OnItemChosen timing, the granted callback waits until the screen reports the
          // chosen upgrade through screenSetupConfirmation.
          DoUIScreenConfirmationFlow(ScreenName.ChampionUpgrade, grantParams, (screen, screenSetupConfirmation) =>
          {
            (screen as ChampionUpgradeScreen).Setup(targetChampionClassId, GetUpgradeTree(saveManager), grantParams, delegate(GrantResult reward)
            {
              screenSetupConfirmation(reward);
            });
          }, RewardGrantedCallbackTiming.OnItemChosen);
        }), true);
    }
  }

  private static ClassData GetClass(bool isForAlliedChampion, SaveManager saveManager, RelicManager relicManager)
  {
    // Only the main class can be swapped for a relic's replacement class; the allied case always
    // uses the sub-class.
    ClassData classData = isForAlliedChampion ? saveManager.GetSubClass() : saveManager.GetMainClass();
    ClassData replacementClass;
    if (!isForAlliedChampion && relicManager.TryGetReplacementMainClassData(out replacementClass))
    {
      classData = replacementClass;
    }
    return classData;
  }

  private CardState GetChampionCard(SaveManager saveManager)
  {
    RelicManager relicManager = AllGameManagers.Instance.GetRelicManager();
    ClassData classData = GetClass(isForAlliedChampion, saveManager, relicManager);
    string targetChampionClassId = classData.GetID();
    // Matches the champion card linked to the resolved class id, or returns null if the deck holds
    // none.
    return saveManager.GetDeckState().Find((cs)=>cs.IsChampionCard() && cs.GetLinkedClassID()==targetChampionClassId);
  }
  
  public void ApplyStartingUpgradesFromPoolToChampion(SaveManager saveManager)
  {
    CardState championCard = GetChampionCard(saveManager);
    CardUpgradeTreeData upgradeTree = GetUpgradeTree(saveManager);
    // Does nothing when the champion card, the tree or the tree's starting upgrade is missing.
    if (championCard != null && upgradeTree != null)
    {
      CardUpgradeData startUpgrade = upgradeTree.GetFtueStartingUpgrade();
      if (startUpgrade != null)
      {
        CardUpgradeState upgradeState = new CardUpgradeState();
        upgradeState.Setup(startUpgrade, false, false);
        championCard.ApplyPermanentUpgrade(upgradeState, saveManager, false);
      }
    }
  }

  private CardUpgradeTreeData GetUpgradeTree(SaveManager saveManager)
  {
    return GetUpgradeTree(GetChampionData(saveManager), saveManager.GetBalanceData());
  }

  public static CardUpgradeTreeData GetUpgradeTree(CharacterData championData, BalanceData balanceData)
  {
    if (championData != null)
    {
      // Scans classes in balance-data order and returns the first tree found for this champion, or
      // null when none matches or the champion is null.
      foreach (ClassData classData in balanceData.GetClassDatas())
      {
        CardUpgradeTreeData upgradeTree = classData.FindUpgradeTreeForChampion(championData);
        if (upgradeTree != null)
        {
          return upgradeTree;
        }
      }
    }
    return null;
  }

  private CharacterData GetChampionData(SaveManager saveManager)
  {
    CardState card = GetChampionCard(saveManager);
    if (card != null)
      return card.GetSpawnCharacterData();
    return null;
  }
}
