#if UNITY_EDITOR
using UnityEditor;
#endif
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Serialization;

[System.Serializable]
public sealed class CardStateModifiers : IFromFileLoadable
{
    private static readonly Dictionary<StatType, int> StatFloors = new Dictionary<StatType, int>
    {
        [StatType.Damage] = 0,
        [StatType.HP] = CharacterState.HealthFloor,
        [StatType.Cost] = CardState.CostFloor,
        [StatType.Heal] = CardState.HealFloor,
        [StatType.Size] = CharacterData.MinUnitSize,
    };

    private static readonly Dictionary<StatType, int> StatCeilings = new Dictionary<StatType, int>
    {
        [StatType.Cost] = CardState.CostCeiling,
        [StatType.Size] = CharacterData.MaxUnitSize,
    };

    [SerializeField]
    private List<KeyValuePair<string, string>> additionalStatTooltips = new List<KeyValuePair<string, string>>();

    [SerializeField]
    private List<CardTraitReplacements> cardTraitReplacements = new List<CardTraitReplacements>();

    [SerializeField]
    private List<CardUpgradeState> cardUpgrades = new List<CardUpgradeState>();

    [SerializeField]
    private int additionalDamage;

    [SerializeField]
    private int additionalMaxHP;

    [SerializeField]
    private int additionalCost;

    [SerializeField]
    private int additionalXCost;

    [SerializeField]
    private int additionalHeal;

    [SerializeField]
    private int additionalSize;

    [SerializeField]
    private int additionalEquipmentLimit;

    [SerializeField] 
    private int additionalUpgradeSlotCount;

    [SerializeField]
    private List<int> mergedCardStateIDs = new List<int>();

    [SerializeField]
    private int graftedEquipmentCardStateId = -1;

    [SerializeField]
    private List<int> boxedCardStateIds = new List<int>();

    [SerializeField]
    private int persistentHP;

    List<CardTraitState> temporaryTraits = new List<CardTraitState>();

    [field: NonSerialized]
    public CardState GraftedEquipmentCardState { get; private set; }

    [field: NonSerialized]
    public List<CardState> BoxedCardStates { get; private set; } = new List<CardState>();

    public int CombinedTraitsDirtyCount { get; private set; } = 1; // Start it as dirty, so that initial setup gets done

    public void ResetScenarioModifiers()
    {
        additionalDamage = 0;
        additionalMaxHP = 0;
        additionalCost = 0;
        additionalXCost = 0;
        additionalHeal = 0;
        additionalSize = 0;
        additionalEquipmentLimit = 0;
        additionalUpgradeSlotCount = 0;
        persistentHP = 0;
        additionalStatTooltips.Clear();
        temporaryTraits.Clear();

        SetCombinedTraitsDirty();
    }

    public void ClearAllUpgrades()
    {
        cardUpgrades.Clear();
        ResetScenarioModifiers();
        SetCombinedTraitsDirty();
    }

    public bool LoadFromFile(AllGameData allGameData, SaveManager saveManager)
    {
        SetCombinedTraitsDirty();

        foreach (var cardUpgrade in cardUpgrades)
        {
            if (!cardUpgrade.LoadFromFile(allGameData, saveManager))
            {
                return false;
            }
        }

        foreach (var mergedCardStateID in mergedCardStateIDs)
        {
            if (!saveManager.GetMergedCardState(mergedCardStateID).LoadFromFile(allGameData, saveManager))
            {
                return false;
            }
        }

        if (graftedEquipmentCardStateId != -1 &&
            !saveManager.GetGraftedCardState(graftedEquipmentCardStateId).LoadFromFile(allGameData, saveManager))
        {
            GraftedEquipmentCardState = null;
            return false;
        }

        BoxedCardStates.Clear();
        foreach (int boxedCardStateId in boxedCardStateIds)
        {
            CardState boxedCardState = saveManager.GetBoxedCardState(boxedCardStateId);
            if (boxedCardState.LoadFromFile(allGameData, saveManager))
            {
                BoxedCardStates.Add(boxedCardState);
            }
            else
            {
                BoxedCardStates.Clear();
                return false;
            }
        }

        return true;
    }

