/*
 * ScriptableObject asset holding display data for three difficulty tiers: localized names,
 * descriptions and unlock-criteria text, small and large icons, and unlock criteria for tiers 2
 * and 3. Callers pass tiers as plain ints matching the Tier values 1 to 3. Single-tier lookups
 * fall back to tier 1 for an unknown tier, except unlock text, which falls back to an empty
 * string. The list getters return one entry per tier in tier order, so list index i belongs to
 * tier i + 1.
 */
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

[CreateAssetMenu(fileName = "DifficultyTierDisplayData", menuName = "Hades/DifficultyTierDisplayData", order = 2407)]
public class DifficultyTierDisplayData: ScriptableObject
{
    /// <summary>
    /// Starts at 1 so that (int)Tier values match the 1-based tier numbers used by the lookups
    /// below.
    /// </summary>
    public enum Tier
    {
        Tier1 = 1,
        Tier2,
        Tier3,
    }

    public enum IconSize
    {
        Small,
        Large,
    }
    
    // UI Display
    [SerializeField]
    [LocalizedTextKey]
    private string difficultyKey;
    [SerializeField]
    [LocalizedTextKey]
    private string difficulty1NameKey;
    [SerializeField]
    [LocalizedTextKey]
    private string difficulty2NameKey;
    [SerializeField]
    [LocalizedTextKey]
    private string difficulty3NameKey;
    [SerializeField]
    [LocalizedTextKey]
    private string difficultyTier1DescriptionKey;
    [SerializeField]
    [LocalizedTextKey]
    private string difficultyTier2DescriptionKey;
    [SerializeField]
    [LocalizedTextKey]
    private string difficultyTier3DescriptionKey;
    /// <summary>
    /// Tier 1 has no unlock text or unlock data; only tiers 2 and 3 have them.
    /// </summary>
    [SerializeField]
    [LocalizedTextKey]
    private string difficultyTier2UnlockCriteriaKey;
    [SerializeField]
    [LocalizedTextKey]
    private string difficultyTier3UnlockCriteriaKey;
    [Space]
    [SerializeField] 
    private Sprite smallIconTier1;
    [SerializeField] 
    private Sprite smallIconTier2;
    [SerializeField] 
    private Sprite smallIconTier3;
    [SerializeField] 
    private Sprite largeIconTier1;
    [SerializeField] 
    private Sprite largeIconTier2;
    [SerializeField] 
    private Sprite largeIconTier3;
    [SerializeField]
    private UnlockCriteria difficultyTier2UnlockData = new UnlockCriteria();
    [SerializeField]
    private UnlockCriteria difficultyTier3UnlockData = new UnlockCriteria();

    public string GetDifficultyKeyLocalized()
    {
        return difficultyKey.Localize();
    }

    /// <summary>
    /// Uses a pooled StringBuilder released at the end of the method. AppendLine adds a line break,
    /// so the result ends with a newline, unlike the name lookups. An unknown tier such as 0 or 4
    /// yields the tier 1 description.
    /// </summary>
    public string GetDifficultyTierDescription(int setDifficultyTier)
    {
        using var pooledUnusedStringBuilder = GenericPools.GetStringBuilder(out var stringBuilder);
        stringBuilder.Clear();
        
        switch (setDifficultyTier)
        {                                
            case (int)Tier.Tier1:
                stringBuilder.AppendLine(difficultyTier1DescriptionKey.Localize());
                break;
            
            case (int)Tier.Tier2:
                stringBuilder.AppendLine(difficultyTier2DescriptionKey.Localize());
                break;
            
            case (int)Tier.Tier3:
                stringBuilder.AppendLine(difficultyTier3DescriptionKey.Localize());
                break;
            
            default:
                stringBuilder.AppendLine(difficultyTier1DescriptionKey.Localize());
                break;
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Tier 1 and unknown tiers have no unlock requirement and return an empty string.
    /// </summary>
    public string GetUnlockCriteria(int setDifficultyTier)
    {
        switch (setDifficultyTier)
        {                                
            case (int)Tier.Tier2:
                return difficultyTier2UnlockCriteriaKey.Localize();
            
            case (int)Tier.Tier3:
                return difficultyTier3UnlockCriteriaKey.Localize();
            
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Element 0 is a freshly created empty UnlockCriteria standing for tier 1, so the list lines
    /// up with the name and description lists.
    /// </summary>
    public List<UnlockCriteria> GetUnlockCriteriaList()
    {
        return new List<UnlockCriteria>
        { 
            new(),
            difficultyTier2UnlockData,
            difficultyTier3UnlockData,
        };
    }

    public List<string> GetDifficultyTierDescriptionList()
    {
        return new List<string>
        {
            difficultyTier1DescriptionKey.Localize(),
            difficultyTier2DescriptionKey.Localize(),
            difficultyTier3DescriptionKey.Localize(),
        };
    }
    
    /// <summary>
    /// An unknown tier gets the tier 1 name, matching the description fallback.
    /// </summary>
    public string GetDifficultyTierName(int setDifficultyTier)
    {
        switch (setDifficultyTier)
        {                                
            case (int)Tier.Tier1:
                return difficulty1NameKey.Localize();
            
            case (int)Tier.Tier2:
                return difficulty2NameKey.Localize();
            
            case (int)Tier.Tier3:
                return difficulty3NameKey.Localize();

            default:
                return difficulty1NameKey.Localize();
        }
    }
    
    public List<string> GetDifficultyTierNameList()
    {
        return new List<string>
        {
            difficulty1NameKey.Localize(),
            difficulty2NameKey.Localize(),
            difficulty3NameKey.Localize(),
        };
    }

    /// <summary>
    /// Tiers outside 1 to 3 get the tier 1 icon of the requested size, and an unknown size gives
    /// the small tier 1 icon.
    /// </summary>
    public Sprite GetIcon(IconSize spriteSize, int tier)
    {
        switch (spriteSize)
        {
            case IconSize.Small:
                switch (tier)
                {
                    case 1:
                        return smallIconTier1;
                    case 2:
                        return smallIconTier2;
                    case 3:
                        return smallIconTier3;
                    default:
                        return smallIconTier1;
                }
            
            case IconSize.Large:
                switch (tier)
                {
                    case 1:
                        return largeIconTier1;
                    case 2:
                        return largeIconTier2;
                    case 3:
                        return largeIconTier3;
                    default:
                        return largeIconTier1;
                }
            
            default:
                return smallIconTier1;
        }
    }
}
