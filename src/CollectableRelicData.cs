/*
 * Serialized definition of a collectable relic: rarity, linked class, unlock level, required DLC
 * and several flags, all read through getters. The derived values are the relic type key and the
 * check for the no-relic achievement, and both depend on the boss-given flag.
 */
using UnityEngine;

public sealed class CollectableRelicData : RelicData, IHasRarity, IUnlockableData
{
    [SerializeField] private CollectableRarity rarity;

    [SerializeField] private ClassData linkedClass;

    /// <summary>
    /// The tooltip states that 0 and 1 both count as always unlocked, so 0 and 1 behave the same.
    /// </summary>
    [SerializeField, Tooltip("They must have reached at least this level to find this card. 0 or 1 will always be unlocked, 2 will unlock at level 2, etc.")] private int unlockLevel;

    [SerializeField] private bool fromStoryEvent;
    [SerializeField] private bool isBossGivenRelic;
    [SerializeField] private bool isDragonsHoardRelic;
    [SerializeField] private bool ignoreForNoRelicAchievement;

    [SerializeField] private LansaLix.DLC requiredDLC;

    [SerializeField] private bool deprioritizeInFtueDrafts;

    [SerializeField] private bool forceUpdateCountLabel;

    public CollectableRarity GetRarity() => rarity;

    public ClassData GetLinkedClass() => linkedClass;

    /// <summary>
    /// Returns null when no class is linked, instead of failing on the missing reference.
    /// </summary>
    public string GetLinkedClassID() => linkedClass?.GetID();
    
    /// <summary>
    /// The boss-given flag picks the localization key for the displayed relic type, so setting it
    /// changes both the type label and the achievement check below.
    /// </summary>
    public override string RelicTypeKey => isBossGivenRelic ? "RelicType_BossRelic" : "RelicType_CollectableRelic";

    public int GetUnlockLevel() => unlockLevel;

    public bool GetFromStoryEvent() => fromStoryEvent;

    public bool GetHideFromCompendium() => false;
    
    public bool IsBossGivenRelic() => isBossGivenRelic;
    public bool IsDragonsHoardRelic() => isDragonsHoardRelic;

    /// <summary>
    /// A boss-given relic is always left out of the no-relic achievement, even when
    /// ignoreForNoRelicAchievement is false.
    /// </summary>
    public bool IgnoreForNoRelicAchievement() => ignoreForNoRelicAchievement || IsBossGivenRelic();

    public bool ShouldForceUpdateCountLabel() => forceUpdateCountLabel;
    
    public LansaLix.DLC GetRequiredDLC() => requiredDLC;

    public bool GetIsDeprioritizedInFtueDrafts() => deprioritizeInFtueDrafts;

}