    public void SetupMergeCardStates(SaveManager saveManager, bool setPurified)
    {
        if (saveManager != null)
        {
            foreach (var mergedCardStateID in mergedCardStateIDs)
            {
                var cardState = saveManager.GetMergedCardState(mergedCardStateID);
                var cardData = saveManager.GetAllGameData().FindCardData(cardState.GetCardDataID());
                cardState.Setup(cardData, saveManager, false, setPurified);
            }
        }
    }

    public void SetupGraftedCardStates(SaveManager saveManager, bool setPurified)
    {
        if (saveManager != null && graftedEquipmentCardStateId != -1)
        {
            var cardState = saveManager.GetGraftedCardState(graftedEquipmentCardStateId);
            var cardData = saveManager.GetAllGameData().FindCardData(cardState.GetCardDataID());
            cardState.Setup(cardData, saveManager, false, setPurified);
            GraftedEquipmentCardState = cardState;
        }
    }

    public void SetupBoxedCardStates(SaveManager saveManager, bool setPurified)
    {
        if (saveManager != null)
        {
            AllGameData allGameData = saveManager.GetAllGameData();
            foreach (var boxedCardStateId in boxedCardStateIds)
            {
                var cardState = saveManager.GetBoxedCardState(boxedCardStateId);
                var cardData = allGameData.FindCardData(cardState.GetCardDataID());
                cardState.Setup(cardData, saveManager, false, setPurified);
            }
        }
    }

    public List<CardUpgradeState> GetCardUpgrades()
    {
        return cardUpgrades;
    }

    public bool TryGetIgnoredUpgrades(List<string> ignoreUpgrades)
    {
        foreach (var cardUpgradeState in GetCardUpgrades())
        {
            if (cardUpgradeState.GetExcludeFromClones())
            {
                ignoreUpgrades.Add(cardUpgradeState.GetCardUpgradeDataId());
            }
        }

        return ignoreUpgrades.Count > 0;
    }

    public bool HasUpgrades()
    {
        return cardUpgrades.Count > 0;
    }

    public bool HasUpgrade(CardUpgradeState cardUpgradeState)
    {
        foreach (var t in cardUpgrades)
        {
            if (!string.IsNullOrEmpty(t.GetCardUpgradeDataId()) &&
                t.GetCardUpgradeDataId() == cardUpgradeState.GetCardUpgradeDataId())
            {
                return true;
            }
            else if (t == cardUpgradeState)
            {
                return true;
            }
        }

        return false;
    }

    public bool HasUpgrade(string cardUpgradeDataId)
    {
        foreach (var t in cardUpgrades)
        {
            if (!string.IsNullOrEmpty(t.GetCardUpgradeDataId()) &&
                t.GetCardUpgradeDataId() == cardUpgradeDataId)
            {
                return true;
            }
        }

        return false;
    }

    public bool AddUpgrade(CardUpgradeState upgradeState, CardStateModifiers
        nonTemporaryModifiers = null)
    {
        if (upgradeState.IsUnique() &&
            CardUpgradeHelper.ContainsUpgradeWithDataId(cardUpgrades, upgradeState))
        {
            return false;
        }

        cardUpgrades.Add(upgradeState);
        SetCombinedTraitsDirty();
        return true;
    }

    public void RemoveUpgrade(CardUpgradeState upgradeState)
    {
        if (!string.IsNullOrEmpty(upgradeState.GetCardUpgradeDataId()))
        {
            CardUpgradeState stateToRemove = cardUpgrades.Find(x =>
                x.GetCardUpgradeDataId() == upgradeState.GetCardUpgradeDataId());
            if (stateToRemove != null)
            {
                cardUpgrades.Remove(stateToRemove);
            }
        }
        else
        {
            cardUpgrades.Remove(upgradeState);
        }

        SetCombinedTraitsDirty();
    }

