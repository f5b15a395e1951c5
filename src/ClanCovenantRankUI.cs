/*
 * Shows the covenant rank for a main and sub clan pair, with the two clan icons placed inside a
 * localized sentence. The sentence is split at the placeholder into text before and after the
 * icons. A covenant level of -1 means there are no wins, which switches to the no-wins text,
 * colors and tooltip and hides the level number. When the level reaches the maximum, a badge
 * appears for the champion at index 0 or index 1, and isTfbVictory picks the sprite.
 */
using System;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class ClanCovenantRankUI : MonoBehaviour
{
    private UnityEngine.UI.Selectable SelectableUI
    {
        get
        {
            return this.selectableUI;
        }
    }

    public void Set(ClassData mainClass, ClassData subClass, int covenantLevel, int championIndex, bool isTfbVictory)
    {
        // If either class is null, the content is hidden and tooltip and selection are disabled,
        // and nothing else is updated, so stale icons and labels stay in place under the hidden
        // root.
        bool hasBothClasses = mainClass != null && subClass != null;
        this.contentRoot.SetActive(hasBothClasses);
        this.tooltipProvider.enabled = hasBothClasses;
        this.SelectableUI.interactable = hasBothClasses;
        if (mainClass != null && subClass != null)
        {
            // A level of -1 marks no wins, and any other value, including 0, shows the number.
            bool hasWins = covenantLevel != -1;
            this.covenantLevelRoot.SetActive(hasWins);
            string key = this.noWinsKey;
            if (hasWins)
            {
                this.covenantLevelLabel.SetTextSafe(covenantLevel.FormatNumber(), true);
                key = this.clanCovenantRankKey;
            }
            // For example, "Rank {0} reached" splits into "Rank " before the icons and " reached"
            // after them. A text without a placeholder fills only the first label, and any parts
            // after the second are dropped.
            string[] array = key.Localize(null).Split(ClanCovenantRankUI.ClanIconPlaceholder, StringSplitOptions.None);
            this.preIconLabel.SetTextSafe(array.HasIndex(0) ? array[0] : string.Empty, true);
            this.postIconLabel.SetTextSafe(array.HasIndex(1) ? array[1] : string.Empty, true);
            this.mainClanIcon.sprite = mainClass.GetIcon();
            this.subClanIcon.sprite = subClass.GetIcon();
            // Both label halves switch to their alternate color when there are no wins.
            this.preIconLabelColorSwapper.SetAlternativeColor(!hasWins, 0f, DG.Tweening.Ease.Unset, 0f);
            this.postIconLabelColorSwapper.SetAlternativeColor(!hasWins, 0f, DG.Tweening.Ease.Unset, 0f);
            this.tooltipProvider.SetTooltip(null, hasWins ? this.tooltipKey : this.noWinsTooltipKey, TooltipDesigner.TooltipDesignType.Default);
            bool isMaxCovenant = covenantLevel >= MetagameSaveData.MAX_ASCENSION_LEVEL;
            // Only the badge that matches championIndex can show, and any index other than 0 or 1
            // hides both badges.
            if (championIndex == 0 && isMaxCovenant)
            {
                this.primaryChampionMaxCovenant.gameObject.SetActive(true);
                this.primaryChampionMaxCovenant.SetAlternativeSprite(isTfbVictory);
            }
            else
            {
                this.primaryChampionMaxCovenant.gameObject.SetActive(false);
            }
            if (championIndex == 1 && isMaxCovenant)
            {
                this.secondaryChampionMaxCovenant.gameObject.SetActive(true);
                this.secondaryChampionMaxCovenant.SetAlternativeSprite(isTfbVictory);
                // The early return only skips the hiding line below.
                return;
            }
            this.secondaryChampionMaxCovenant.gameObject.SetActive(false);
        }
    }

    
    [AssertNotNull]
    [SerializeField]
    private UnityEngine.UI.Selectable selectableUI;

    [AssertNotNull]
    [SerializeField]
    private GameObject contentRoot;

    [AssertNotNull]
    [SerializeField]
    private TextMeshProUGUI preIconLabel;

    [AssertNotNull]
    [SerializeField]
    private TextMeshProUGUI postIconLabel;

    [AssertNotNull]
    [SerializeField]
    private ColorSwapper preIconLabelColorSwapper;

    [AssertNotNull]
    [SerializeField]
    private ColorSwapper postIconLabelColorSwapper;

    [AssertNotNull]
    [SerializeField]
    private Image mainClanIcon;

    [AssertNotNull]
    [SerializeField]
    private Image subClanIcon;

    [AssertNotNull]
    [SerializeField]
    private SpriteSwapper primaryChampionMaxCovenant;

    [AssertNotNull]
    [SerializeField]
    private SpriteSwapper secondaryChampionMaxCovenant;

    [AssertNotNull]
    [SerializeField]
    private GameObject covenantLevelRoot;

    [AssertNotNull]
    [SerializeField]
    private TextMeshProUGUI covenantLevelLabel;

    [AssertNotNull]
    [SerializeField]
    private TooltipProviderComponent tooltipProvider;

    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string clanCovenantRankKey = string.Empty;

    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string noWinsKey = string.Empty;

    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string tooltipKey = string.Empty;

    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string noWinsTooltipKey = string.Empty;

    
    /// <summary>
    /// This is kept as a static array because string.Split with a separator and options needs a
    /// string array.
    /// </summary>
    private static readonly string[] ClanIconPlaceholder = new string[] { "{0}" };
}
