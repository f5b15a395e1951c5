/*
 * Maps card pile kinds to localization keys and builds the tooltip shown for pile-scaling
 * modifiers. GetLocalizedTooltipText reads the combat, card and save managers from
 * AllGameManagers. While a combat is running, it appends the pile's localized name and its current
 * visible card count. Otherwise it returns only the generic tooltip text. GetVisibleCardCount
 * sends the three deck variants to the save data's visible deck count and every other pile to the
 * card manager.
 */
using System.Collections.Generic;
using System.Text;
using LansaLix;
using UnityEngine;

public static class CardPileHelper
{
  /// <summary>
  /// Filled once by the static constructor with seven piles; for any other CardPile value,
  /// TryGetLocKey returns false.
  /// </summary>
  private static Dictionary<CardPile, string> cardPileLocKeyTable;

  static CardPileHelper()
  {
    Dictionary<CardPile, string> locKeyTable =
      new Dictionary<CardPile, string>();
    // The three deck variants share one title key, so they read the same in tooltips.
    locKeyTable.Add(CardPile.DeckPile, "HudTooltip_Deck_Title");
    locKeyTable.Add(CardPile.DeckPileRandom, "HudTooltip_Deck_Title");
    locKeyTable.Add(CardPile.DeckPileTop, "HudTooltip_Deck_Title");
    locKeyTable.Add(CardPile.DiscardPile, "HudTooltip_DiscardPile_Title");
    locKeyTable.Add(CardPile.HandPile, "Hud_HandPileLavel");
    locKeyTable.Add(CardPile.ExhaustedPile, "HudTooltip_ExhaustedPile_Title");
    locKeyTable.Add(CardPile.EatenPile, "HudTooltip_EatenPile_Title");
    CardPileHelper.cardPileLocKeyTable =
      locKeyTable;
  }

  public static int GetVisibleCardCount(
    CardPile pileType,
    CardManager cardManager,
    SaveManager saveManager)
  {
    // Deck piles are counted through SaveManager rather than CardManager, so all three variants
    // report the same number.
    switch (pileType)
    {
      case CardPile.DeckPile:
        return saveManager.GetVisibleDeckCount();
      case CardPile.DeckPileTop:
        return saveManager.GetVisibleDeckCount();
      case CardPile.DeckPileRandom:
        return saveManager.GetVisibleDeckCount();
      default:
        return cardManager.GetCardCount(pileType);
    }
  }

  /// <summary>
  /// Sum of the pile-count modifiers of the card's traits of type T; 0 without a card.
  /// </summary>
  public static int GetCardTraitModifierPerPileFromCardState<T>(
    CardState cardState,
    CardManager cardManager,
    SaveManager saveManager)
    where T : ICardTraitModifierPerPile
  {
    int modifier = 0;
    if (cardState != null)
    {
      foreach (CardTraitState cardTraitState in cardState.GetTraitStates())
      {
        // Only traits that implement T contribute; for example, two such traits returning 2 and 3
        // give a modifier of 5.
        if (cardTraitState is T perPile)
        {
          modifier += perPile.GetPileCountModifier(cardManager, saveManager);
        }
      }
    }
    return modifier;
  }

  public static bool TryGetLocKey(CardPile pileType, out string locId)
  {
    return CardPileHelper.cardPileLocKeyTable.TryGetValue(pileType, out locId);
  }

  public static string GetLocalizedTooltipTitle()
  {
    return LocalizationExtensions.Localize("ScalingModifierPerPile_TooltipTitle");
  }

  public static string GetLocalizedTooltipText(
    CardPile pileType,
    bool appendPileCountText = true)
  {
    if (AllGameManagers.Instance != null & appendPileCountText)
    {
      CombatManager combatManager = AllGameManagers.Instance.GetCombatManager();
      if (combatManager != null && combatManager.GetIsRunningCombat())
      {
        CardManager cardManager = AllGameManagers.Instance.GetCardManager();
        string locId;
        // A pile without a loc key falls through to the plain text at the end, with no count
        // appended.
        if (cardManager != null && CardPileHelper.TryGetLocKey(pileType, out locId))
        {
          SaveManager saveManager = AllGameManagers.Instance.GetSaveManager();
          using (GenericPools.GetStringBuilder(out StringBuilder sb))
          {
            sb.Append(LocalizationExtensions.Localize("ScalingModifierPerPile_TooltipText"));
            sb.Append("<br><b>");
            sb.Append(LocalizationExtensions.Localize(locId));
            sb.Append("</b>");
            // The count goes through its own localized format string and is appended right after
            // the bold pile name.
            int visibleCardCount = CardPileHelper.GetVisibleCardCount(pileType, cardManager, saveManager);
            sb.Append(LocalizationExtensions.Localize("ScalingModifierPerPile_Count_Format", new LocalizedIntegers(visibleCardCount)));
            return sb.ToString();
          }
        }
      }
    }
    return LocalizationExtensions.Localize("ScalingModifierPerPile_TooltipText");
  }
}
