/*
 * Decides whether a card or a live character passes a configurable set of filters, and can combine
 * several such filters into one. FilterCard runs its checks against a card and ANDs each result
 * into one flag, branching to FilterSpawnerCard or FilterNonSpawnerCard depending on whether the
 * card spawns a character. FilterCharacter applies only the subtype, status effect and size
 * checks. Most checks turn card data into a list and pass it, with a required list, an excluded
 * list and their operators, to FilterRequiredExcludedContent, which matches items through a
 * comparer delegate. MergeFilters builds a fresh mask by unioning lists, keeping the first
 * non-default scalars and letting Or win over And.
 */
using System.Collections.Generic;
using UnityEngine;
using LansaLix;
using LansaLix.Logging;


//Filter System. This class encapsulates type, rarity, other stuff to provide a filter system for cards. We use this when...
//filtering what cards can spawn at certain times, what rewards players can receive etc.This is meant to be a data only class, with minimal...
//runtime functionality. We might want to cache the results of our filtering efforts, but this object on its own does nothing. It just stores the contents
//of a filter for uniform use.


public sealed class CardUpgradeMaskData : ScriptableObject
{
    //NOTE: Constants added for serialization notes. A lot of the data serialization in this mask will not be serialized if it is at this default.
    //Make sure all default checks within FilterSpawnerCard & FilterNonSpawnerCard are updated & not referencing hard coded values.
    private const CardType DefaultCardType = CardType.Invalid;
    private const int DefaultMinCost = 0;
    /// <summary>
    /// MergeFilters treats a cost bound equal to these defaults as unset, so a mask whose real
    /// upper bound is 99 cannot override another mask's bound during a merge.
    /// </summary>
    private const int DefaultMaxCost = 99;
    private const bool DefaultXCost = false;
    private const bool DefaultBranded = false;
    private const bool DefaultNonAttackingMonsters = false;

    /// <summary>
    /// Only read for spawner cards, and only when the card type filter admits monsters.
    /// </summary>
    [SerializeField] private bool excludeNonAttackingMonsters = DefaultNonAttackingMonsters;
    [SerializeField] private CardType cardType = CardType.Invalid;
    /// <summary>
    /// Rarity is the one required list that defaults to Or, so listing several rarities admits a
    /// card of any of them; a card has a single rarity, so And with two or more rarities would
    /// match nothing.
    /// </summary>
    [SerializeField][Tooltip("Operator determines if we require all or at least one")] private CompareOperator requiredRaritiesOperator = CompareOperator.Or;
    [SerializeField] private List<CollectableRarity> requiredRarities = new List<CollectableRarity>();
    [SerializeField][Tooltip("Operator determines if we require all or at least one")] private CompareOperator excludedRaritiesOperator = CompareOperator.And;
    [SerializeField] private List<CollectableRarity> excludedRarities = new List<CollectableRarity>();
    //NOTE: Currently we only support one additional subtype but new ones may arise that we would like to support, keeping this a list
    //means that we can do so with slightly less effort.
    [SerializeField] private List<CardType> additionalCardTypes = new List<CardType>();
    [SerializeField][Tooltip("Operator determines if we require all or at least one")] private CompareOperator requiredSubtypesOperator = CompareOperator.And;
    [SerializeField] private List<string> requiredSubtypes = new List<string>();
    [SerializeField][Tooltip("Operator determines if we require all or at least one")] private CompareOperator excludedSubtypesOperator = CompareOperator.And;
    [SerializeField] private List<string> excludedSubtypes = new List<string>();
    [SerializeField][Tooltip("Operator determines if we require all or at least one")] private CompareOperator requiredStatusEffectsOperator = CompareOperator.And;
    [SerializeField] private List<StatusEffectStackData> requiredStatusEffects = new List<StatusEffectStackData>();
    [SerializeField][Tooltip("Operator determines if we require all or at least one")] private CompareOperator excludedStatusEffectsOperator = CompareOperator.And;
    [SerializeField] private List<StatusEffectStackData> excludedStatusEffects = new List<StatusEffectStackData>();
    [SerializeField][Tooltip("Operator determines if we require all or at least one")] private CompareOperator requiredCardTraitsOperator = CompareOperator.And;
    [SerializeField] private List<string> requiredCardTraits = new List<string>();
    [SerializeField][Tooltip("Operator determines if we require all or at least one")] private CompareOperator excludedCardTraitsOperator = CompareOperator.And;
    [SerializeField] private List<string> excludedCardTraits = new List<string>();
    [SerializeField][Tooltip("Operator determines if we require all or at least one")] private CompareOperator requiredCardEffectsOperator = CompareOperator.And;
    [SerializeField] private List<string> requiredCardEffects = new List<string>();
    [SerializeField][Tooltip("Operator determines if we require all or at least one")] private CompareOperator excludedCardEffectsOperator = CompareOperator.And;
    [SerializeField] private List<string> excludedCardEffects = new List<string>();
    [SerializeField][Tooltip("Operator determines if we require all or at least one")] private CompareOperator requiredLinkedClansOperator = CompareOperator.And;
    [SerializeField] private List<ClassData> requiredLinkedClans = new List<ClassData>();
    [SerializeField][Tooltip("Operator determines if we require all or at least one")] private CompareOperator excludedLinkedClansOperator = CompareOperator.And;
    [SerializeField] private List<ClassData> excludedLinkedClans = new List<ClassData>();
    /// <summary>
    /// Every non-empty pool here must contain the card, so with two non-empty pools a card has to
    /// be in both; empty pools are skipped.
    /// </summary>
    [SerializeField][Tooltip("If there are any cards in this pool, then only the cards in this pool will be allowed")] private List<CardPool> allowedCardPools = new List<CardPool>();
    [SerializeField][Tooltip("No cards in this pool will be allowed")] private List<CardPool> disallowedCardPools = new List<CardPool>();
    [SerializeField][Tooltip("Operator determines if we require all or at least one")] private CompareOperator requiredCardUpgradesOperator = CompareOperator.And;
    [SerializeField] private List<CardUpgradeData> requiredCardUpgrades = new List<CardUpgradeData>();
    [SerializeField][Tooltip("Operator determines if we require all or at least one")] private CompareOperator excludedCardUpgradesOperator = CompareOperator.And;
    [SerializeField] private List<CardUpgradeData> excludedCardUpgrades = new List<CardUpgradeData>();