    public void RemoveUpgrade(int index)
    {
        if (index >= 0 && index < cardUpgrades.Count)
        {
            cardUpgrades.RemoveAt(index);
            SetCombinedTraitsDirty();
        }
    }

    public bool TryMoveAndReplaceUpgradeState(CardUpgradeState upgradeToMove, CardUpgradeState
            upgradeToRemove)
    {
        bool didMove = false;

        int indexToMove = cardUpgrades.IndexOf(upgradeToMove);
        int indexToRemove = cardUpgrades.IndexOf(upgradeToRemove);
        if (indexToMove != -1 && indexToRemove != -1)
        {
            cardUpgrades[indexToRemove] = cardUpgrades[indexToMove];
            cardUpgrades.RemoveAt(indexToMove);

            SetCombinedTraitsDirty();

            didMove = true;
        }

        return didMove;
    }

    public CardUpgradeState GetMostRecentUpgrade()
    {
        return cardUpgrades.GetValueOrDefault(cardUpgrades.Count - 1);
    }

    public void AddTemporaryTrait(CardTraitState cardTraitState)
    {
        temporaryTraits.Add(cardTraitState);
        SetCombinedTraitsDirty();
    }
    public void RemoveTemporaryTrait(CardTraitState cardTraitState)
    {
        temporaryTraits.Remove(cardTraitState);
        SetCombinedTraitsDirty();
    }

    public List<CardTraitState> GetTemporaryTraits() => temporaryTraits;

    public void ClearTemporaryTraits()
    {
        temporaryTraits.Clear();
        SetCombinedTraitsDirty();
    }

    public void AddSourceMergeCard(CardState cardState, SaveManager saveManager)
    {
        int index = saveManager.AddMergedCardState(cardState);
        mergedCardStateIDs.Add(index);
    }

    public IReadOnlyList<int> GetMergedCardStateIDs()
    {
        return mergedCardStateIDs;
    }

    public bool HasMergedCards()
    {
        return mergedCardStateIDs != null && mergedCardStateIDs.Count > 0;
    }

    public List<CardEffectData> GetMergeCardEffects(SaveManager saveManager)
    {
        List<CardEffectData> cardEffectDatas = new List<CardEffectData>();

        if (saveManager != null)
        {
            foreach (int mergedCardStateId in mergedCardStateIDs)
            {
                CardState cardState = saveManager.GetMergedCardState(mergedCardStateId);
                var mergedCardEffects = cardState.GetEffects();
                foreach (var mergedCardEffect in mergedCardEffects)
                {
                    cardEffectDatas.Add(mergedCardEffect);
                }
            }
        }

        return cardEffectDatas;
    }

    public List<CardTriggerEffectData> GetMergeCardTriggers(SaveManager saveManager)
    {
        List<CardTriggerEffectData> cardEffectDatas = new List<CardTriggerEffectData>();

        if (saveManager != null)
        {
            foreach (int mergedCardStateId in mergedCardStateIDs)
            {
                CardState cardState = saveManager.GetMergedCardState(mergedCardStateId);
                var cardTriggers = cardState.GetTriggers();
                foreach (var cardTrigger in cardTriggers)
                {
                    cardEffectDatas.Add(cardTrigger.GetCardTriggerEffectData());
                }
            }
        }

        return cardEffectDatas;
    }

    public List<CardTraitData> GetMergeCardTraits(SaveManager saveManager)
    {
        List<CardTraitData> mergedTraits = new List<CardTraitData>();

        if (saveManager != null)
        {
            foreach (int mergedCardStateId in mergedCardStateIDs)
            {
                CardState cardState = saveManager.GetMergedCardState(mergedCardStateId);
                CardData cardData = saveManager.GetAllGameData().FindCardData(cardState.GetCardDataID());
                var cardTraitDatas = cardData.GetTraits();
                foreach (var cardTraitData in cardTraitDatas)
                {
                    var addedTrait = HandleMergedCardTrait(cardTraitData, mergedTraits);
                    if (addedTrait != null)
                    {
                        mergedTraits.Add(cardTraitData);
                    }
                }
            }
        }

        return mergedTraits;
    }

