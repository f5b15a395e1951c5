/*
 * Holds the localization keys, icons and text color used to show challenge covenants, and turns
 * covenant data into localized tooltip and level strings. The tooltip for a covenant list builds
 * on the single-covenant tooltip. It appends one line for each covenant whose ascension level is
 * above zero, using a pooled StringBuilder. Icon lookup picks a sprite from the requested size and
 * the disabled state.
 */
using System.Collections.Generic;
using System.Text;
using LansaLix;
using UnityEngine;

[CreateAssetMenu(fileName = "ChallengeCovenantDisplayData", menuName = "Hades/ChallengeCovenantDisplayData", order = 2406)]
public class ChallengeCovenantDisplayData : ScriptableObject
{
    public enum IconSize
    {
        Small,
        Medium,
        Large
    }

    [SerializeField, LocalizedTextKey(true)] private string nameKey;
    [SerializeField, LocalizedTextKey(true)] private string numberFormatKey;
    [SerializeField, LocalizedTextKey(true)] private string challengeLevelKey;
    [SerializeField, LocalizedTextKey(true)] private string unlockDescriptionKey;

    [Space]
    [SerializeField] private Sprite smallIcon;
    [SerializeField] private Sprite smallEmptyIcon;
    [SerializeField] private Sprite mediumIcon;
    [SerializeField] private Sprite largeIcon;

    [SerializeField] private Sprite mediumDisabledIcon;
    
    [SerializeField]
    private Color textColor;

    [Header("SP Challenges")]
    [SerializeField, LocalizedTextKey(true)] public string spChallengesUnlockTitleKey;
    [SerializeField, LocalizedTextKey(true)] public string spChallengesUnlockDescriptionKey;
    [SerializeField] public Sprite spChallengesUnlockIcon;

    // Note: keep format separate as it's going to be the same for most covenants,
    // this way, we can change the result dynamically when needed
    public string GetTooltipContent(CovenantData covenant, IReadOnlyList<DLC> enabledDlcs)
    {
        string descriptionKey = covenant.GetDescriptionKey();
        // The number format is localized on its own. Its argument 0 is the ascension level and
        // argument 1 is the description, which is localized with a context built from the same
        // covenant. The same format can therefore wrap any covenant's description.
        string localizedTooltip = string.Format(numberFormatKey.Localize(), covenant.AscensionLevel, descriptionKey.Localize(new CardEffectLocalizationContext(covenant)));
        return localizedTooltip;
    }

    public string GetTooltipContent(IReadOnlyList<CovenantData> covenants, IReadOnlyList<DLC> enabledDlcs)
    {
        // The pooled builder goes back to the pool when the using block ends, and it is cleared
        // first in case it still holds earlier text. A list with no ascension covenants gives an
        // empty string.
        using (GenericPools.GetStringBuilder(out StringBuilder content))
        {
            content.Clear();
            foreach (var covenant in covenants)
            {
                if (covenant.IsAscension)
                {
                    // AppendLine adds a line break after every entry, including the last one.
                    content.AppendLine(GetTooltipContent(covenant, enabledDlcs));
                }
            }
            return content.ToString();
        }
    }

    public string GetChallengeLevelString(int level)
    {
        // The level number is inserted into the challenge level text through the localization
        // helper, not through string.Format.
        return LocalizationUtil.LocalizeWithNumber(challengeLevelKey, level);
    }

    public string GetChallengeLevelString(CovenantState covenant)
    {
        return GetChallengeLevelString(covenant.AscensionLevel);
    }

    public string GetUnlockDescription() => unlockDescriptionKey.Localize();

    public Sprite GetIcon(IconSize spriteSize, bool disabled = false, bool empty = false)
    {
        // For Small, the disabled state switches to smallEmptyIcon, and for Medium it switches to
        // mediumDisabledIcon. Large always returns largeIcon, whatever the flags. Any size value
        // outside the enum behaves like Small.
        switch (spriteSize)
        {
            case IconSize.Small:
                return disabled == false ? smallIcon : smallEmptyIcon;
            case IconSize.Medium:
                return disabled == false ? mediumIcon : mediumDisabledIcon;
            case IconSize.Large:
                return largeIcon;
            default:
                return disabled == false ? smallIcon : smallEmptyIcon;
        }
    }
}
