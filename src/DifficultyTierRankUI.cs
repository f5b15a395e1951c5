/*
 * Fills one row that shows a pair of classes with its covenant result: two clan icons placed
 * between two text halves, a covenant level, a tooltip, and markers for maximum covenant. Set is
 * the only entry point, and a null class hides the row and makes it non-interactive. The localized
 * rank text is split at the literal "{0}", so the icons sit where that placeholder stands in the
 * sentence.
 */
using System;
using LansaLix;
using LansaLix.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class DifficultyTierRankUI : MonoBehaviour
{
    /// <summary>
    /// Used as the separator for string.Split, not as a format placeholder. Each occurrence in the
    /// text cuts it into another part.
    /// </summary>
    private static readonly string[] ClanIconPlaceholder = new string[] { "{0}" };

    [SerializeField, AssertNotNull] private Selectable selectableUI;
    [SerializeField, AssertNotNull] private GameObject contentRoot;
    [SerializeField, AssertNotNull] private TextMeshProUGUI preIconLabel;
    [SerializeField, AssertNotNull] private TextMeshProUGUI postIconLabel;
    [SerializeField, AssertNotNull] private ColorSwapper preIconLabelColorSwapper;
    [SerializeField, AssertNotNull] private ColorSwapper postIconLabelColorSwapper;
    [SerializeField, AssertNotNull] private Image mainClanIcon;
    [SerializeField, AssertNotNull] private Image subClanIcon;
    [SerializeField, AssertNotNull] private SpriteSwapper primaryChampionMaxCovenant;
    [SerializeField, AssertNotNull] private SpriteSwapper secondaryChampionMaxCovenant;
    [SerializeField, AssertNotNull] private GameObject covenantLevelRoot;
    [SerializeField, AssertNotNull] private TextMeshProUGUI covenantLevelLabel;
    [SerializeField, AssertNotNull] private TooltipProviderComponent tooltipProvider;

    [SerializeField, LocalizedTextKey] private string clanCovenantRankKey = string.Empty;
    [SerializeField, LocalizedTextKey] private string noWinsKey = string.Empty;
    [SerializeField, LocalizedTextKey] private string tooltipKey = string.Empty;
    [SerializeField, LocalizedTextKey] private string noWinsTooltipKey = string.Empty;

    private Selectable SelectableUI => selectableUI;

    public void Set(ClassData mainClass, ClassData subClass, int covenantLevel, int championIndex, bool isTfbVictory)
    {
        bool hasResult = mainClass != null && subClass != null;

        // Content, tooltip and interaction are switched together, so an empty row can neither be
        // focused nor show a tooltip.
        contentRoot.SetActive(hasResult);
        tooltipProvider.enabled = hasResult;
        SelectableUI.interactable = hasResult;

        if (mainClass == null || subClass == null)
            return;

        // A covenantLevel of -1 means no win. Any other value, including 0, counts as a win and
        // shows the level label.
        bool hasWon = covenantLevel != -1;
        covenantLevelRoot.SetActive(hasWon);

        // Defaults to the no-wins text, which is replaced by the rank text once a win is known.
        string rankFormat = noWinsKey;

        if (hasWon)
        {
            covenantLevelLabel.SetTextSafe(LocalizationUtil.FormatNumber(covenantLevel), true);
            rankFormat = clanCovenantRankKey;
        }

        // Example: a localized "Rank {0} won" splits into "Rank " and " won". Text without the
        // placeholder gives one part, so the post-icon label is blank. Text with two placeholders
        // gives three parts, and only the first two are shown.
        var splitString = rankFormat.Localize().Split(ClanIconPlaceholder, StringSplitOptions.None);

        preIconLabel.SetTextSafe(splitString.HasIndex(0) ? splitString[0] : string.Empty, true);
        postIconLabel.SetTextSafe(splitString.HasIndex(1) ? splitString[1] : string.Empty, true);

        mainClanIcon.sprite = mainClass.GetIcon();
        subClanIcon.sprite = subClass.GetIcon();

        // The alternative colour marks rows that have no win.
        preIconLabelColorSwapper.SetAlternativeColor(!hasWon);
        postIconLabelColorSwapper.SetAlternativeColor(!hasWon);

        // The tooltip key follows the same win/no-win choice as the text.
        tooltipProvider.SetTooltip(null, hasWon ? tooltipKey : noWinsTooltipKey);

        // Any level at or above MetagameSaveData.MAX_ASCENSION_LEVEL counts as max, and -1 never
        // does.
        bool isMaxCovenant = covenantLevel >= MetagameSaveData.MAX_ASCENSION_LEVEL;

        // championIndex 0 shows only the primary marker and 1 only the secondary. Any other index,
        // or a level below max, hides both. isTfbVictory selects the alternative sprite on the
        // shown marker.
        if (championIndex == 0 && isMaxCovenant)
        {
            primaryChampionMaxCovenant.gameObject.SetActive(true);
            primaryChampionMaxCovenant.SetAlternativeSprite(isTfbVictory);
        }
        else
        {
            primaryChampionMaxCovenant.gameObject.SetActive(false);
        }

        if (championIndex == 1 && isMaxCovenant)
        {
            secondaryChampionMaxCovenant.gameObject.SetActive(true);
            secondaryChampionMaxCovenant.SetAlternativeSprite(isTfbVictory);
        }
        else
        {
            secondaryChampionMaxCovenant.gameObject.SetActive(false);
        }
    }
}
