/*
 * Relic data for card upgrades, adding rarity, an optional linked class, an unlock level and a
 * limit on cards shown in the upgrade screen.
 */
using UnityEngine;

public sealed class EnhancerData : RelicData, IHasRarity, IUnlockableData
{
    public const int ShowAllCards = -1;

    [SerializeField] private CollectableRarity rarity;
    [SerializeField] private ClassData linkedClass;
    [Tooltip("They must have reached at least this level to find this card. 0 or 1 will always be unlocked, 2 will unlock at level 2, etc.")]
    [SerializeField] private int unlockLevel = 0;
    /// <summary>
    /// -1 (ShowAllCards) means no limit; see LimitCardsShownInUpgradeScreen for other values.
    /// </summary>
    [SerializeField] private int numCardsToShowInUpgradeScreen = ShowAllCards;

    public CollectableRarity GetRarity()
    {
        return rarity;
    }

    public ClassData GetLinkedClass()
    {
        return linkedClass;
    }
    
    public string GetLinkedClassID()
    {
        // Null when no class is linked.
        return linkedClass?.GetID();
    }

    public int GetUnlockLevel()
    {
        return unlockLevel;
    }

    public bool LimitCardsShownInUpgradeScreen
    {
        get
        {
            // Only a positive count limits the screen, so 0 and negative values behave like
            // ShowAllCards, e.g. 3 limits while 0 does not.
            return numCardsToShowInUpgradeScreen != ShowAllCards && numCardsToShowInUpgradeScreen > 0;
        }
    }

    public int NumCardsToShowInUpgradeScreen
    {
        get
        {
            return numCardsToShowInUpgradeScreen;
        }
    }

    public override string RelicTypeKey
    {
        get
        {
            return "RelicType_CardUpgrade";
        }
    }
}
