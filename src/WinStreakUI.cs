/*
 * Shows a win streak or a daily-challenge streak as a count label, a tier icon and an optional
 * tooltip. Each Refresh overload records which kind of streak it shows, then passes the length,
 * bucket start level and true-final-boss flag to Set, or hides everything through Clear on null.
 * Set formats the count, builds the tooltip through RefreshTooltip and picks the icon. Clear, Set
 * and SetTooltip are virtual, so subclasses can change how the streak is shown.
 */
using System.Text;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class WinStreakUI : MonoBehaviour
{
    [SerializeField] [AssertNotNull] private TextMeshProUGUI countLabel;
    [SerializeField] [AssertNotNull] private SpriteSwapper iconSwapper;
    [SerializeField] private bool disableWhenNoWinstreak = true;
    [SerializeField] protected TooltipProviderComponent optionalTooltipProvider;
    [SerializeField] private Selectable optionalSelectable;
    [SerializeField] private GameObject optionalContentRoot;
    [SerializeField] private ColorSwapper optionalTextColorSwapper;
    [SerializeField] private ColorSwapper optionalIconColorSwapper;

    [Space] [SerializeField] [LocalizedTextKey] private string labelFormatKey = string.Empty;
    [SerializeField] [LocalizedTextKey] private string tooltipTitleKey = string.Empty;
    [SerializeField] [LocalizedTextKey] private string tooltipBodyKey = string.Empty;

    /// <summary>
    /// Sprite slot used in place of the bucket slot for a true-final-boss streak.
    /// </summary>
    private const int trueFinalBossIconIndex = 2;
    /// <summary>
    /// Selects the tooltip layout in RefreshTooltip. Each Refresh overload sets it first, even on
    /// null input.
    /// </summary>
    private bool isDailyChallengeStreak;

    /// <summary>
    /// When an optional root is assigned, it is hidden and shown in place of this object.
    /// </summary>
    protected GameObject ContentRoot => optionalContentRoot != null ? optionalContentRoot : gameObject;
    public GameObject ContentRootOrDefault => ContentRoot != null ? ContentRoot : gameObject;
    
    public void Refresh(WinStreak winStreakData)
    {
        isDailyChallengeStreak = false;
        if (winStreakData == null)
        {
            Clear();
            return;
        }

        Set(winStreakData.length, winStreakData.bucketStartLevel, winStreakData.trueFinalBossStreak);
    }

    public void Refresh(DailyChallengeRunStreak dailyChallengeRunStreakData)
    {
        isDailyChallengeStreak = true;
        if (dailyChallengeRunStreakData == null)
        {
            Clear();
            return;
        }
        // Daily-challenge streaks never use the true-final-boss icon.
        Set(dailyChallengeRunStreakData.currentLength, dailyChallengeRunStreakData.bucketStartLevel, false);
    }

    public virtual void Clear()
    {
        ContentRoot.SetActive(false);
        if (optionalTooltipProvider != null)
        {
            optionalTooltipProvider.ClearTooltips();
        }

        if (optionalSelectable != null)
        {
            optionalSelectable.interactable = false;
        }
    }

    protected virtual void Set(int winStreak, int lowestAscensionLevel, bool trueFinalBossStreak)
    {
        // With disableWhenNoWinstreak turned off, a zero or negative streak is still shown, and
        // the color swappers below switch to their alternative colors.
        if (disableWhenNoWinstreak && winStreak <= 0)
        {
            Clear();
            return;
        }

        ContentRoot.SetActive(true);

        if (optionalSelectable != null)
        {
            optionalSelectable.interactable = true;
        }

        var winStreakString = LocalizationUtil.FormatNumber(winStreak);
        // Without a translation for the format key, only the localized number is shown, for
        // example "5".
        if (labelFormatKey.HasTranslation())
        {
            winStreakString = string.Format(labelFormatKey.Localize(), winStreakString);
        }

        TextMeshProHelper.SetTextSafe(countLabel, winStreakString);

        RefreshTooltip(winStreak, lowestAscensionLevel, trueFinalBossStreak);

        if (optionalTextColorSwapper != null)
        {
            optionalTextColorSwapper.SetAlternativeColor(winStreak <= 0);
        }

        if (optionalIconColorSwapper != null)
        {
            optionalIconColorSwapper.SetAlternativeColor(winStreak <= 0);
        }

        // The icon slot is the position of the starting level among the bucket start levels; a
        // true-final-boss streak overrides it with slot 2.
        int bucketSlot = MetagameSaveData.WINSTREAK_BUCKET_START_LEVELS.IndexOf(lowestAscensionLevel);
        if (trueFinalBossStreak)
        {
            bucketSlot = trueFinalBossIconIndex;
        }

        iconSwapper.SetSprite(bucketSlot);
    }

    private void RefreshTooltip(int streak, int lowestAscensionLevel, bool trueFinalBossStreak)
    {
        // Pooled builder, returned to the pool when the using scope ends.
        using var usingStringBuilder = GenericPools.GetStringBuilder(out StringBuilder builder);
        string title = string.Empty;
        if (isDailyChallengeStreak)
        {
            string descriptionKey = WinStreak.GetDailyChallengeStreakDescriptionKey();
            string titleKey = WinStreak.GetDailyChallengeStreakTitleKey();
            if (titleKey.HasTranslation())
            {
                title = string.Format(titleKey.Localize(), LocalizationUtil.FormatNumber(streak));
            }
            if (descriptionKey.HasTranslation())
            {
                builder.AppendLine(descriptionKey.Localize());
            }
        }
        else
        {
            // For standard streaks the title is the tooltip title format filled with the count and
            // the bucket name, or just the bucket name if that format has no translation.
            var bucketName = WinStreak.GetBucketNameKey(lowestAscensionLevel, trueFinalBossStreak);
            title = bucketName.HasTranslation() ? bucketName.Localize() : string.Empty;
            if (tooltipTitleKey.HasTranslation())
            {
                title = string.Format(tooltipTitleKey.Localize(), LocalizationUtil.FormatNumber(streak), title);
            }

            if (tooltipBodyKey.HasTranslation())
            {
                builder.AppendLine(tooltipBodyKey.Localize());
            }

            // line break if things were added
            var bucketDescriptionKey = WinStreak.GetBucketDescriptionKey(lowestAscensionLevel, trueFinalBossStreak);
            if (bucketDescriptionKey.HasTranslation())
            {
                // A blank line separates the bucket description from the body text, but only when
                // body text was added.
                if (builder.Length > 0)
                {
                    builder.AppendLine();
                }
                builder.AppendLine(bucketDescriptionKey.Localize());
            }
        }
        
        SetTooltip(title, builder.ToString());

    }
    /// <summary>
    /// Does nothing when no tooltip provider is assigned.
    /// </summary>
    protected virtual void SetTooltip(string title, string body)
    {
        if (optionalTooltipProvider != null)
        {
            optionalTooltipProvider.SetTooltipLocalized(title, body, TooltipDesigner.TooltipDesignType.Default);
        }
    }
}