    /// <summary>
    /// Every listed size must equal the card's size, so one entry means an exact match and two
    /// different entries match nothing.
    /// </summary>
    [SerializeField] private List<int> requiredSizes = new List<int>();
    [SerializeField] private List<int> excludedSizes = new List<int>();


    // We want to know whether we should match cards with 0 cost, greater than zero cost, or cards ignoring cost filters
    [SerializeField] private Vector2 costRange = new Vector2(DefaultMinCost, DefaultMaxCost);
    /// <summary>
    /// An X-cost card skips the cost range check entirely, so these two flags are the only cost
    /// filters that apply to it.
    /// </summary>
    [SerializeField] private bool requireXCost = DefaultXCost;
    [SerializeField] private bool excludeXCost = DefaultXCost;

    /// <summary>
    /// None disables the target mode check; otherwise the card's target mode must be contained in
    /// these flags.
    /// </summary>
    [SerializeField][EnumFlag] private CardTargetMode cardTargetMode = default;


    /// <summary>
    /// Only stored and returned here; the filter methods never read it.
    /// </summary>
    [SerializeField][Tooltip("This is the reason why a card is filtered away from having this upgrade applied to it")]
    private CardState.UpgradeDisabledReason upgradeDisabledReason;

    [SerializeField]
    private bool excludeIfHasUnitAbility;

    [SerializeField]
    private bool excludeIfHasGraftedEquipment;

    [SerializeField]
    private bool excludeIfHasAnyUpgrades;

    [SerializeField]
    private bool excludeIfHasNoUpgrades;

    public string GetName()
    {
        return name;
    }

    public CardState.UpgradeDisabledReason GetUpgradeDisabledReason()
    {
        return upgradeDisabledReason;
    }

    /// <summary>
    /// Appends to the serialized list on this instance, so the exclusion lasts for everything else
    /// that uses this mask.
    /// </summary>
    public void AddDisallowedCardPool(CardPool cardPool)
    {
        disallowedCardPools.Add(cardPool);
    }