    List<CardUpgradeState> GetMergeCardUpgrades(SaveManager saveManager)
    {
        List<CardUpgradeState> upgrades = new List<CardUpgradeState>();

        if (saveManager != null)
        {
            foreach (int mergedCardStateId in mergedCardStateIDs)
            {
                CardState cardState = saveManager.GetMergedCardState(mergedCardStateId);
                var cardUpgradeStates = cardState.GetCardStateModifiers().GetCardUpgrades();
                foreach (var upgrade in cardUpgradeStates)
                {
                    upgrades.Add(upgrade);
                }
            }
        }

        return upgrades;
    }

    /// <summary>
    /// Allows you to check traits and remove duplicates or higher priority traits here!
    /// </summary>
    /// <returns>Trait to add or null if we don't want to add this trait</returns>
    private CardTraitData HandleMergedCardTrait(CardTraitData traitData, List<CardTraitData> mergedTraitDatas)
    {
        //first, a basic this-for-that filter
        CardTraitData result = mergedTraitDatas.Find(data =>
            data.GetTraitStateName() == traitData.GetTraitStateName());
        if (result != null)
        {
            //Here is where we add any special-case overrides for this-for-that
            if (traitData.GetTraitStateName() == "CardTraitCorruptRestricted")
            {
                if (traitData.GetParamInt() > result.GetParamInt())
                {
                    //replace this trait with the higher pure point
                    mergedTraitDatas.Remove(result);
                    return traitData;
                }
            }

            return null;
        }

        //next, look for opposites

        //a pretty basic opposite check

        //Here we tell the function which trait we CANT add because we already have what it opposes
        string duplicateTraitToCheck = traitData.GetTraitStateName();

        if (duplicateTraitToCheck == "CardTraitExhaustState")
        {
            duplicateTraitToCheck = "CardTraitSelfPurge";
        }
        else if (duplicateTraitToCheck == "CardTraitSelfPurge")
        {
            duplicateTraitToCheck = "CardTraitExhaustState";
        }

        result = mergedTraitDatas.Find(data =>
            data.GetTraitStateName() == duplicateTraitToCheck);

        if (result != null)
        {
            //in here, we specifically wrote the most basic default -- which gets ignored
            if (traitData.GetTraitStateName() == "CardTraitExhaustState")
            {
                return null;
            }

            if (traitData.GetTraitStateName() == "CardTraitSelfPurge")
            {
                //force a swap of the trait. the purge will take extra precedence.
                mergedTraitDatas.Remove(result);
                return traitData;
            }
        }

        return traitData;
    }

    public List<string> GetMergeCardNames(SaveManager saveManager)
    {
        List<string> cardNames = new List<string>();
        if (saveManager != null)
        {
            foreach (int mergedCardStateId in mergedCardStateIDs)
            {
                CardState cardState = saveManager.GetMergedCardState(mergedCardStateId);
                if (cardState != null)
                {
                    string cardNameText = cardState.GetTitle();
                    for (int i = 0; i < cardState.GetVisibleUpgradeCount(true, false); i++)
                    {
                        cardNameText += "SpellMerge_UpgradeTooltipIcon".Localize();
                    }

                    cardNames.Add(cardNameText);
                }
            }
        }

        return cardNames;
    }

    public void GetMergeCardMasteryIds(SaveManager saveManager, List<string> mergedCardIDs)
    {
        if (saveManager != null)
        {
            foreach (int mergedCardStateId in mergedCardStateIDs)
            {
                CardState cardState = saveManager.GetMergedCardState(mergedCardStateId);
                if (cardState != null)
                {
                    mergedCardIDs.Add(cardState.GetMasteryCardDataID());
                }
            }
        }
    }

