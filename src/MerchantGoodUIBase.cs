/*
 * Base view for a single merchant good. It holds the good's MerchantGoodState and flags for
 * affordability, purchasability and claim, and folds them into one buy-button state. Set stores
 * the good and draws it through the abstract SetGood. Each Refresh method updates one flag and
 * then rebuilds the button through RefreshBuyButton. Every refresh returns early while no good is
 * set, so after Clear they do nothing.
 */
using UnityEngine;
using System;
using DG.Tweening;
using LansaLix;

public abstract class MerchantGoodUIBase : MonoBehaviour, IDataView<MerchantGoodState, MerchantData>
{
    [SerializeField] private GameObject buttonRoot;
    [SerializeField] private BuyButton buyButton;

    [SerializeField, LocalizedTextKey] private string soldButtonKey;
    [Space]
    [SerializeField] private GameObject soldIndicator;
    
    private MerchantData merchantData;   
    public MerchantGoodState GoodState { get; private set; }

    public virtual Transform FloatingRewardRoot => transform;

    public IGameUIComponent SelectableUI => buyButton.button;
    public bool Purchasable { get; private set; } = true;
    public bool Affordable { get; private set; }
    public bool Claimed { get; private set; }
    public bool ForceDisableAffordable { get; private set; }
    public MerchantData.Currency Currency { get; private set; }

    protected abstract void SetGood(GrantableRewardData data, bool unlocked);

    public void RefreshAffordable(int ownedGold, MerchantData.Currency currency, int pyreHp, int pyreDamageOnPurchase)
    {
        if(GoodState == null)
        {
            return;
        }

        // SetBuyButton also shows the cost in this stored currency, so the button uses the
        // property's default until this method runs.
        Currency = currency;

        // Only Gold is checked against the cost; any other currency counts as affordable.
        Affordable = currency == MerchantData.Currency.Gold ? ownedGold >= GoodState.GetCost(merchantData)
            : true;

        // Check to make sure we are able to purchase with the amount of damage that will be dealt to the pyre.
        if(pyreDamageOnPurchase > 0 && Affordable)
        {
            // Requires strictly more pyre HP than the damage: HP 5 against damage 5 is
            // unaffordable, while HP 6 is affordable.
            Affordable = pyreHp > pyreDamageOnPurchase;
        }

        RefreshBuyButton();
    }

    public void RefreshPurchasable(SaveManager saveManager)
    {
        if(GoodState == null)
        {
            return;
        }

        Purchasable = GoodState.CanPurchase(saveManager);
        RefreshBuyButton();
    }

    public void RefreshClaimed(bool animate = false)
    {
        ShowAsClaimed(GoodState != null && GoodState.Claimed, animate);
    }

    public void ToggleForceDisableAffordability(bool value)
    {
        ForceDisableAffordable = value;
        RefreshBuyButton();
    }

    public virtual void HideRelicTooltips()
    {
        // noop
    }

    public virtual void ShowTooltips()
    {
        // noop
    }

    private void RefreshBuyButton()
    {
        if(GoodState == null)
        {
            return;
        }

        SetBuyButton(GoodState);

        // ForceDisableAffordable overrides a true Affordable for the button without changing the
        // Affordable property itself.
        var affordability = Affordable && !ForceDisableAffordable;

        if(AllGameManagers.Instance != null)
        {
            var relicManager = AllGameManagers.Instance.GetRelicManager();
            if(relicManager != null)
            {
                GameObjectUtil.OrNull(buyButton)?.SetPyreHealthCost(relicManager.GetPyreDamageForMerchantPurhcase());
            }
        }

        // A locked good always shows its button, marked unaffordable, with the locked text.
        if(!GoodState.Unlocked)
        {
            buttonRoot.SetActive(true);
            buyButton.SetAffordable(false);
            buyButton.ShowAlternateText("CardLocked_TooltipTitle".Localize());
        }
        else
        {
            buyButton.SetAffordable(affordability);
        }

        // This runs after the lock branch, so the sold or no-effect text replaces the locked text
        // and the button becomes non-interactive.
        if(Claimed || !Purchasable)
        {
            buyButton.Interactable = false;
            buyButton.ShowAlternateText(Claimed ? soldButtonKey.Localize() : GoodState?.RewardData?.NoEffectDescription);
        }
    }

    public virtual void ShowAsClaimed(bool claimed, bool animate)
    {
        if(GoodState == null)
        {
            return;
        }

        Claimed = claimed;
        // With a sold indicator, claiming swaps the button for the indicator; without one, the
        // button itself shows the sold state.
        if(soldIndicator)
        {
            soldIndicator.SetActive(claimed);
            buttonRoot.SetActive(!claimed);
        }
        else
        {
            RefreshBuyButton();
        }
    }

    public void Set(MerchantGoodState goodState, MerchantData setMerchantData, int index = 0)
    {
        // A good with no reward data hides this view instead of showing it.
        if(goodState?.RewardData == null)
        {
            Clear();
            return;
        }

        gameObject.SetActive(true);

        GoodState = goodState;
        merchantData = setMerchantData;
        SetBuyButton(goodState);
        SetGood(goodState.RewardData, goodState.Unlocked);
    }

    private void SetBuyButton(MerchantGoodState goodState)
    {
        buyButton.SetValue(goodState.GetCost(merchantData), Currency);
    }

    public void Clear()
    {
        GoodState = null;
        gameObject.SetActive(false);
    }

    public virtual void CreateFloatingReward(FloatingRewardManager floatingRewardManager, FloatingRewardUI.Data floatingRewardData, Action callback = null)
    {
        // The floating reward starts from FloatingRewardRoot, which subclasses may override.
        floatingRewardData.startPos = FloatingRewardRoot.position;
        floatingRewardManager.CreateFloatingReward(floatingRewardData, callback);
    }

    protected virtual void OnDestroy()
    {
        transform.DOKill();
    }
}
