/*
 * Defines option-based filters. OptionsFilter holds the selected OptionIndex and lists its choices
 * as OptionDisplay entries. Each subclass maps that index onto its own list through
 * GetCurrentValue to test cards. The UI shows the entries from GetOptions and writes OptionIndex
 * back, so each entry's position in GetOptions must line up with the lookup in the filter.
 * Subclasses whose first option means "any" pass an offset of 1, so option 0 maps to nothing.
 * BucketFilter reports its choice through GetSelectedValue rather than through card tests.
 */
using System.Collections.Generic;
using UnityEngine;

public abstract class OptionsFilter : Filter
{
    public struct OptionDisplay {
        public string label;
        public Sprite sprite;
        public string tooltipContent;
        public string tooltipBody;
        public int value;
        public bool trueFinalBossFilter;
        public Color color;
        public Color darkColor;
        public bool isLockedWithoutDlc;

        /// <summary>
        /// Text options get fixed highlight and base colors; only the sprite constructor lets the
        /// caller choose them. The sprite and trueFinalBossFilter are left unset here.
        /// </summary>
        public OptionDisplay(string label, string tooltipContent = "", string tooltipBody = "", int value = 0, bool isLockedWithoutDlc = false)
        {
            this.label = label;
            sprite = null;
            this.tooltipContent = tooltipContent;
            this.tooltipBody = tooltipBody;
            this.value = value;
            color = new Color(238 / 255f, 210 / 255f, 52 / 255f, 1);
            darkColor = new Color(70 / 255f, 37 / 255f, 25 / 255f, 1);
            trueFinalBossFilter = false;
            this.isLockedWithoutDlc = isLockedWithoutDlc;
        }

        public OptionDisplay(Sprite sprite, Color color, Color darkColor, string tooltipContent = "", string tooltipBody = "", int value = 0, bool isLockedWithoutDlc = false)
        {
            this.label = string.Empty;
            this.sprite = sprite;
            this.tooltipContent = tooltipContent;
            this.tooltipBody = tooltipBody;
            this.value = value;
            this.color = color;
            this.darkColor = darkColor;
            trueFinalBossFilter = false;
            this.isLockedWithoutDlc = isLockedWithoutDlc;
        }
    }

    public int OptionIndex { get; set; } = 0;

    public abstract List<OptionDisplay> GetOptions();

    /// <summary>
    /// The offset maps option positions onto list positions. With offset 1, OptionIndex 1 reads
    /// options[0], while OptionIndex 0 gives -1, which fails the range check and returns
    /// default(T). Any out-of-range index returns the default instead of throwing.
    /// </summary>
    protected T GetCurrentValue<T>(List<T> options, int offset = 0)
    {
        int index = OptionIndex - offset;
        if (!index.INRANGE(0, options.Count - 1)) {
            return default;
        }

        return options[index];
    }
}

public sealed class BucketFilter : OptionsFilter
{
    private readonly List<Bucket> values = new();

    private struct Bucket {
        public int minValue;
        public int maxValue;
        public bool forTrueFinalBossStreak;
    }

    /// <summary>
    /// Each entry's integer is a bucket's lower bound, and its bool is copied into the bucket. The
    /// upper bound is one below the next entry's lower bound; for the last entry, or when the next
    /// entry repeats the same bound, it equals the entry's own bound. For example,
    /// (0,false),(5,false),(10,true) give the buckets 0–4, 5–9 and 10–10.
    /// </summary>
    public BucketFilter(List<(int,bool)> minValues)
    {
        for (int ii = 0; ii < minValues.Count; ii++)
        {
            values.Add(new Bucket() {
                minValue = minValues[ii].Item1,
                maxValue = minValues.HasIndex(ii + 1) && minValues[ii + 1].Item1 != minValues[ii].Item1
                    ? minValues[ii + 1].Item1 - 1 
                    : minValues[ii].Item1,
                forTrueFinalBossStreak = minValues[ii].Item2 });
        }
    }

    public override bool AppliesToUndiscoveredCards => false;

    public override bool FilterCardState(CardState card, SaveManager saveManager)
    {
        // Not a card filtering mechanic (different parameters).
        return false;
    }

    public override bool FilterCharacterData(CharacterData character, bool isDiscovered, SaveManager saveManager)
    {
        return false;
    }