    private List<string> GetMergeCardDescriptions(SaveManager saveManager)
    {
        List<string> cardDescriptions = new List<string>();
        if (saveManager != null)
        {
            foreach (int mergedCardStateId in mergedCardStateIDs)
            {
                CardState cardState = saveManager.GetMergedCardState(mergedCardStateId);
                if (cardState != null)
                {
                    string cardDescriptionText;
                    cardState.GenerateCardBodyText(
                        out cardDescriptionText,
                        false,
                        "",
                        null,
                        null);

                    if (!string.IsNullOrEmpty(cardDescriptionText))
                    {
                        cardDescriptionText = cardDescriptionText
                            .Replace("upgradeHighlight", "b")
                            .Replace("tempUpgradeHighlight", "b");
                        cardDescriptions.Add(cardDescriptionText);
                    }
                }
            }
        }

        return cardDescriptions;
    }

    public List<string> GetMergeCardOverrideDescriptions(SaveManager saveManager)
    {
        List<string> cardDescriptions = new List<string>();

        if (saveManager != null)
        {
            foreach (int mergedCardStateId in mergedCardStateIDs)
            {
                CardState cardState = saveManager.GetMergedCardState(mergedCardStateId);
                if (cardState != null && cardState.GetOverrideDescriptionKey().HasTranslation())
                {
                    cardDescriptions.Add(cardState.GetOverrideDescriptionKey()
                        .Localize(new CardEffectLocalizationContext(cardState, null, cardState, null, null)));
                }
            }
        }

        return cardDescriptions;
    }

    public void GraftEquipment(int graftedCardStateId, SaveManager saveManager)
    {
        GraftedEquipmentCardState = saveManager.GetGraftedCardState(graftedCardStateId);
        graftedEquipmentCardStateId = graftedCardStateId;
    }

    public void ClearGraftedEquipment()
    {
        GraftedEquipmentCardState = null;
        graftedEquipmentCardStateId = -1;
    }

    public void BoxCardState(int boxedCardStateId, SaveManager saveManager)
    {
        BoxedCardStates.Add(saveManager.GetBoxedCardState(boxedCardStateId));
        boxedCardStateIds.Add(boxedCardStateId);
    }

    public void ClearBoxedEquipment()
    {
        BoxedCardStates.Clear();
        boxedCardStateIds.Clear();
    }

    public int GetPersistentHP() => persistentHP;

    public void SetPersistentHP(int hp) => persistentHP = hp;


    public enum StatType
    {
        Damage,
        HP,
        Cost,
        Heal,
        Size,
        XCost,
        EquipmentLimit,
        UpgradeSlotCount,
    }

    public static int GetUpgradedStatValue(int baseStat, StatType statType, params CardStateModifiers[] cardStateModifiers)
    {
        return GetUpgradedStatValue(baseStat, statType, true, cardStateModifiers);
    }