    //WARNING: Changing anything about this function can have a catastrophic impact on our game. We have a complex filter set up...
    //Many parts of the code rely on these filters. Take your time overhauling this section and understanding its use. Test beyond the normal rules.
    public bool FilterCard<T>(T card, RelicManager relicManager) where T : ICardDataAccessible
    {
        // A null card is treated as passing every filter.
        if (card == null)
        {
            return true;
        }

        bool isMatch = true;
        // Each check ANDs into isMatch instead of returning early, so all checks run even after
        // one has failed.
        isMatch &= DoesAllowCardType(card.GetCardType());

        // The card's single rarity is wrapped in a pooled list so it can go through the shared
        // list comparison; disposing the handle at the end of the block returns the list.
        using(GenericPools.GetList<CollectableRarity>(out List<CollectableRarity> cardRarity))
        {
            cardRarity.Add(card.GetRarity());
            isMatch &= FilterRequiredExcludedContent(cardRarity, requiredRaritiesOperator, requiredRarities, excludedRaritiesOperator, excludedRarities, ComparerDefaultMatch);
        }

        // Subtype data only exists on spawner cards, so a mask that requires subtypes but excludes
        // monsters is a configuration error and fails every card.
        if (requiredSubtypes.Count > 0 && !DoesAllowMonsterCardType())
        {
            Log.Error(LogGroups.Tools, $"CardUpgradeMaskData has required subtypes defined but cardType is not a Monster");
            isMatch = false;
        }

        foreach (CardPool pool in allowedCardPools)
        {
            if (pool.GetNumCards() > 0)
            {
                isMatch &= pool.Contains(card.GetID());
            }
        }

        foreach (CardPool pool in disallowedCardPools)
        {
            isMatch &= !pool.Contains(card.GetID());
        }

        // Spawner cards are checked on the spawned character's subtypes, status effects and size;
        // other cards on the status effects in their effect parameters.
        if (card.IsSpawnerCard())
        {
            isMatch &= FilterSpawnerCard(card, relicManager);
        }
        else
        {
            isMatch &= FilterNonSpawnerCard(card);
        }

        using (GenericPools.GetList<string>(out List<string> cardTraitNames))
        {
            foreach (CardTraitData traitData in card.GetTraits())
            {
                cardTraitNames.Add(traitData.GetTraitStateName());
            }

            isMatch &= FilterRequiredExcludedContent(cardTraitNames, requiredCardTraitsOperator, requiredCardTraits, excludedCardTraitsOperator, excludedCardTraits, ComparerDefaultMatch);
        }

        // Only a CardState can carry relic-driven permanent upgrade changes; when a relic says to
        // ignore cost changes, the cost below is read without trait modifications.
        bool ignoreTraitCostModifications = false;
        {
            if (card is CardState cardState)
            {
                if (relicManager.HasPermanentUpgradeChangeRelicEffects(cardState, out bool ignoreCostChanges))
                {
                    ignoreTraitCostModifications |= ignoreCostChanges;
                }
            }
        }

        int cardCost = card.GetCostWithoutTraits(ignoreTraitCostModifications);

        bool isXCost = card.IsConsumeRemainingEnergyCostType();
        // When a flag is off, the line ANDs isMatch with itself and changes nothing; when on, it
        // requires or forbids the X-cost type.
        isMatch &= requireXCost ? isXCost : isMatch;
        isMatch &= excludeXCost ? !isXCost : isMatch;

        if (!isXCost)
        {
            // Both bounds are inclusive; for example a range of (1, 3) passes a cost of 1 or 3 and
            // fails 0 or 4.
            isMatch &= cardCost >= costRange.x;
            isMatch &= cardCost <= costRange.y;
        }

        // The checks in this block need a card instance with upgrades and modifiers, so card data
        // that is not a CardState skips them and passes.
        if (card is CardState cardInstance)
        {
            if (excludeIfHasUnitAbility)
            {
                // A unit ability counts whether it comes from the spawned character's data or from
                // an applied upgrade.
                bool hasUnitAbility = cardInstance.GetSpawnCharacterData()?.GetUnitAbilityCardData() != null;
                if(!hasUnitAbility)
                {
                    hasUnitAbility = cardInstance.HasUnitAbilityUpgrade();
                }
                isMatch &= !hasUnitAbility;
            }

            if (excludeIfHasGraftedEquipment)
            {
                // Equipment grafted onto the character data is ignored once the card is purified,
                // but equipment recorded on the card's state modifiers always counts.
                bool hasGraftedEquipment = !cardInstance.IsPurified && cardInstance.GetSpawnCharacterData()?.GetGraftedEquipment() != null;
                hasGraftedEquipment |= cardInstance.GetCardStateModifiers().GraftedEquipmentCardState != null;
                isMatch &= !hasGraftedEquipment;
            }

            // Setting both this and excludeIfHasNoUpgrades means no card instance can pass, since
            // the count cannot be both zero and positive.
            if (excludeIfHasAnyUpgrades)
            {
                isMatch &= cardInstance.GetVisibleUpgradeCount(true,false) == 0;
            }

            if (excludeIfHasNoUpgrades)
            {
                isMatch &= cardInstance.GetVisibleUpgradeCount(true, false) > 0;
            }

            // Upgrades are compared by ID, so both permanent and temporary upgrades on the card
            // are collected, and the required and excluded upgrade assets are reduced to their
            // IDs.
            using (GenericPools.GetList<string>(out List<string> cardUpgradeIds))
            using (GenericPools.GetList<string>(out List<string> requiredCardUpgradeIds))
            using (GenericPools.GetList<string>(out List<string> excludedCardUpgradeIds))
            {
                foreach (CardUpgradeState cardUpgradeState in cardInstance.GetCardStateModifiers().GetCardUpgrades())
                {
                    cardUpgradeIds.Add(cardUpgradeState.GetCardUpgradeDataId());
                }
                foreach (CardUpgradeState cardUpgradeState in cardInstance.GetTemporaryCardStateModifiers().GetCardUpgrades())
                {
                    cardUpgradeIds.Add(cardUpgradeState.GetCardUpgradeDataId());
                }
                foreach (CardUpgradeData requiredUpgrade in requiredCardUpgrades)
                {
                    requiredCardUpgradeIds.Add(requiredUpgrade.GetID());
                }
                foreach (CardUpgradeData excludedUpgrade in excludedCardUpgrades)
                {
                    excludedCardUpgradeIds.Add(excludedUpgrade.GetID());
                }
                isMatch &= FilterRequiredExcludedContent(cardUpgradeIds, requiredCardUpgradesOperator, requiredCardUpgradeIds, excludedCardUpgradesOperator, excludedCardUpgradeIds, ComparerDefaultMatch);
            }
        }
        if (cardTargetMode != CardTargetMode.None)
        {
            // HasFlag is true only when every bit of the card's mode is set in the mask, so a card
            // with a combined mode needs all of those bits allowed.
            isMatch &= cardTargetMode.HasFlag(card.GetCardTargetMode());
        }

        // The effect list gathers the card's direct effects, the effects of its OnCast triggers,
        // and the OnCast trigger effects of any upgrade a trait carries as a parameter; duplicates
        // are harmless because matching uses Contains.
        using (GenericPools.GetList<string>(out List<string> cardEffects))
        {
            foreach (CardEffectData effect in card.GetEffects())
            {
                cardEffects.Add(effect.GetEffectStateName());
            }

            foreach (CardTriggerEffectData cardTriggerEffectData in card.GetCardTriggers())
            {
                if (cardTriggerEffectData.GetTrigger() == CardTriggerType.OnCast)
                {
                    foreach (CardEffectData cardEffectData in cardTriggerEffectData.GetCardEffects())
                    {
                        cardEffects.Add(cardEffectData.GetEffectStateName());
                    }
                }
            }

            foreach (CardTraitData cardTrait in card.GetTraits())
            {
                CardUpgradeData cardUpgrade = cardTrait.GetCardUpgradeDataParam();
                if (cardUpgrade != null)
                {
                    foreach (CardTriggerEffectData cardTriggerEffectData in cardUpgrade.GetCardTriggerUpgrades())
                    {
                        if (cardTriggerEffectData.GetTrigger() == CardTriggerType.OnCast)
                        {
                            foreach (CardEffectData cardEffectData in cardTriggerEffectData.GetCardEffects())
                            {
                                cardEffects.Add(cardEffectData.GetEffectStateName());
                            }
                        }
                    }
                }
            }

            isMatch &= FilterRequiredExcludedContent(cardEffects, requiredCardEffectsOperator, requiredCardEffects, excludedCardEffectsOperator, excludedCardEffects, ComparerDefaultMatch);
        }

        using (GenericPools.GetList<string>(out List<string> cardClassIdList))
        using (GenericPools.GetList<string>(out List<string> requiredClassIdList))
        using (GenericPools.GetList<string>(out List<string> excludedClassIdList))
        {
            // A card with no linked class gives an empty list, which passes only when no linked
            // clans are required.
            string cardLinkedClassId = card.GetLinkedClassID();

            if (!string.IsNullOrEmpty(cardLinkedClassId))
            {
                cardClassIdList.Add(cardLinkedClassId);
            }

            foreach (ClassData requiredClass in requiredLinkedClans)
            {
                requiredClassIdList.Add(requiredClass.GetID());
            }

            foreach (ClassData excludedClass in excludedLinkedClans)
            {
                excludedClassIdList.Add(excludedClass.GetID());
            }

            isMatch &= FilterRequiredExcludedContent(cardClassIdList, requiredLinkedClansOperator, requiredClassIdList, excludedLinkedClansOperator, excludedClassIdList, ComparerDefaultMatch);
        }

        return isMatch;
    }

