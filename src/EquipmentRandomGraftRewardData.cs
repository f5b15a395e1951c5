/*
 * Lets the player choose one unit card and grafts a randomly drawn equipment card onto it.
 * ShowDeckSelection resets the two state fields, opens a single deck screen filtered by
 * unitFilterData, and waits for the interaction callback, while the chosen-card delegate stores
 * the pick. If a unit was picked, GraftCards draws from equipmentCardPool, registers the new
 * equipment state with the save manager and attaches the returned graft ID to the unit. The reward
 * is then tracked, reported and claimed; otherwise only a cancel is logged.
 */
using System.Collections;
using UnityEngine;
using LansaLix.Analytics;
using LansaLix.Logging;
using Log=LansaLix.Logging.Log;

/// <summary>
/// Grant to the player a random equipment card grafted onto a chosen unit card
/// </summary>
public sealed class EquipmentRandomGraftRewardData : GrantableRewardData, IGrantableDataFromFileLoadable
{
    [Header("EquipmentRandomGraftRewardData")]
    [SerializeField] CardPool equipmentCardPool;
    [SerializeField] CardUpgradeMaskData unitFilterData;
    const string _instructionKey = "GraftRandomEquipment_Instruction";

    /// <summary>
    /// Set by the deck screen delegate; a null value after the wait means the player cancelled.
    /// </summary>
    private CardState _unitCardChosen;
    /// <summary>
    /// Stays null when equipmentCardPool is unset, so the analytics event reads it with a
    /// null-conditional.
    /// </summary>
    private CardState _equipmentCardDrafted;

    public override GrantableRewardData.InteractionType interactionType
    {
        get => InteractionType.Targeted;
    }

    public override void GrantReward(GrantParams grantParams)
    {
        // intentionally calling when there is no "interaction" mode, so this presents a transition without dismissing the event popup
        grantParams.coreGameManagers.GetSaveManager().StartCoroutine(ShowDeckSelection(grantParams));
    }

    private IEnumerator ShowDeckSelection(GrantParams grantParams)
    {
        // Both fields are reset so that picks from a previous grant cannot count as a choice in
        // this one.
        this._unitCardChosen = null;
        this._equipmentCardDrafted = null;
        bool interactionCompleted = false;
        // The wait below polls this flag until the completion callback sets it.
        grantParams.interactionCompleteCallback += () => interactionCompleted = true;

        DoUIScreenConfirmationFlow(ScreenName.Deck, grantParams, (screen, screenSetupConfirmation) => {
            DeckScreen deckScreen = (screen as DeckScreen);
            // When the screen is not a DeckScreen, the null-conditional skips both the setup and
            // the delegate registration.
            deckScreen.OrNull()?.Setup(new DeckScreen.Params()
            {
                mode = DeckScreen.Mode.SpellMergeSelection,
                showCancel = true,
                rewardSource = grantParams.source,
                cardUpgradeMaskData = unitFilterData,
                totalUses = grantParams.correspondingReward.TotalUses,
                sourceRewardState = grantParams.correspondingReward,
                titleKey = _rewardTitleKey,
                overrideInstructionContent = _instructionKey.Localize()
            });

            deckScreen.OrNull()?.AddDeckScreenCardStateChosenDelegate((returnCardState) =>
            {
                if(returnCardState != null)
                {
                    this._unitCardChosen = returnCardState;
                }
            });
        }, RewardGrantedCallbackTiming.OnItemChosen);

        yield return new WaitWhile(() => !interactionCompleted);

        if(this._unitCardChosen != null)
        {
            GraftCards();
            Analytics.Track(new AnalyticsEvent.EquipmentGraftedToUnitEvent(saveManager.GetCommonAnalyticsRunProperties())
            {
                string1 = name,
                string2 = this._unitCardChosen.GetID(),
                string3 = this._equipmentCardDrafted?.GetID()
            });

            grantParams.rewardGrantedCallback?.Invoke(new GrantResult());
            grantParams.correspondingReward.ClaimReward();
            CardData card = saveManager.GetAllGameData().FindCardData(_unitCardChosen.GetCardDataID());
            Log.Info(LogGroups.Gameplay, $"Granted EquipmentRandomGraftRewardData reward {card.OrNull()?.GetAssetKey()}");
        }
        else
        {
            Log.Info(LogGroups.Gameplay, $"Cancelled EquipmentRandomGraftRewardData");
        }
    }

    private void GraftCards()
    {
        if(this.equipmentCardPool != null)
        {
            // The draw uses the rewards random stream, so the card drawn depends on that stream's
            // state.
            CardData equipmentCardData = this.equipmentCardPool.GetRandomChoice(RngId.Rewards);

            CardState cardChosenState = this._unitCardChosen;
            CardState equipmentState = new();
            equipmentState.Setup(setCardData: equipmentCardData, saveManager: this.saveManager);
            // The equipment state is stored with the save manager, and the unit's modifiers
            // receive the returned graft ID.
            int uniqueGraftId = this.saveManager.AddGraftedCardState(equipmentState);
            cardChosenState.GetCardStateModifiers().GraftEquipment(uniqueGraftId, this.saveManager);
            this._equipmentCardDrafted = equipmentState;
            // The animation is shown on the unit card, which now carries the graft.
            this.saveManager.ShowCardAddedAnimation(cardState: cardChosenState);
        }
    }

    public bool LoadFromFile(AllGameData allGameData, SaveManager saveManager)
    {
        // There is no referenced data to resolve, so this reports success.
        return true;
    }

    public void SetIdFromData()
    {

    }
}
