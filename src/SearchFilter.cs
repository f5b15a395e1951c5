/*
 * Holds the free-text search and the option filters for class, card type, rarity, covenant rank
 * and difficulty tier. SearchFilter matches its text as a literal, case-insensitive substring. For
 * cards it checks the title, type text and description, plus the abilities of a summoned unit or a
 * train room attachment; for characters it checks only the name. ClassFilter, TypeFilter and
 * RarityFilter map OptionIndex onto fixed or loaded lists to test cards. CovenantRankFilter and
 * DifficultyTierFilter match no cards or characters and only report the chosen index.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using LansaLix;
using UnityEngine;

public sealed class SearchFilter : Filter
{
    public override bool AppliesToUndiscoveredCards => false;

    public string SearchString { get; set; } = string.Empty;

    public override bool FilterCardState(CardState card, SaveManager saveManager)
    {
        // A blank search matches no card, whereas FilterCharacterData treats a blank search as
        // matching every character.
        if (string.IsNullOrWhiteSpace(SearchString)) {
            return false;
        }

        // Escaping makes the text match literally, so characters such as "+" or "(" are plain
        // characters. The pattern is rebuilt for each card tested.
        var search = new Regex(Regex.Escape(SearchString), RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        // Search title
        if (search.IsMatch(card.GetTitle())) {
            return true;
        }

        // Search Type
        card.GetCardTypeCardText(out string typeCardText);
        if (search.IsMatch(typeCardText)) {
            return true;
        }

        // Search description
        string description = card.GetCardText((CardStatistics)null);
        if (search.IsMatch(description)) {
            return true;
        }

        // Search spell summon abilities.
        CharacterData summonCharacterData;
        CardData summonAbilityCardData;
        bool summonMatch;
        // Spawner cards are also found through their unit's initial ability, so searching for an
        // ability's name finds the card that summons the unit.
        if (card.IsSpawnerCard())
        {
            summonCharacterData = card.GetSpawnCharacterData();
            if (summonCharacterData != null)
            {
                summonAbilityCardData = CharacterState.GetInitialUnitAbility(summonCharacterData, card, out summonMatch);
                if (SearchAbilityCardData(search, summonAbilityCardData))
                {
                    return true;
                }
            }
        }

        // Search train room attachment properties.
        if (card.GetCardType() == CardType.TrainRoomAttachment)
        {
            // Only effects that attach a train room attachment are checked, and each one's room
            // ability is searched the same way as a unit ability.
            foreach (CardEffectState cardEffectState in card.GetEffectStates())
            {
                if (cardEffectState.GetCardEffect() is CardEffectAttachTrainRoomAttachment)
                {
                    CardUpgradeData attachment = cardEffectState.GetParamCardUpgradeData();
                    if (attachment != null)
                    {
                        CardData attachmentAbilityCard = attachment.GetRoomAbilityUpgrade();
                        if (SearchAbilityCardData(search, attachmentAbilityCard))
                            return true;
                    }
                }
            }
        }

        return false;
    }

    private static bool SearchAbilityCardData(Regex search, CardData abilityCard)
    {
        // A null ability matches nothing. The checks run in order (name, then override
        // description, then the text of each trait) and return on the first hit.
        if (abilityCard != null)
        {
            if (search.IsMatch(abilityCard.GetName()))
            {
                return true;
            }

            string cardText = abilityCard.GetOverrideDescriptionKey();
            // Keys without a translation are skipped, so raw key text is never matched.
            if (cardText.HasTranslation() && search.IsMatch(cardText.Localize()))
            {
                return true;
            }
            
            foreach (CardTraitData cardTraitData in abilityCard.GetTraits())
            {
                string traitCardText = CardTraitData.GetTraitCardTextLocalizationKey(cardTraitData.GetTraitStateName());
                if (traitCardText.HasTranslation() && search.IsMatch(traitCardText.Localize()))
                {
                    return true;
                }
            }
        }

        return false;
    }

    public override bool FilterCharacterData(CharacterData character, bool isDiscovered, SaveManager saveManager)
    {
        if (string.IsNullOrWhiteSpace(SearchString)) {
            return true;
        }
        // Undiscovered characters never match a non-blank search, so their names cannot be found
        // before discovery.
        if (!isDiscovered) {
            return false;
        }

        // Search title
        var regex = new Regex(Regex.Escape(SearchString), RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        // Only the character's name is searched, unlike the several card fields above.
        return regex.IsMatch(character.GetName());
    }

    public override string ToString()
    {
        return "Search: " + SearchString;
    }
}

public sealed class ClassFilter : OptionsFilter
{
    public override bool AppliesToUndiscoveredCards => true;

    /// <summary>
    /// Option 0 is initialOption and matches cards with no linked class; option n maps to classes[n
    /// - 1].
    /// </summary>
    private const int InitialOffset = 1;

    private OptionDisplay initialOption;
    
    public ClassFilter(AllGameData allGameData, SaveManager saveManager)
    {
        var allClasses = allGameData.GetBalanceData().GetClassDatas();
        var availableClasses = GetAvailableClasses(allClasses, saveManager);
        SetClasses(availableClasses);
        
        Color color = new Color(198 / 255f, 198 / 255f, 198 / 255f);
        Color darkColor = new Color(79 / 255f, 99 / 255f, 97 / 255f);
        // Built without a label or sprite, so FilterOptionButton treats it as icon-only and shows
        // the localized "NonClass" text only as its tooltip.
        initialOption = new OptionDisplay {
            color = color,
            darkColor = darkColor,
            tooltipContent = "NonClass".Localize(),
        };
    }

    public ClassFilter(IReadOnlyList<ClassData> classes, OptionDisplay initialOption, SaveManager saveManager)
    {
        var availableClasses = GetAvailableClasses(classes, saveManager);
        SetClasses(availableClasses);
        
        this.initialOption = initialOption;
    }

    private IReadOnlyList<ClassData> GetAvailableClasses(IReadOnlyList<ClassData> allClasses, SaveManager saveManager)
    {
        var availableClasses = new List<ClassData>();
        // Non-crew classes are always kept; crew classes are kept only when the crew feature is
        // unlocked in the metagame save.
        foreach (var classData in allClasses) {
            if (!classData.IsCrew()) {
                availableClasses.Add(classData);
            }
            if (saveManager.GetMetagameSave().IsFeatureUnlocked(MetagameSaveData.UnlockedFeature.Crew) && classData.IsCrew()) {
                availableClasses.Add(classData);
            }
        }

        return availableClasses;
    }

    private void SetClasses(IReadOnlyList<ClassData> classes)
    {
        // A class is kept if it needs no DLC, needs the Railforged DLC, or needs a DLC that is
        // installed. Railforged classes stay in the list even when that DLC is not installed, and
        // GetOptions marks them as locked.
        this.classes = classes.Where(cd => cd.GetRequiredDlc() == DLC.None || cd.GetRequiredDlc() == DLC.Railforged || AppManager.PlatformServices.IsDlcInstalled(cd.GetRequiredDlc())).ToList();
    }
    
    /// <summary>
    /// Field initializers run before constructor bodies, so SetClasses replaces this empty list
    /// rather than the other way round.
    /// </summary>
    private List<ClassData> classes = new();

    public void SetClass(ClassData classData)
    {
        // IndexOf returns -1 for a class not in the list, which gives OptionIndex 0 and so selects
        // the initial option.
        OptionIndex = classes.IndexOf(classData) + InitialOffset;
    }

    public ClassData GetSelectedClass()
    {
        return GetCurrentValue(classes, InitialOffset);
    }

    public override bool FilterCardState(CardState card, SaveManager saveManager)
    {
        if (OptionIndex == 0) {
            return card.GetLinkedClassID().IsNullOrEmpty();
        }
        var classData = GetCurrentValue(classes, InitialOffset);
        // An out-of-range index gives a null class, which is then compared against an empty ID.
        return card.GetLinkedClassID() == (classData != null ? classData.GetID() : string.Empty);
    }

    public override bool FilterCharacterData(CharacterData character, bool isDiscovered, SaveManager saveManager)
    {
        return false;
    }

    public override List<OptionDisplay> GetOptions()
    {
        var options = new List<OptionDisplay> {
            initialOption
        };
        foreach (var classData in classes) {
            // A Railforged class without the DLC still appears, but it carries the lock flag and
            // the localized lock message as its tooltip body. FilterOptionButton shows that body
            // only for locked options.
            bool isLockedWithoutRailforgedDlc = classData.GetRequiredDlc() == DLC.Railforged && !AppManager.PlatformServices.IsDlcInstalled(classData.GetRequiredDlc());
            var lockedWithoutRailforgedDlcText = string.Empty;
            if(isLockedWithoutRailforgedDlc) {
                lockedWithoutRailforgedDlcText = "ScreenMainMenu_RailforgedDLCLocked".Localize();
            }
            // Arguments are passed by position: the class title becomes tooltipContent, the lock
            // text becomes tooltipBody, and value stays 0.
            options.Add(new OptionDisplay(
                classData.GetIconSilhouette(), 
                classData.GetUIColor(), 
                classData.GetUIColorDark(), 
                classData.GetTitle(), 
                lockedWithoutRailforgedDlcText,
                isLockedWithoutDlc: isLockedWithoutRailforgedDlc
                ));
        }
        return options;
	}

    public override string ToString()
    {
        var classData = GetCurrentValue(classes, InitialOffset);
        return "Class: " + (classData != null ? classData.GetTitle() : "clanless");
    }
}

public sealed class TypeFilter : OptionsFilter
{
    public override bool AppliesToUndiscoveredCards => true;

    private const int InitialOffset = 1;

    private readonly List<CardType> cardTypes = new() {
        CardType.Monster,
        CardType.Spell,
        CardType.Equipment,
        CardType.TrainRoomAttachment,
        CardType.Blight,
        CardType.Junk,
    };

    public override bool FilterCardState(CardState card, SaveManager saveManager)
    {
        // Option 0 is "All" and passes every card; options 1 to 6 map to the six types in order.
        if (OptionIndex == 0) {
            return true;
        }

        return card.GetCardType() == GetCurrentValue(cardTypes, InitialOffset);
    }

    public override bool FilterCharacterData(CharacterData character, bool isDiscovered, SaveManager saveManager)
    {
        return false;
    }

    public override List<OptionDisplay> GetOptions()
    {
        var options = new List<OptionDisplay> {
            new(label: "Compendium_Filter_CardType_All".Localize())
        };
        foreach (var type in cardTypes) {
            options.Add(new OptionDisplay(label: $"Compendium_Filter_CardType_{type}".Localize()));
        }
        return options;
	}

    public override string ToString()
    {
        return $"Type: {GetCurrentValue(cardTypes, InitialOffset)}";
    }
}

public sealed class RarityFilter : OptionsFilter
{
    public override bool AppliesToUndiscoveredCards => true;

    private readonly List<CollectableRarity> cardRarities = new() {
        CollectableRarity.Champion,
        CollectableRarity.Common,
        CollectableRarity.Uncommon,
        CollectableRarity.Rare,
    };

    public override bool FilterCardState(CardState card, SaveManager saveManager)
    {
        // There is no leading "any" option here, so option 0 is Champion and the offset is 0.
        return card.GetRarityType() == GetCurrentValue(cardRarities);
    }

    public override bool FilterCharacterData(CharacterData character, bool isDiscovered, SaveManager saveManager)
    {
        return false;
    }

    public override List<OptionDisplay> GetOptions()
    {
        var options = new List<OptionDisplay>();
        foreach (var rarity in cardRarities) {
            // Champion gets an empty label, so its button is icon-only. The other rarities pass a
            // label key, and the localized rarity name becomes the tooltip content.
            options.Add(new OptionDisplay(rarity == CollectableRarity.Champion ? string.Empty : $"Filter_CardRarity_{rarity}", $"CardRarity_{rarity}".Localize()));
        }
        return options;
	}

    public override string ToString()
    {
        return $"Rarity: {GetCurrentValue(cardRarities)}";
    }
}

public sealed class CovenantRankFilter : OptionsFilter {
    public override bool AppliesToUndiscoveredCards => true;

    public override bool FilterCardState(CardState card, SaveManager saveManager)
    {
        // Not card filterable (player data instead).
        return false;
    }

    public override bool FilterCharacterData(CharacterData character, bool isDiscovered, SaveManager saveManager)
    {
        // Not character filterable (player data instead).
        return false;
    }

    public override List<OptionDisplay> GetOptions()
    {
        var options = new List<OptionDisplay> {
            new("ScreenRunSetup_NoCovenantTitle".Localize())
        };
        // Eleven options: a "no covenant" entry followed by levels 1 to 10. This makes OptionIndex
        // equal the covenant level, with 0 meaning none.
        for (int ii = 0; ii < 10; ii++)
        {
            options.Add(new(string.Format("ScreenGameOver_ChallengeCovenantLevelFormat".Localize(), ii + 1)));
        }
        return options;
    }

    public int GetSelectedIndex()
    {
        return OptionIndex;
    }
}

public sealed class DifficultyTierFilter : OptionsFilter {
    public override bool AppliesToUndiscoveredCards => true;

    public override bool FilterCardState(CardState card, SaveManager saveManager)
    {
        // Not card filterable (player data instead).
        return false;
    }

    public override bool FilterCharacterData(CharacterData character, bool isDiscovered, SaveManager saveManager)
    {
        // Not character filterable (player data instead).
        return false;
    }

    public override List<OptionDisplay> GetOptions()
    {
        var options = new List<OptionDisplay>();
        // The three tiers' keys are numbered from 1, so OptionIndex 0, as returned by
        // GetSelectedIndex, stands for tier 1.
        for (int ii = 1; ii <= 3; ii++)
        {
            options.Add(new(string.Format("ScreenSoulSaviorRunSetup_Difficulty{0}", ii).Localize()));
        }
        return options;
    }

    public int GetSelectedIndex()
    {
        return OptionIndex;
    }
}