    /// <summary>
    /// Called only from FilterCard after IsSpawnerCard is true, so the card is expected to return
    /// spawn character data.
    /// </summary>
    private bool FilterSpawnerCard<T>(T card, RelicManager relicManager) where T : ICardDataAccessible
    {
        bool isMatch = true;
        if (DoesAllowMonsterCardType())
        {
            if (excludeNonAttackingMonsters)
            {
                isMatch &= card.GetSpawnCharacterData().GetCanAttack();
            }
        }

        using (GenericPools.GetList<string>(out List<string> statuses))
        {
            var subtypes = card.GetSpawnCharacterData().GetSubtypes();
            foreach (SubtypeData subtype in subtypes)
            {
                statuses.Add(subtype.Key);
            }
            
            // While the relic effect that makes monsters count as every subtype is active, the
            // subtype filter is skipped so every subtype requirement is met.
            if (relicManager == null || relicManager.GetRelicEffect<RelicEffectMonstersAreAllSubtypes>() == null)
            {
                isMatch &= FilterRequiredExcludedContent(statuses, requiredSubtypesOperator, requiredSubtypes, excludedSubtypesOperator, excludedSubtypes, ComparerDefaultMatch);
            }
        }

        // Status effects are matched with ComparerStatusEffectMatch, so a stack count at or above
        // the listed count counts as present.
        using(GenericPools.GetList<StatusEffectStackData>(out List<StatusEffectStackData> statusEffects))
        {
            card.TryGetStatusEffects(statusEffects);
            isMatch &= FilterRequiredExcludedContent(statusEffects, requiredStatusEffectsOperator, requiredStatusEffects, excludedStatusEffectsOperator, excludedStatusEffects, ComparerStatusEffectMatch);
        }

        int size = card.GetSize();

        if (requiredSizes.Count > 0)
        {
            foreach (int requiredSize in requiredSizes)
            {
                isMatch &= size == requiredSize;
            }
        }

        if (excludedSizes.Count > 0)
        {
            foreach (int excludedSize in excludedSizes)
            {
                isMatch &= size != excludedSize;
            }
        }

        return isMatch;
    }

