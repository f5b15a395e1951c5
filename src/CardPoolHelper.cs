/*
 * Builds card lists for class-based drafts, level-up unlocks, asset loading and character
 * listings. The base GetCardsForClass walks the pool in order and keeps cards linked to the
 * requested class (null meaning class-less cards) that pass a RarityCondition. It then drops cards
 * whose required DLC is off for the current run. The level-aware overloads build on it, trimming
 * cards whose unlock level is above the relevant class level.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;

public static class CardPoolHelper
{
  /// <summary>
  /// Default condition: passes only an exact match with the floor and ignores the ceiling, so a
  /// floor of X keeps only cards of rarity X.
  /// </summary>
  private static CardPoolHelper.RarityCondition EqualRarity = (paramRarity, _, cardRarity) => paramRarity == cardRarity;

  public static List<CardData> GetCardsForAnyOrAllClasses(
    CardPool cardPool,
    CollectableRarity rarityFloor,
    CollectableRarity? rarityCeiling,
    SaveManager saveManager,
    CardPoolHelper.RarityCondition rarityCondition = null,
    bool testRarityCondition = true)
  {
    // Snapshot of each class's level in the current run, keyed by class ID, used to trim cards
    // below.
    using (GenericPools.GetDictionary(out Dictionary<string, int> classDataIdToLevelInRunMap))
    {
      foreach (ClassData classData in (IEnumerable<ClassData>) saveManager.GetBalanceData().GetClassDatas())
      {
        string id = classData.GetID();
        classDataIdToLevelInRunMap[id] = saveManager.GetClassLevelInRun(id);
      }
      // allowCardsOfAnyClass ignores the null classData and gathers every pool card that passes
      // the rarity and DLC checks.
      List<CardData> cardsForClass = CardPoolHelper.GetCardsForClass(cardPool, null, rarityFloor, rarityCeiling, saveManager, rarityCondition, testRarityCondition, true);
      // Class-less cards always stay; a linked card with unlock level 4 is removed while its class
      // is at level 3 in the run.
      cardsForClass.RemoveAll(card => card.GetLinkedClass() != null && card.GetUnlockLevel() > classDataIdToLevelInRunMap[card.GetLinkedClassID()]);
      return cardsForClass;
    }
  }

  public static List<CardData> GetCardsForClass(
    CardPool cardPool,
    ClassData classData,
    int classLevel,
    CollectableRarity rarityFloor,
    CollectableRarity? rarityCeiling,
    SaveManager saveManager,
    CardPoolHelper.RarityCondition rarityCondition = null,
    bool testRarityCondition = true)
  {
    Log.Assert(classData != null);
    List<CardData> cardsForClass = CardPoolHelper.GetCardsForClass(cardPool, classData, rarityFloor, rarityCeiling, saveManager, rarityCondition, testRarityCondition);
    // Keeps cards whose unlock level is at most classLevel, so classLevel 2 keeps an unlock level
    // of 2 and drops 3.
    cardsForClass.RemoveAll(card => card.GetUnlockLevel() > classLevel);
    return cardsForClass;
  }

  public static List<CardData> GetCardsForClass(
    CardPool cardPool,
    ClassData classData,
    CollectableRarity rarityFloor,
    CollectableRarity? rarityCeiling,
    SaveManager saveManager,
    CardPoolHelper.RarityCondition rarityCondition = null,
    bool testRarityCondition = true,
    bool allowCardsOfAnyClass = false)
  {
    Log.Assert(cardPool != null);
    rarityCondition = rarityCondition ?? CardPoolHelper.EqualRarity;
    List<CardData> cardsForClass = new List<CardData>();
    for (int index = 0; index < cardPool.GetNumCards(); ++index)
    {
      CardData cardAtIndex = cardPool.GetCardAtIndex(index);
      if (allowCardsOfAnyClass || cardAtIndex.GetLinkedClass() == classData)
      {
        // With testRarityCondition false, every class match is kept regardless of rarity.
        if (!testRarityCondition || rarityCondition(rarityFloor, rarityCeiling, cardAtIndex.GetRarity()))
          cardsForClass.Add(cardAtIndex);
      }
    }
    cardsForClass.RemoveAll(card => !CardPoolHelper.CheckCardForDLC(card, saveManager));
    return cardsForClass;
  }

  public static List<CardData> GetCardsUnlockedByClassLevelUp(
    CardPoolHelper.CardUnlockParameters cardUnlockParameters)
  {
    int nextLevel = cardUnlockParameters.nextLevel;
    int prevLevel = cardUnlockParameters.prevLevel;
    List<CardData> cardsUnlockedByClassLevelUp = new List<CardData>();
    // An unchanged or lowered level unlocks nothing.
    if (nextLevel <= prevLevel)
      return cardsUnlockedByClassLevelUp;
    foreach (CardData card in (IEnumerable<CardData>) cardUnlockParameters.allCards)
    {
      // The unlock range is (prevLevel, nextLevel]: going from 2 to 4 picks cards unlocking at 3
      // or 4 but not 2; archived and null entries are skipped.
      if (card != null && card.GetLinkedClass() == cardUnlockParameters.classData && !card.IsArchived && prevLevel < card.GetUnlockLevel() && nextLevel >= card.GetUnlockLevel())
        cardsUnlockedByClassLevelUp.Add(card);
    }
    if (!cardUnlockParameters.bypassDlcCheck)
      cardsUnlockedByClassLevelUp.RemoveAll(card => !CardPoolHelper.CheckCardForDLC(card, cardUnlockParameters.saveManager));
    return cardsUnlockedByClassLevelUp;
  }

  public static List<CardData> GetCardsToLoadForClass(
    CardPool cardPool,
    ClassData mainClass,
    ClassData subClass,
    SaveManager saveManager)
  {
    Log.Assert(cardPool != null);
    Log.Assert(mainClass != null);
    // 40 is only an initial capacity; the list grows as needed.
    List<CardData> cardsToLoad = new List<CardData>(40);
    try
    {
      if (mainClass != null)
      {
        // Champion and starter cards come from the class data itself and are added ahead of the
        // pool cards.
        cardsToLoad.AddRange(mainClass.GetAllChampionCards());
        cardsToLoad.AddRange(mainClass.GetAllStarterCards());
      }
      if (subClass != null)
        cardsToLoad.AddRange(subClass.GetAllStarterCards());
      for (int index = 0; index < cardPool.GetNumCards(); ++index)
      {
        CardData cardAtIndex = cardPool.GetCardAtIndex(index);
        ClassData linkedClass = cardAtIndex.GetLinkedClass();
        // Class-less pool cards load for every class pairing; class-linked ones load only for the
        // main or sub class.
        if (linkedClass == null || linkedClass == mainClass || linkedClass == subClass)
          cardsToLoad.Add(cardAtIndex);
      }
      cardsToLoad.RemoveAll(card => !CardPoolHelper.CheckCardForDLC(card, saveManager));
    }
    catch (Exception ex)
    {
      // On failure only the message is logged, and the list as filled so far is returned, possibly
      // before the DLC filter ran.
      Log.Error(LogGroups.Engine, ex.Message);
    }
    return cardsToLoad;
  }

  public static List<CharacterData> GetAllCharactersForClass(
    List<CardData> allCards,
    ClassData classData,
    SaveManager saveManager,
    bool excludeChampion = false,
    bool excludeCardWithoutPrefabs = false,
    Func<CardData, bool> validator = null)
  {
    List<CharacterData> charactersForClass = new List<CharacterData>();
    foreach (CardData card in allCards)
    {
      // Only non-archived Monster cards of this class that pass the optional validator are
      // considered.
      if (card.GetLinkedClass() == classData && card.GetCardType() == CardType.Monster && !card.IsArchived && (validator == null || validator(card)))
      {
        CharacterData spawnCharacterData = card.GetSpawnCharacterData();
        // The champion and prefab checks apply only when their flags are set, while a spawn
        // character and DLC availability are always required.
        if (spawnCharacterData != null && (!excludeChampion || !spawnCharacterData.IsChampion()) && (!excludeCardWithoutPrefabs || spawnCharacterData.HasCharacterPrefabVariant()) && CardPoolHelper.CheckCardForDLC(card, saveManager))
          charactersForClass.Add(spawnCharacterData);
      }
    }
    return charactersForClass;
  }

  private static bool CheckCardForDLC(CardData cardData, SaveManager saveManager)
  {
    // A null card counts as unavailable.
    return cardData != null && saveManager.IsDlcEnabledForCurrentRun(cardData.GetRequiredDLC());
  }

  public delegate bool RarityCondition(
    CollectableRarity rarityFloor,
    CollectableRarity? rarityCeiling,
    CollectableRarity cardRarity);

  /// <summary>
  /// Inputs for GetCardsUnlockedByClassLevelUp; saveManager is read only when bypassDlcCheck is
  /// false.
  /// </summary>
  public sealed class CardUnlockParameters
  {
    public SaveManager saveManager;
    public IReadOnlyList<CardData> allCards;
    public ClassData classData;
    public int prevLevel;
    public int nextLevel;
    public bool bypassDlcCheck;
  }
}