    public static int GetUpgradedStatValue(int baseStat, StatType statType, bool enforceFloor,
        params CardStateModifiers[] cardStateModifiers)
    {
        int floor = 0;
        if (!enforceFloor || !StatFloors.TryGetValue(statType, out floor))
        {
            floor = int.MinValue;
        }

        int ceiling;
        if (!StatCeilings.TryGetValue(statType, out ceiling))
        {
            ceiling = int.MaxValue;
        }

        int currentUpgradedValue = Mathf.Clamp(baseStat, floor, ceiling);
        if (cardStateModifiers != null)
        {
            foreach (CardStateModifiers mods in cardStateModifiers)
            {
                if (mods != null)
                {
                    List<int> modValues = null;
                    switch (statType)
                    {
                        case StatType.Cost:
                            modValues = mods.GetAdditionalCost();
                            break;
                        case StatType.XCost:
                            modValues = mods.GetAdditionalXCost();
                            break;
                        case StatType.Damage:
                            modValues = mods.GetAdditionalDamage();
                            break;
                        case StatType.HP:
                            modValues = mods.GetAdditionalHP();
                            break;
                        case StatType.Heal:
                            modValues = mods.GetAdditionalHeal();
                            break;
                        case StatType.Size:
                            modValues = mods.GetAdditionalSize();
                            break;
                        case StatType.EquipmentLimit:
                            modValues = mods.GetAdditionalEquipment();
                            break;
                        case StatType.UpgradeSlotCount:
                            modValues = mods.GetAdditionalUpgradeSlotCount();
                            break;
                    }

                    if (modValues != null)
                    {
                        foreach (int modValue in modValues)
                        {
                            if (Mathf.Abs(modValue) >= 99)
                            {
                                currentUpgradedValue = Mathf.Clamp(currentUpgradedValue + modValue, floor, ceiling);
                            }
                            else
                            {
                                currentUpgradedValue += modValue;
                            }
                        }
                    }
                }
            }
        }

        return Mathf.Clamp(currentUpgradedValue, floor, ceiling);
    }

    public List<int> GetAdditionalDamage() => GetStatValues(additionalDamage, upgrade => upgrade.GetAttackDamage());

    public List<int> GetAdditionalHP() => GetStatValues(additionalMaxHP, upgrade => upgrade.GetAdditionalHP());

    public List<int> GetAdditionalCost() => GetStatValues(additionalCost, upgrade => -upgrade.GetCostReduction());

    public List<int> GetAdditionalXCost() => GetStatValues(additionalXCost, upgrade => upgrade.GetXCostReduction());

    public List<int> GetAdditionalHeal() => GetStatValues(additionalHeal, upgrade => upgrade.GetAdditionalHeal());

    public List<int> GetAdditionalSize() => GetStatValues(additionalSize, upgrade => upgrade.GetAdditionalSize());

    public List<int> GetAdditionalEquipment() => GetStatValues(additionalEquipmentLimit, upgrade => upgrade.GetAdditionalEquipmentLimit());

    public List<int> GetAdditionalUpgradeSlotCount() => GetStatValues(additionalUpgradeSlotCount, upgrade => upgrade.GetAdditionalUpgradeSlotCount());

    private List<int> GetStatValues(int additionalStat, Func<CardUpgradeState, int> cardUpgradeStatGetter)
    {
        List<int> statValues = new List<int>(cardUpgrades.Count + 1);

        if (additionalStat != 0)
        {
            statValues.Add(additionalStat);
        }

        for (int i = 0; i < cardUpgrades.Count; i++)
        {
            CardUpgradeState cardUpgrade = cardUpgrades[i];
            int value = cardUpgradeStatGetter(cardUpgrade);
            if (value != 0)
            {
                statValues.Add(value);
            }
        }

        return statValues;
    }

    public bool HasFullCostReduction()
    {
        List<int> costEffects = GetAdditionalCost();

        foreach (int cost in costEffects)
        {
            if (Mathf.Abs(cost) >= 99)
            {
                return true;
            }
        }

        return false;
    }

    // tooltips for stat increase (value, description)
    public List<KeyValuePair<string, string>> GetAdditionalStatTooltips() => additionalStatTooltips;
    public void AddAdditionalStatTooltip(string title, string body) 
    {
        if (!title.IsNullOrEmpty() && !body.IsNullOrEmpty())
        {
            additionalStatTooltips.Add(new KeyValuePair<string, string>(title, body));
        }
    }

    public void RemoveAdditionalStatTooltip(string title, string body)
    {
        if (!title.IsNullOrEmpty() && !body.IsNullOrEmpty())
        {
            for (int i = 0; i < additionalStatTooltips.Count; i++)
            {
                if (additionalStatTooltips[i].Key == title && additionalStatTooltips[i].Value == body)
                {
                    additionalStatTooltips.RemoveAt(i);
                    break;
                }
            }
        }
    }