    /// <summary>
    /// Each effect's status parameters are filtered on their own and every effect must pass, so
    /// with required status effects set, an effect with no status parameters fails the card, while
    /// a card with no effects passes.
    /// </summary>
    private bool FilterNonSpawnerCard<T>(T card) where T : ICardDataAccessible
    {
        bool isMatch = true;

        using (GenericPools.GetList<StatusEffectStackData>(out List<StatusEffectStackData> statusEffects))
        {
            foreach (CardEffectData effect in card.GetEffects())
            {
                StatusEffectStackData[] cultStatusEffects = effect.GetParamStatusEffectStackData();
                // The pooled list is reused for each effect, so it is cleared before that effect's
                // parameters are loaded.
                statusEffects.Clear();
                statusEffects.AddRange(cultStatusEffects);
                isMatch &= FilterRequiredExcludedContent(statusEffects, requiredStatusEffectsOperator, requiredStatusEffects, excludedStatusEffectsOperator, excludedStatusEffects, ComparerStatusEffectMatch);
            }
        }

        return isMatch;
    }

    /// <summary>
    /// Applies only the subtype, status effect and size filters to a live character; the type,
    /// rarity, cost, pool and trait filters are not used here.
    /// </summary>
    public bool FilterCharacter(CharacterState characterState, RelicManager relicManager)
    {
        bool isMatch = true;

        using(GenericPools.GetList<string>(out List<string> statuses))
        {
            foreach (SubtypeData subtype in characterState.GetSubtypes())
            {
                statuses.Add(subtype.Key);
            }
            
            if (relicManager == null || relicManager.GetRelicEffect<RelicEffectMonstersAreAllSubtypes>() == null)
            {
                isMatch &= FilterRequiredExcludedContent(statuses, requiredSubtypesOperator, requiredSubtypes, excludedSubtypesOperator, excludedSubtypes, ComparerDefaultMatch);
            }
        }

        // Unlike the card path, status effects are matched by ID only, stack counts are ignored,
        // and the required and excluded operators are not read: every required status must be
        // present and any excluded one fails.
        if (requiredStatusEffects.Count > 0 || excludedStatusEffects.Count > 0)
        {
            using (GenericPools.GetList<CharacterState.StatusEffectStack>(out List<CharacterState.StatusEffectStack> statusEffectStacks))
            {
                characterState.GetStatusEffects(ref statusEffectStacks);

                foreach (StatusEffectStackData requiredStatus in requiredStatusEffects)
                {
                    bool foundStatus = false;
                    foreach (CharacterState.StatusEffectStack stack in statusEffectStacks)
                    {
                        if (stack.State.GetStatusId() == requiredStatus.statusId)
                        {
                            foundStatus = true;
                            break;
                        }
                    }
                    isMatch &= foundStatus;
                }

                foreach (StatusEffectStackData excludedStatus in excludedStatusEffects)
                {
                    bool foundStatus = false;
                    foreach (CharacterState.StatusEffectStack stack in statusEffectStacks)
                    {
                        if (stack.State.GetStatusId() == excludedStatus.statusId)
                        {
                            foundStatus = true;
                            break;
                        }
                    }
                    isMatch &= !foundStatus;
                }
            }
        }

        // Same size rules as for spawner cards: every required size must equal the size and no
        // excluded size may.
        int size = characterState.GetSize();

        if (requiredSizes.Count > 0)
        {
            foreach (int requiredSize in requiredSizes)
            {
                isMatch &= size == requiredSize;
            }
        }

        if (excludedSizes.Count > 0)
        {
            foreach (int excludedSize in excludedSizes)
            {
                isMatch &= size != excludedSize;
            }
        }

        return isMatch;
    }