    public override List<OptionDisplay> GetOptions()
    {
        var options = new List<OptionDisplay>();
        for (int ii = 0; ii < values.Count; ii++)
        {
            var optionDisplay = new OptionDisplay(GetLabel(values[ii]), string.Empty, string.Empty, values[ii].minValue);
            optionDisplay.trueFinalBossFilter = values[ii].forTrueFinalBossStreak;
            options.Add(optionDisplay);
        }
        return options;
    }

    private string GetLabel(Bucket bucket)
    {
        // Single-value buckets, such as the last one, show one number instead of a range.
        if (bucket.minValue == bucket.maxValue)
        {
            return bucket.minValue.FormatNumber();
        }

        return string.Format("TextFormat_ValueRange".Localize(), bucket.minValue.FormatNumber(), bucket.maxValue.FormatNumber());
    }

    public int GetSelectedValue()
    {
        // An out-of-range OptionIndex yields a default Bucket, so this returns 0.
        return GetCurrentValue(values).minValue;
    }

    public bool GetForTrueFinalBossStreak()
    {
        return GetCurrentValue(values).forTrueFinalBossStreak;
    }

    public override string ToString()
    {
        var bucket = GetCurrentValue(values);
        return $"Bucket: {bucket.minValue}-{bucket.maxValue}";
    }
}

public sealed class CostFilter : OptionsFilter
{
    public override bool AppliesToUndiscoveredCards => false;

    /// <summary>
    /// Options 0 to 3 match that exact base cost, option 4 matches a base cost of 4 or more, and
    /// option 5 matches cards that consume the remaining energy.
    /// </summary>
    private const int FinalCostOption = 4;

    public override bool FilterCardState(CardState card, SaveManager saveManager)
    {
        // Consume-remaining-energy cards are routed first: they match only option 5 and are
        // excluded from every numeric option. For example, a plain card with base cost 7 matches
        // option 4 but not option 5.
        if (OptionIndex > FinalCostOption) {
            return card.IsConsumeRemainingEnergyCostType();
        }

        if (card.IsConsumeRemainingEnergyCostType()) {
            return false;
        }

        if (OptionIndex == FinalCostOption) {
            return card.GetCostWithoutAnyModifications() >= FinalCostOption;
        }

        return card.GetCostWithoutAnyModifications() == OptionIndex;
    }

    public override bool FilterCharacterData(CharacterData character, bool isDiscovered, SaveManager saveManager)
    {
        return false;
    }

    public override List<OptionDisplay> GetOptions()
    {
        var options = new List<OptionDisplay>();
        for (int ii = 0; ii <= 5; ii++)
        {
            options.Add(new OptionDisplay(GetLabel(ii)));
        }
        return options;
    }

    private string GetLabel(int index)
    {
        if (index > FinalCostOption) {
            return "CardUI_XCostLabel".Localize();
        }
        if (index == FinalCostOption) {
            return string.Format("Compendium_Filter_CostPlusFormat".Localize(), index);
        }
        return index.ToString();
    }

    public override string ToString()
    {
        return "Cost: " + GetLabel(OptionIndex);
    }
}

public sealed class MasteryFilter : OptionsFilter
{
    public override bool AppliesToUndiscoveredCards => true;

    private const int InitialOffset = 1;

    private readonly List<CardUI.MasteryType> values = new() {
        CardUI.MasteryType.None,
        CardUI.MasteryType.Mastered,
    };

    public override bool FilterCardState(CardState card, SaveManager saveManager)
    {
        // Option 0 is "Any" and lets every card through, including cards that do not count toward
        // mastery.
        if (OptionIndex == 0) {
            return true;
        }

        var cardData = saveManager.GetAllGameData().FindCardData(card.GetCardDataID());
        // For any specific mastery option, cards with no data, or whose data does not count toward
        // mastery, never match.
        if (cardData == null || !cardData.ShouldCountTowardsMastery()) {
            return false;
        }
        
        var mastery = saveManager.GetMastery(card);
        // Through the offset, option 1 maps to None and option 2 maps to Mastered.
        var value = GetCurrentValue(values, InitialOffset);
        return mastery == value;
    }

    public override bool FilterCharacterData(CharacterData character, bool isDiscovered, SaveManager saveManager)
    {
        return false;
    }

    public override List<OptionDisplay> GetOptions()
    {
        var options = new List<OptionDisplay> {
            new("Compendium_Filter_Mastery_Any".Localize())
        };
        foreach (var mastery in values) {
            options.Add(new OptionDisplay(label: $"Compendium_Filter_Mastery_{mastery}".Localize()));
        }
        return options;
	}

    public override string ToString()
    {
        return $"Mastery: {GetCurrentValue(values, InitialOffset)}";
    }
}
