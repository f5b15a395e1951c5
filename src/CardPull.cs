/*
 * Editor asset describing one card draw for a run. It gathers candidate cards for the configured
 * class types and rarity, picks one at random with the SetupRun stream, and adds it to the
 * caller's list numCopies times. Candidates come from one of four sources, in priority order: a
 * champion starter card when no pool is set, a relic that overrides the class types, a specific
 * relic that opens all classes, or the class flags as configured.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

[CreateAssetMenu(fileName = "CardPull", menuName = "Hades/CardPull", order = 2003)]
public sealed class CardPull : ScriptableObject
{
  [SerializeField]
  private CardPool cardPool;
  [SerializeField]
  [Tooltip("Whether a card of a specific rarity should be acquired from this pull.")]
  private bool hasRarityCondition;
  [SerializeField]
  private CollectableRarity cardRarity;
  [SerializeField]
  [EnumFlag]
  private RunState.ClassType classType = RunState.ClassType.MainClass;
  [SerializeField]
  private uint numCopies = 1;
  [Tooltip("If enabled, will show resulting card at starting screen with this covenant enabled.")]
  [SerializeField]
  private bool showcaseAtRunStart;

  public bool ShowcaseAtRunStart => this.showcaseAtRunStart;

  public void CollectCards(
    List<CardData> collectedCards,
    SaveManager saveManager,
    RelicManager relicManager)
  {
    using (GenericPools.GetList(out List<CardData> candidateCards))
    {
      // Without a pool, only Starter rarity yields anything, and then a single champion starter
      // card, with the main one taking precedence over the sub one.
      if (this.cardPool == null)
      {
        if (this.cardRarity != CollectableRarity.Starter)
          return;
        if (this.classType.HasFlag(RunState.ClassType.MainClass))
          candidateCards.AddIfNotNull<CardData>(saveManager.GetMainChampionData()?.starterCardData);
        else if (this.classType.HasFlag(RunState.ClassType.SubClass))
          candidateCards.AddIfNotNull<CardData>(saveManager.GetSubChampionData()?.starterCardData);
      }
      else if (relicManager.TryGetOverrideDraftClassTypeRelic(out IOverrideDraftClassTypeRelicEffect overrideEffect))
      {
        // The relic's effect maps the configured flags to new ones before the same per-flag
        // gathering used in the default branch.
        RunState.ClassType overriddenClassType = overrideEffect.ApplyClassTypeOverride(this.classType);
        // Main and sub class cards are limited to that class's level in the run; rarity is tested
        // only when hasRarityCondition is set, with no ceiling.
        if (overriddenClassType.HasFlag(RunState.ClassType.MainClass))
          candidateCards.AddRange(CardPoolHelper.GetCardsForClass(this.cardPool, saveManager.GetMainClass(), saveManager.GetMainClassLevelInRun(), this.cardRarity, new CollectableRarity?(), saveManager, testRarityCondition: this.hasRarityCondition));
        if (overriddenClassType.HasFlag(RunState.ClassType.SubClass))
          candidateCards.AddRange(CardPoolHelper.GetCardsForClass(this.cardPool, saveManager.GetSubClass(), saveManager.GetSubClassLevelInRun(), this.cardRarity, new CollectableRarity?(), saveManager, testRarityCondition: this.hasRarityCondition));
        if (overriddenClassType.HasFlag(RunState.ClassType.NonClass))
          candidateCards.AddRange(CardPoolHelper.GetCardsForClass(this.cardPool, null, this.cardRarity, new CollectableRarity?(), saveManager, testRarityCondition: this.hasRarityCondition));
      }
      else if (relicManager.HasRelicState("9fadc5fd-a4c5-423b-a8c5-8b1e333dc61d"))
      {
        // Holding the relic with this ID draws from every class, still capped by each class's
        // level in the run.
        candidateCards.AddRange(CardPoolHelper.GetCardsForAnyOrAllClasses(this.cardPool, this.cardRarity, new CollectableRarity?(), saveManager, testRarityCondition: this.hasRarityCondition));
      }
      else
      {
        if (this.classType.HasFlag(RunState.ClassType.MainClass))
          candidateCards.AddRange(CardPoolHelper.GetCardsForClass(this.cardPool, saveManager.GetMainClass(), saveManager.GetMainClassLevelInRun(), this.cardRarity, new CollectableRarity?(), saveManager, testRarityCondition: this.hasRarityCondition));
        if (this.classType.HasFlag(RunState.ClassType.SubClass))
          candidateCards.AddRange(CardPoolHelper.GetCardsForClass(this.cardPool, saveManager.GetSubClass(), saveManager.GetSubClassLevelInRun(), this.cardRarity, new CollectableRarity?(), saveManager, testRarityCondition: this.hasRarityCondition));
        if (this.classType.HasFlag(RunState.ClassType.NonClass))
          candidateCards.AddRange(CardPoolHelper.GetCardsForClass(this.cardPool, null, this.cardRarity, new CollectableRarity?(), saveManager, testRarityCondition: this.hasRarityCondition));
      }
      if (candidateCards.Count == 0)
      {
        // An empty candidate list leaves collectedCards unchanged.
        Log.Warning(LogGroups.Gameplay, "Card pull failed at providing cards, no cards collected for pull - '" + this.name + "'");
      }
      else
      {
        // One card is chosen once and repeated, so three copies give three entries of the same
        // card; a numCopies of 0 adds nothing.
        CardData pickedCard = candidateCards[RandomManager.Range(0, candidateCards.Count, RngId.SetupRun)];
        for (uint index = 0; index < this.numCopies; ++index)
          collectedCards.Add(pickedCard);
      }
    }
  }
}
