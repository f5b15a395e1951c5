/*
 * Tracks one merchant good over a visit: its cost arrays, how many times it has been bought and an
 * RNG offer counter. GetCost picks the cost for the current purchase count, scales it by matching
 * relic effects and the merchant discount, and rounds to a multiple of five. ClaimReward raises
 * the count that GetCost reads.
 */
using System.Linq;
using UnityEngine;

[System.Serializable]
public class MerchantGoodState : RewardState
{
    public int NumPurchases => numPurchases;
    public bool IsService => isService;

    [SerializeField]
    private int numPurchases;

    [SerializeField]
    private bool isClaimable;

    [SerializeField]
    private int rngSeed;

    [SerializeField]
    private int numRngOffers;

    [SerializeField]
    private int[] costs;

    [SerializeField]
    private int[] secondaryCosts;

    [SerializeField]
    private bool isService;

    public MerchantGoodState(GrantableRewardData data, SaveManager saveManager, bool oncePerVisit, string setRelicIdToNotify)
        : base(data, saveManager)
    {
        this.costs = this.RewardData.Costs;
        this.secondaryCosts = (this.RewardData as IRewardWithSecondaryCosts)?.SecondaryCosts;
        this.numPurchases = 0;
        // A once-per-visit good lets ClaimReward pass on to the base claim. Otherwise only a relic
        // reward that is not a service does.
        this.isClaimable = oncePerVisit;
        this.unlocked = true;
        this.isService = data.IsSerivceMerchantReward;
        SetRelicIdToNotify(setRelicIdToNotify);
    }

    /// <summary>
    /// Example: costs [100, 150] after three purchases give index min(3, 1) = 1, so 150. One effect
    /// adding 0.2 makes ceil(150 × 1.2) = 180. A 25% discount gives ceil(135) = 135, and 135 / 5
    /// rounds to 27, so 135. Once the purchase count passes the last entry, the last cost repeats.
    /// </summary>
    public int GetCost(MerchantData merchantData)
    {
        var swapToSecondaryCosts = false;
        var additionalMultiplier = 1.0f;
        
        var relics = RewardData.saveManager.GetAllRelics();
        foreach (var relicState in relics)
        {
            foreach (var effect in relicState.GetEffects())
            {
                if (effect is IMerchantRelicEffect merchantEffect)
                {
                    // A null RewardType matches every reward. Otherwise the reward's type must
                    // equal it or derive from it. Multipliers add, so two +0.5 effects give 2.0.
                    if (merchantEffect.RewardType == null || (RewardData.GetType() == merchantEffect.RewardType) || (RewardData.GetType()).IsSubclassOf(merchantEffect.RewardType))
                    {
                        swapToSecondaryCosts |= merchantEffect.ActivateSecondaryCosts;
                        additionalMultiplier += merchantEffect.AdditionalCostMultiplier;
                    }
                }
            }
        }

        // Secondary costs are used only when some effect asks for them and the reward provides
        // them.
        var currentCosts = swapToSecondaryCosts && this.secondaryCosts != null ? this.secondaryCosts : this.costs;
        if (currentCosts != null && currentCosts.Length == 0)
        {
            return 0;
        }
        var currentIndex = Mathf.Min(this.numPurchases, currentCosts.Length - 1);
        int result = currentCosts[currentIndex];
        result = Mathf.Max(0, Mathf.CeilToInt(result * additionalMultiplier));

        if (merchantData != null && merchantData.GetDiscountPercent() > Mathf.Epsilon)
        {
            result = Mathf.CeilToInt(result * (1f - merchantData.GetDiscountPercent()));
        }

        return (int)System.Math.Round(result / 5f) * 5;
    }

    public bool CanPurchase(SaveManager saveManager)
    {
        return this.RewardData != null && this.RewardData.WillHaveEffect(saveManager);
    }

    public override void ClaimReward(bool increment = true)
    {
        if (increment)
        {
            numPurchases += 1;
        }

        // For a non-relic reward the null-conditional yields null, which never equals false, so it
        // reaches the base claim only when once-per-visit.
        if (isClaimable || (this.RewardData as RelicRewardData)?.IsSerivceMerchantReward == false)
        {
            base.ClaimReward();
        }
    }

    public int IncrNumRngOffers(int seed)
    {
        // The same seed counts up and a new seed restarts at one, so seeds 7, 7, 9 give 1, 2, 1.
        this.numRngOffers = this.rngSeed == seed ? this.numRngOffers + 1 : 1;
        this.rngSeed = seed;
        return this.numRngOffers;
    }

    protected override void ResetRNGBeforeGrantingReward(GrantableRewardData.Source source)
    {
        // Unlike the base reset, the seed comes from an offset that RandomManager derives from
        // this good.
        RandomManager.ResetRng(RngId.Rewards, RandomManager.IncrMerchantGoodOffset(this));
    }

    public void ClearNumPurchases()
    {
        this.numPurchases = 0;
    }
}
