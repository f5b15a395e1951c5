/*
 * Grants a copy of the card that the save manager holds as its event cached card, then applies a
 * permanent upgrade to that copy. The card name is read from the cached card state and resolved in
 * the game data on each grant, so the copy follows whichever card is cached at that moment. The
 * copy takes the cached card's modifiers and is flagged as a duplicate when the cached state is an
 * event cached card.
 */
using LansaLix;
using LansaLix.Analytics;
using LansaLix.Logging;
using UnityEngine;

// Grants cached card by name.
public class GrantUpgradedCachedCardRewardData : GrantableRewardData, IGrantableDataFromFileLoadable
{
    [Header("GrantUpgradedCached CardReward")]
    [SerializeField] private CardUpgradeData cardUpgradeData;
    [SerializeField] [HideInInspector] private string _cardDataName;
    [SerializeField] [HideInInspector] private CardData _cardData;

    public CardData GetLoadedCardData()
    {
        return _cardData;
    }

    public CardUpgradeData GetCardUpgradeData()
    {
        return cardUpgradeData;
    }

    /// <summary>
    /// Keyed on the upgrade, not the card, so the ID stays the same whichever card is cached.
    /// </summary>
    public override string GetRngDeterminismID()
    {
        return cardUpgradeData.GetID();
    }

    public override void GrantReward(GrantParams grantParams)
    {
        // Reloads before granting so that the card data matches the card cached right now.
        LoadFromFile(grantParams.coreGameManagers.GetSaveManager().GetAllGameData(), grantParams.coreGameManagers.GetSaveManager());
        Log.Info(LogGroups.Gameplay, "Granted GrantUpgradedCached reward " + GetLoadedCardData().GetAssetKey(), LogOptions.None);

        // Reads through the saveManager field, while the rest of the method uses the grant's save
        // manager.
        CardState cardState = GetCardState(saveManager);
        CardState addedCardState = grantParams.coreGameManagers.GetSaveManager().AddCardToDeck(GetLoadedCardData(),
            cardState.GetCardStateModifiers(), true, 0,
            false, false, false, false, true);

        // The duplicate flag is set on the added copy only when the source state is itself an
        // event cached card.
        if (cardState.IsEventCachedCard)
        {
            addedCardState.SetIsEventCachedCardDuplicate(true);
        }

        CardUpgradeState upgradeState = new CardUpgradeState();
        upgradeState.Setup(cardUpgradeData, false);
        addedCardState.ApplyPermanentUpgrade(upgradeState, grantParams.coreGameManagers.GetSaveManager());

        grantParams.rewardGrantedCallback?.Invoke(new GrantResult(GetLoadedCardData().GetID(), GetLoadedCardData().GetAssetKey(), "CardReward"));
        grantParams.interactionCompleteCallback?.Invoke();
    }

    public bool LoadFromFile(AllGameData allGameData, SaveManager saveManager)
    {
        SetIdFromData();
        _cardData = allGameData.FindCardDataByName(_cardDataName);

        return _cardData != null;
    }

    /// <summary>
    /// Reads the name through the saveManager field, so SetSaveManager must have been called before
    /// LoadFromFile.
    /// </summary>
    public void SetIdFromData()
    {
        _cardDataName = GetCachedCardName(saveManager);
    }

    public CardData GetCardData(SaveManager saveManager)
    {
        _cardDataName = GetCachedCardName(saveManager);
        _cardData = saveManager.GetAllGameData().FindCardDataByName(_cardDataName);
        return _cardData;
    }

    public CardState GetCardState(SaveManager saveManager)
    {
        return saveManager.GetEventCachedCardState();
    }

    private string GetCachedCardName(SaveManager saveManager)
    {
        return saveManager.GetEventCachedCardState().GetAssetName();
    }
}
