/*
 * Replaces every copy of one card in the deck with the same number of copies of another card. Both
 * cards are kept as references and as hidden ids, which SetIdFromData fills and LoadFromFile
 * resolves back.
 */
using System;
using LansaLix.Logging;
using UnityEngine;

[Serializable]
public class ConvertCardRewardData : GrantableRewardData
  , IGrantableDataFromFileLoadable
  , IFromFileLoadable
{
  [Header("Card Data")]
  [SerializeField]
  private CardData inputCardData;
  [SerializeField]
  private CardData outputCardData;
  [SerializeField, HideInInspector]
  private string inputCardDataId;
  [SerializeField, HideInInspector]
  private string outputCardDataId;

  public CardData GetOutputCardData()
  {
    return outputCardData;
  }

  public override string GetRngDeterminismID()
  {
    // Reads the id from the live input card reference, not from the stored id.
    return inputCardData.GetID();
  }

  public override void GrantReward(GrantParams grantParams)
  {
    Log.Info(LogGroups.Gameplay, "Granted convert card reward " + outputCardData.GetAssetKey(), LogOptions.None);
    // The count has to be taken before removal, because afterwards no matching copies remain;
    // three copies become three output cards, and zero copies add nothing, though the callbacks
    // still fire.
    int inputCardCount = grantParams.coreGameManagers.GetSaveManager().GetCardCount(inputCardData.GetAssetKey());
    grantParams.coreGameManagers.GetSaveManager().RemoveMatchingCardsFromDeck(inputCardData.GetID());
    for (int i = 0; i < inputCardCount; i++)
    {
      grantParams.coreGameManagers.GetSaveManager().AddCardToDeck(outputCardData, null, true, 0, false, false, true, false, true);
    }
    grantParams.rewardGrantedCallback?.Invoke(new GrantResult(outputCardData.GetID(), outputCardData.GetAssetKey(), "ConvertCardReward"));
    grantParams.interactionCompleteCallback?.Invoke();
  }

  public bool LoadFromFile(AllGameData allGameData, SaveManager saveManager)
  {
    inputCardData = allGameData.FindCardData(inputCardDataId);
    outputCardData = allGameData.FindCardData(outputCardDataId);
    // Fails if either id no longer matches a card.
    return inputCardData != null && outputCardData != null;
  }

  public void SetIdFromData()
  {
    inputCardDataId = inputCardData.GetID();
    outputCardDataId = outputCardData.GetID();
  }
}