    public List<KeyValuePair<string, string>> GetMergeCardTooltips(SaveManager saveManager)
    {
        List<KeyValuePair<string, string>> tooltipDatas = new List<KeyValuePair<string, string>>();

        List<string> cardNames = GetMergeCardNames(saveManager);
        List<string> cardDescriptions = GetMergeCardDescriptions(saveManager);
        for (int i = 0; i < cardDescriptions.Count; i++)
        {
            string title = string.Format("SpellMerge_Effect".Localize(), (i + 1), cardNames[i]);
            tooltipDatas.Add(new KeyValuePair<string, string>(title, cardDescriptions[i]));
        }

        return tooltipDatas;
    }

    public void IncrementAdditionalDamage(int value) => IncrementStat(ref additionalDamage, value);

    public void IncrementAdditionalHP(int value) => IncrementStat(ref additionalMaxHP, value);

    public void IncrementAdditionalCost(int value) => IncrementStat(ref additionalCost, value);

    public void IncrementAdditionalXCost(int value) => IncrementStat(ref additionalXCost, value);

    public void IncrementAdditionalHeal(int value) => IncrementStat(ref additionalHeal, value);

    public void IncrementAdditionalSize(int value) => IncrementStat(ref additionalSize, value);

    public void IncrementAdditionalEquipment(int value) => IncrementStat(ref additionalEquipmentLimit, value);

    public void IncrementAdditionalUpgradeSlotCount(int value) => IncrementStat(ref additionalUpgradeSlotCount, value);

    private void IncrementStat(ref int stat, int value) =>
        stat += value;

    public bool HasModifiedDamage() => HasModifiedStat(GetAdditionalDamage());

    public bool HasModifiedHP() => HasModifiedStat(GetAdditionalHP());

    public bool HasModifiedCost() => HasModifiedStat(GetAdditionalCost());

    public bool HasModifiedHeal() => HasModifiedStat(GetAdditionalHeal());

    public bool HasModifiedSize() => HasModifiedStat(GetAdditionalSize());

    public bool HasModifiedEquipmentLimit() => HasModifiedStat(GetAdditionalEquipment());

    private bool HasModifiedStat(List<int> stats) => stats?.Count > 0;

    public bool HasStatusEffectUpgrade(string statusId)
    {
        foreach (CardUpgradeState upgrade in cardUpgrades)
        {
            if (upgrade.HasStatusEffect(statusId))
            {
                return true;
            }
        }

        return false;
    }

    public void CopyUpgradesTo(CardStateModifiers targetCardStateModifiers,
        AllGameData allGameData, List<string> ignoreUpgrades = null)
    {
        if (targetCardStateModifiers == null)
        {
            return;
        }

        CopyModifierValues(targetCardStateModifiers);
        CopyUpgrades(targetCardStateModifiers, allGameData, ignoreUpgrades);
    }

    public void AppendUpgradesTo(CardStateModifiers targetCardStateModifiers,
        AllGameData allGameData, List<string> ignoreUpgrades = null)
    {
        if (targetCardStateModifiers == null)
        {
            return;
        }

        AppendModifierValues(targetCardStateModifiers);
        CopyUpgrades(targetCardStateModifiers, allGameData, ignoreUpgrades);
    }