    private bool DoesAllowMonsterCardType()
    {
        return DoesAllowCardType(CardType.Monster);
    }

    /// <summary>
    /// Invalid as the main type admits every type and makes additionalCardTypes irrelevant;
    /// otherwise the query must equal the main type or one of the non-Invalid additional types.
    /// </summary>
    private bool DoesAllowCardType(CardType cardTypeQuery)
    {
        if (cardType == CardType.Invalid)
        {
            return true;
        }

        if (cardType == cardTypeQuery)
        {
            return true;
        }

        foreach (CardType type in additionalCardTypes)
        {
            if (type != CardType.Invalid)
            {
                if (type == cardTypeQuery)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Compares the card's items (sourceList) against the configured required and excluded lists,
    /// using contentComparer to decide whether an item matches a list.
    /// </summary>
    private static bool FilterRequiredExcludedContent<T>(
        in List<T> sourceList,
        CompareOperator requiredOperator, in List<T> requiredList,
        CompareOperator excludedOperator, in List<T> excludedList,
        ContentComparer<T> contentComparer)
    {
        // The ternary binds looser than the bitwise or, so this reads as 1 when the required list
        // has entries and otherwise as whether the excluded list has entries: zero only when both
        // are empty.
        int hasAnyFilterData = requiredList?.Count > 0 ? 1 : 0 | (excludedList?.Count > 0 ? 1 : 0);

        if (hasAnyFilterData == 0)
        {
            return true;
        }

        // With no source items nothing can be excluded, so the result depends only on whether
        // anything is required; for example a card with no traits passes an excluded trait list
        // but fails a required one.
        if (sourceList?.Count <= 0)
        {
            return requiredList?.Count <= 0;
        }

        bool doesPassFilter = true;
        {
            if (excludedList?.Count > 0)
            {
                // And means every source item must be absent from the excluded list; with sources
                // [A, B] and excluded [A], A fails the filter.
                if (excludedOperator == CompareOperator.And)
                {
                    foreach (T rarity in sourceList)
                    {
                        doesPassFilter &= !contentComparer(rarity, excludedList);
                    }
                }
                else if (excludedOperator == CompareOperator.Or)
                {
                    // Or passes when at least one source item is not excluded; with sources [A, B]
                    // and excluded [A], B keeps the filter passing, while sources [A] alone fail
                    // it.
                    bool collectFails = false;
                    foreach (T rarity in sourceList)
                    {
                        collectFails |= !contentComparer(rarity, excludedList);
                    }
                    doesPassFilter &= collectFails;
                }
            }

            if (requiredList?.Count > 0)
            {
                // And needs every required item found among the sources; Or, below, needs at least
                // one.
                if (requiredOperator == CompareOperator.And)
                {
                    foreach (T rarity in requiredList)
                    {
                        doesPassFilter &= RequiredItemFound(rarity, sourceList, contentComparer);
                    }
                }
                else if (requiredOperator == CompareOperator.Or)
                {
                    bool collectPasses = false;
                    foreach (T rarity in requiredList)
                    {
                        collectPasses |= RequiredItemFound(rarity, sourceList, contentComparer);
                    }
                    doesPassFilter &= collectPasses;
                }
            }
        }

        return doesPassFilter;
    }

    private delegate bool ContentComparer<T>(T item, in List<T> list);

    /// <summary>
    /// Wraps the required item in a one-element list so the comparer is called as (source item,
    /// required list), which keeps the count comparison in ComparerStatusEffectMatch running in the
    /// right direction.
    /// </summary>
    private static bool RequiredItemFound<T>(T requiredItem, in List<T> sourceList, ContentComparer<T> contentComparer)
    {
        // A new list is allocated for every required item checked, not taken from the pools used
        // elsewhere.
        List<T> requiredItemList = new List<T> { requiredItem };
        foreach (T sourceItem in sourceList)
        {
            if (contentComparer(sourceItem, requiredItemList))
            {
                return true;
            }
        }
        return false;
    }

    private static bool ComparerDefaultMatch<T>(T item, in List<T> list)
    {
        return list.Contains(item);
    }

    /// <summary>
    /// Matches when the list holds an entry with the same status ID and a count no higher than the
    /// item's; an item with 3 stacks matches a listed 2, but an item with 1 stack does not.
    /// </summary>
    private static bool ComparerStatusEffectMatch(StatusEffectStackData item, in List<StatusEffectStackData> list)
    {
        // This is the logic for the status effect to be a match.
        // This can be changed/expanded/configured as needed by project
        {
            string statusId = item.statusId;
            int count = item.count;
            
            foreach (StatusEffectStackData stackData in list)
            {
                string reqStatusId = stackData.statusId;
                int reqCount = stackData.count;

                if (statusId == reqStatusId && count >= reqCount)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Starts from a fresh instance holding the field defaults, so a scalar is taken from the first
    /// mask that sets it to something other than its default and later masks cannot change it. The
    /// disabled reason and the exclude-if-has flags are not copied, so the merged mask keeps their
    /// defaults.
    /// </summary>
    public static CardUpgradeMaskData MergeFilters(List<CardUpgradeMaskData> filters)
    {
        CardUpgradeMaskData upgradeMask = CreateInstance<CardUpgradeMaskData>();

        foreach (CardUpgradeMaskData mask in filters)
        {
            // The first non-Invalid card type wins; boolean flags default to false, so once any
            // mask sets one it stays true.
            ResolveMerge(ref upgradeMask.cardType, mask.cardType, CardType.Invalid);
            ResolveMerge(ref upgradeMask.excludeNonAttackingMonsters, mask.excludeNonAttackingMonsters, false);

            // CardTypes
            MergeLists(ref upgradeMask.additionalCardTypes, mask.additionalCardTypes);

            // Rarity filtering
            MergeOperator(ref upgradeMask.requiredRaritiesOperator, mask.requiredRaritiesOperator);
            // Lists are unioned in mask order, skipping entries already present.
            MergeLists(ref upgradeMask.requiredRarities, mask.requiredRarities);
            MergeOperator(ref upgradeMask.excludedRaritiesOperator, mask.excludedRaritiesOperator);
            MergeLists(ref upgradeMask.excludedRarities, mask.excludedRarities);

            // Subtype filtering
            MergeOperator(ref upgradeMask.requiredSubtypesOperator, mask.requiredSubtypesOperator);
            MergeLists(ref upgradeMask.requiredSubtypes, mask.requiredSubtypes);
            MergeOperator(ref upgradeMask.excludedSubtypesOperator, mask.excludedSubtypesOperator);
            MergeLists(ref upgradeMask.excludedSubtypes, mask.excludedSubtypes);

            //Status Effect Filtering
            MergeOperator(ref upgradeMask.requiredStatusEffectsOperator, mask.requiredStatusEffectsOperator);
            MergeLists(ref upgradeMask.requiredStatusEffects, mask.requiredStatusEffects);
            MergeOperator(ref upgradeMask.excludedStatusEffectsOperator, mask.excludedStatusEffectsOperator);
            MergeLists(ref upgradeMask.excludedStatusEffects, mask.excludedStatusEffects);

            //Card Trait Filtering
            MergeOperator(ref upgradeMask.requiredCardTraitsOperator, mask.requiredCardTraitsOperator);
            MergeLists(ref upgradeMask.requiredCardTraits, mask.requiredCardTraits);
            MergeOperator(ref upgradeMask.excludedCardTraitsOperator, mask.excludedCardTraitsOperator);
            MergeLists(ref upgradeMask.excludedCardTraits, mask.excludedCardTraits);

            //CardEffect Filtering
            MergeOperator(ref upgradeMask.requiredCardEffectsOperator, mask.requiredCardEffectsOperator);
            MergeLists(ref upgradeMask.requiredCardEffects, mask.requiredCardEffects);
            MergeOperator(ref upgradeMask.excludedCardEffectsOperator, mask.excludedCardEffectsOperator);
            MergeLists(ref upgradeMask.excludedCardEffects, mask.excludedCardEffects);


            //Linked Classes Filtering
            MergeOperator(ref upgradeMask.requiredLinkedClansOperator, mask.requiredLinkedClansOperator);
            MergeLists(ref upgradeMask.requiredLinkedClans, mask.requiredLinkedClans);
            MergeOperator(ref upgradeMask.excludedLinkedClansOperator, mask.excludedLinkedClansOperator);
            MergeLists(ref upgradeMask.excludedLinkedClans, mask.excludedLinkedClans);

            MergeLists(ref upgradeMask.allowedCardPools, mask.allowedCardPools);
            MergeLists(ref upgradeMask.disallowedCardPools, mask.disallowedCardPools);

            //size filtering
            MergeLists(ref upgradeMask.requiredSizes, mask.requiredSizes);
            MergeLists(ref upgradeMask.excludedSizes, mask.excludedSizes);

            //Card Upgrade Filtering
            MergeOperator(ref upgradeMask.requiredCardUpgradesOperator, mask.requiredCardUpgradesOperator);
            MergeLists(ref upgradeMask.requiredCardUpgrades, mask.requiredCardUpgrades);
            MergeOperator(ref upgradeMask.excludedCardUpgradesOperator, mask.excludedCardUpgradesOperator);
            MergeLists(ref upgradeMask.excludedCardUpgrades, mask.excludedCardUpgrades);

            // Cost filter
            Vector2 cost = upgradeMask.costRange;
            // Each bound is taken from the first mask that moves it off its default; merging (0,
            // 3) then (2, 99) gives (2, 3).
            ResolveMerge(ref cost.x, mask.costRange.x, DefaultMinCost);
            ResolveMerge(ref cost.y, mask.costRange.y, DefaultMaxCost);
            upgradeMask.costRange = cost;

            ResolveMerge(ref upgradeMask.requireXCost, mask.requireXCost, DefaultXCost);
            // Target modes are ORed, so the merged mask allows every mode any input allows.
            ResolveMerge(ref upgradeMask.excludeXCost, mask.excludeXCost, DefaultXCost);

            // Card target mode
            upgradeMask.cardTargetMode |= mask.cardTargetMode;
        }

        return upgradeMask;
    }

    /// <summary>
    /// Or is sticky: once any mask uses Or for a list, the merged list uses Or no matter what later
    /// masks say.
    /// </summary>
    private static void MergeOperator(ref CompareOperator newOperator, CompareOperator oldOperator)
    {
        if (oldOperator == CompareOperator.Or)
        {
            newOperator = CompareOperator.Or;
        }
    }

    /// <summary>
    /// Uses the list's default equality, so duplicate entries from several masks are added once.
    /// </summary>
    private static void MergeLists<T>(ref List<T> target, in List<T> source)
    {
        foreach (T item in source)
        {
            if (!target.Contains(item))
            {
                target.Add(item);
            }
        }
    }

    /// <summary>
    /// The current value is replaced only while it still equals the default, so the first
    /// non-default value seen is kept.
    /// </summary>
    private static void ResolveMerge(ref bool newFilter, in bool oldFilter, in bool defaultFilter)
    {
        newFilter = (newFilter == defaultFilter) ? oldFilter : newFilter;
    }

    private static void ResolveMerge(ref int newFilter, in int oldFilter, in int defaultFilter)
    {
        newFilter = (newFilter == defaultFilter) ? oldFilter : newFilter;
    }

    private static void ResolveMerge(ref float newFilter, in float oldFilter, in float defaultFilter)
    {
        newFilter = (newFilter == defaultFilter) ? oldFilter : newFilter;
    }

    private static void ResolveMerge(ref CardType newFilter, in CardType oldFilter, in CardType defaultFilter)
    {
        newFilter = (newFilter == defaultFilter) ? oldFilter : newFilter;
    }

    private enum CompareOperator
    {
        And,
        Or,
    }
}