    private void CopyUpgrades(CardStateModifiers targetCardStateModifiers,
        AllGameData allGameData, List<string> ignoreUpgrades)
    {
        foreach (var upgrade in cardUpgrades)
        {
            string cardUpgradeDataId = upgrade.GetCardUpgradeDataId();
            if (ignoreUpgrades == null || !ignoreUpgrades.Contains(cardUpgradeDataId))
            {
                CardUpgradeData cardUpgradeData = allGameData.FindCardUpgradeData(cardUpgradeDataId);
                CardUpgradeState cardUpgrade = new CardUpgradeState();
                if (cardUpgradeData != null)
                {
                    cardUpgrade.Setup(cardUpgradeData, false, false);
                    cardUpgrade.CopyValues(upgrade);
                }
                else
                {
                    cardUpgrade.Setup(upgrade);
                }

                targetCardStateModifiers.AddUpgrade(cardUpgrade);
            }
        }

        foreach (CardTraitReplacements replacement in cardTraitReplacements)
        {
            targetCardStateModifiers.cardTraitReplacements.Add(new CardTraitReplacements
            {
                oldTrait = replacement.oldTrait,
                newTrait = replacement.newTrait
            });
        }

        foreach (var mergedCardStateID in mergedCardStateIDs)
        {
            targetCardStateModifiers.mergedCardStateIDs.Add(mergedCardStateID);
        }

        targetCardStateModifiers.graftedEquipmentCardStateId = graftedEquipmentCardStateId;
        targetCardStateModifiers.GraftedEquipmentCardState = GraftedEquipmentCardState;

        targetCardStateModifiers.boxedCardStateIds.AddRange(boxedCardStateIds);
        targetCardStateModifiers.BoxedCardStates.AddRange(BoxedCardStates);

        SetCombinedTraitsDirty();
    }

    private void CopyModifierValues(CardStateModifiers targetCardStateModifiers)
    {
        targetCardStateModifiers.additionalDamage = additionalDamage;
        targetCardStateModifiers.additionalMaxHP = additionalMaxHP;
        targetCardStateModifiers.additionalCost = additionalCost;
        targetCardStateModifiers.additionalXCost = additionalXCost;
        targetCardStateModifiers.additionalHeal = additionalHeal;
        targetCardStateModifiers.additionalSize = additionalSize;
        targetCardStateModifiers.additionalEquipmentLimit = additionalEquipmentLimit;
        targetCardStateModifiers.additionalUpgradeSlotCount = additionalUpgradeSlotCount;
        targetCardStateModifiers.additionalStatTooltips = additionalStatTooltips;
        targetCardStateModifiers.persistentHP = persistentHP;
    }

    private void AppendModifierValues(CardStateModifiers targetCardStateModifiers)
    {
        targetCardStateModifiers.additionalDamage += additionalDamage;
        targetCardStateModifiers.additionalMaxHP += additionalMaxHP;
        targetCardStateModifiers.additionalCost += additionalCost;
        targetCardStateModifiers.additionalXCost += additionalXCost;
        targetCardStateModifiers.additionalHeal += additionalHeal;
        targetCardStateModifiers.additionalSize += additionalSize;
        targetCardStateModifiers.additionalEquipmentLimit += additionalEquipmentLimit;
        targetCardStateModifiers.additionalUpgradeSlotCount += additionalUpgradeSlotCount;
        targetCardStateModifiers.additionalStatTooltips.AddRange(additionalStatTooltips);
        targetCardStateModifiers.persistentHP += persistentHP;
    }

    public void AddTraitReplacement(Type sourceTraitType, Type targetTraitType)
    {
        // skip duplicate replacements
        foreach (CardTraitReplacements replacement in cardTraitReplacements)
        {
            if (replacement.oldTrait == sourceTraitType.ToString() &&
                replacement.newTrait == targetTraitType.ToString())
            {
                return;
            }
        }

        cardTraitReplacements.Add(new CardTraitReplacements
        {
            oldTrait = sourceTraitType.ToString(),
            newTrait = targetTraitType.ToString(),
        });

        SetCombinedTraitsDirty();
    }

    public List<CardTraitReplacements> GetTraitReplacements() => cardTraitReplacements;

    void SetCombinedTraitsDirty()
    {
        CombinedTraitsDirtyCount++;
    }

    [System.Serializable]
    public struct CardTraitReplacements
    {
        public string oldTrait;
        public string newTrait;
    }
}
