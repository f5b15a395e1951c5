/*
 * Serialized clan definition that hands out localized text, icons, colors, champions, starter
 * cards and relics, and unlock rules to callers. The title and key getters fall back to an empty
 * string when a key has no translation. Champion accessors route through GetChampionData, so an
 * index with no entry yields null instead of a sprite, card or tree. Unlock getters delegate to
 * the serialized UnlockCriteria, and the progress strings combine its condition and parameter with
 * the tracked value read from a SaveManager.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Collections;
using LansaLix;

public sealed class ClassData : GameData, IHasUnlockCriteria, IDataID, ICheatSearchable
{
    public string GetStoryID()
    {
        return this.name;
    }

    public string GetTitleKey()
    {
        // The key itself is returned, not its text, so GetTitle and Cheat_GetNameEnglish localize
        // it later; an untranslated key becomes an empty string.
        if (!this.titleLoc.HasTranslation())
        {
            return string.Empty;
        }

        return this.titleLoc;
    }

    public string GetTitle()
    {
        var titleKey = GetTitleKey();
        // Localization is skipped when GetTitleKey returned empty, so an untranslated title yields
        // an empty string instead of a lookup of an empty key.
        if (!string.IsNullOrEmpty(titleKey))
        {
            return titleKey.Localize();
        }

        return string.Empty;
    }

    public string Cheat_GetNameEnglish()
    {
        return GetTitleKey().LocalizeEnglish();
    }

    public string GetDescriptionKey()
    {
        if (!this.descriptionLoc.HasTranslation())
        {
            return string.Empty;
        }

        return this.descriptionLoc;
    }

    public string GetDescription()
    {
        // Unlike GetTitle, the raw key is localized without a translation check; a null field
        // gives null.
        return this.descriptionLoc?.Localize();
    }

    public string GetSubclassDescriptionKey()
    {
        if (!this.subclassDescriptionLoc.HasTranslation())
        {
            return string.Empty;
        }

        return this.subclassDescriptionLoc;
    }

    public string GetSubclassDescription()
    {
        return this.subclassDescriptionLoc?.Localize();
    }

    public Sprite GetIcon()
    {
        // Each icon getter returns null when the icon set itself is null.
        return this.icons?.small;
    }

    public Sprite GetIconMedium()
    {
        return this.icons?.medium;
    }

    public Sprite GetIconLarge()
    {
        return this.icons?.large;
    }

    public Sprite GetIconSilhouette()
    {
        return this.icons?.silhouette;
    }

    public Sprite GetChampionIcon(int championIndex)
    {
        // Null when GetChampionData finds no champion at this index.
        var championData = this.GetChampionData(championIndex);
        return championData?.championIcon;
    }

    public Sprite GetChampionLockedIcon(int championIndex)
    {
        var championData = this.GetChampionData(championIndex);
        return championData?.championLockedIcon;
    }

    public Sprite GetChampionPortrait(int championIndex)
    {
        var championData = this.GetChampionData(championIndex);
        return championData?.championPortrait;
    }

    public IEnumerable<Sprite> GetAllChampionIcons()
    {
        // Lazily yields one sprite per champion in list order, null sprites included.
        foreach (var championData in this.champions)
        {
            yield return championData.championIcon;
        }
    }

    public ClassCardStyle GetCardStyle()
    {
        return this.cardStyle;
    }

    public bool IsCardStyle(ClassCardStyle style)
    {
        return this.cardStyle == style;
    }

    public Color GetUIColor()
    {
        return this.uiColor;
    }

    public Color GetUIColorDark()
    {
        return this.uiColorDark;
    }

    public Gradient GetUIColorGradient()
    {
        return this.uiColorGradient;
    }

    public bool GetStartsUnlocked()
    {
        // A class starts unlocked exactly when its unlock condition is the None tracked value.
        return this.unlockData.GetUnlockCondition() == MetagameSaveData.TrackedValue.None;
    }

    public MetagameSaveData.TrackedValue GetClassUnlockCondition()
    {
        return this.unlockData.GetUnlockCondition();
    }

    public int GetClassUnlockParam()
    {
        return this.unlockData.GetParamInt();
    }

    public DLC GetRequiredDlc()
    {
        return this.requiredDlc;
    }

    public UnlockCriteria GetUnlockCriteria()
    {
        return this.unlockData;
    }

    public List<CardData> GetAllChampionCards()
    {
        // A new list is built on each call with one card per champion in list order; null cards
        // are kept, so positions match champion indices.
        var ret = new List<CardData>();
        foreach (var championData in this.champions)
        {
            ret.Add(championData.championCardData);
        }

        return ret;
    }
    public CardData GetChampionCard(int index)
    {
        var championData = this.GetChampionData(index);
        return championData?.championCardData;
    }

    public List<CardData> GetAllStarterCards()
    {
        var ret = new List<CardData>();
        foreach (var championData in this.champions)
        {
            ret.Add(championData.starterCardData);
        }

        return ret;
    }

    public CardUpgradeTreeData FindUpgradeTreeForChampion(CharacterData champion)
    {
        foreach (var championData in this.champions)
        {
            // Matches by the character the champion card spawns; the first champion in list order
            // wins, and null is returned when none match.
            if (championData.championCardData?.GetSpawnCharacterData() == champion)
            {
                return championData.upgradeTree;
            }
        }

        return null;
    }

    public ChampionData GetChampionData(int index = 0)
    {
        // Every champion getter relies on this returning the default (null) for an index with no
        // entry.
        return this.champions.GetValueOrDefault(index);
    }

    public string GetClanSelectSfxCue()
    {
        return clanSelectSfxCue;
    }

    public bool GetCorruptionEnabled()
    {
        return corruptionEnabled;
    }

    public CardUpgradeData GetStarterCardUpgrade()
    {
        return starterCardUpgrade;
    }

    public EnhancerPool GetRandomDraftEnhancerPool()
    {
        return randomDraftEnhancerPool;
    }

    public bool IsCrew()
    {
        return isCrew;
    }

    public bool GetDisableInDailyChallenges()
    {
        return disableInDailyChallenges;
    }

    public bool IsWurmkin => isWurmkin;

    public bool IsLaunchClan()
    {
        return isLaunchClan;
    }

    public const string CLANLESS_ID = "";

    [Flags]
    public enum ClanEra
    {
        None = 0,
        Legacy = 1 << 0,
        Young = 1 << 1,
        /// <summary>
        /// All is (1 &lt;&lt; 2) - 1 = 3, which is Legacy (1) | Young (2), so it accepts every
        /// clan.
        /// </summary>
        All = (1 << 2) - 1,
    }

    public ClanEra GetClanEra()
    {
        // Crew clans count as Legacy and all others as Young; a clan is never both.
        return isCrew ? ClanEra.Legacy : ClanEra.Young;
    }

    public bool IsClanEra(ClanEra clanEras)
    {
        // HasFlag checks that this clan's single era bit is set in the mask: All or Young accepts
        // a non-crew clan, while None accepts no clan.
        return clanEras.HasFlag(GetClanEra());
    }

    public List<RelicData> GetStarterRelics()
    {
        return this.starterRelics;
    }


    public bool IsStarterRelic(string relicDataId)
    {
        // A null relic list means no starter relics, so the answer is false rather than an
        // exception.
        return starterRelics != null
            && starterRelics.Exists(r => r.GetID() == relicDataId);
    }

    public string GetLocalizedClassUnlockPreview(int currentLevel)
    {
        // Out-of-range levels, negatives included, give null; with three entries, levels 0 to 2
        // return an entry and level 3 returns null. The stored entry is returned as is.
        if (currentLevel >= 0 && currentLevel < this.classUnlockPreviewTexts.Count)
        {
            return this.classUnlockPreviewTexts[currentLevel];
        }

        return null;
    }

    public string GetClassUnlockConditionKey()
    {
        return this.unlockData.GetDescriptionKey();
    }

    public string GetClassUnlockProgressString(SaveManager saveManager)
    {
        MetagameSaveData.TrackedValue trackedValue = this.GetClassUnlockCondition();
        int goal = this.GetClassUnlockParam();
        // Progress is the save's current count for the same tracked value that gates the unlock,
        // and goal is the unlock parameter.
        int progress = saveManager.GetTrackedValue(trackedValue);

        // The localized "TextFormat_Divide" string serves as the format, with progress as argument
        // 0 and goal as argument 1, both number-formatted; progress 2 toward goal 5 passes "2" and
        // "5".
        return string.Format("TextFormat_Divide".Localize(), LocalizationUtil.FormatNumber(progress), LocalizationUtil.FormatNumber(goal));
    }

    public string GetFullClassUnlockProgressString(SaveManager saveManager)
    {
        // The DLC gate is checked first, so a class whose DLC is unavailable shows only the DLC
        // message and no progress.
        if (!saveManager.IsDlcAvailableWhenStartingRun(this.GetRequiredDlc()))
        {
            // The key is built from the DLC enum value's name, so each such value needs a matching
            // localization key.
            return $"Locked_Requires_DLC_{this.GetRequiredDlc()}".Localize();
        }

        // If the condition key is null the ?. yields null, which string concatenation treats as
        // empty, leaving only the progress text.
        return this.GetClassUnlockConditionKey()?.Localize() + this.GetClassUnlockProgressString(saveManager);
    }

    public CardUpgradeTreeData GetUpgradeTree(int index)
    {
        var championData = this.GetChampionData(index);
        return championData?.upgradeTree;
    }

    [Serializable]
    private class IconSet
    {
        public Sprite small;
        public Sprite medium;
        public Sprite large;
        public Sprite silhouette;
    }

    [SerializeField, LocalizedTextKey(false, true)]
    private string titleLoc;

    [SerializeField, LocalizedTextKey(false, true)]
    private string descriptionLoc;

    [SerializeField, LocalizedTextKey(false, true)]
    private string subclassDescriptionLoc;

    [SerializeField]
    private IconSet icons;

    [SerializeField]
    private ClassCardStyle cardStyle;

    [SerializeField]
    private Color uiColor;

    [SerializeField]
    private Color uiColorDark;

    [SerializeField]
    private Gradient uiColorGradient;

    [SerializeField]
    private List<ChampionData> champions;

    /// <summary>
    /// Initialized empty so GetLocalizedClassUnlockPreview can read Count even before anything is
    /// assigned.
    /// </summary>
    [SerializeField, LocalizedTextKey(false, true)]
    List<string> classUnlockPreviewTexts = new List<string>();

    /// <summary>
    /// Initialized so the unlock getters have an object to call before any data is assigned.
    /// </summary>
    [SerializeField]
    private UnlockCriteria unlockData = new UnlockCriteria();

    [SerializeField]
    private string clanSelectSfxCue;

    [SerializeField]
    bool corruptionEnabled;

    [SerializeField, Tooltip("This upgrade will be applied to all starter cards at the start of the run")]
    private CardUpgradeData starterCardUpgrade;

    [SerializeField, Tooltip("A random enhancer from this pool is applied to 1 random card in each draft.")]
    EnhancerPool randomDraftEnhancerPool;

    [SerializeField, Tooltip("Does this clan require DLC to unlock?")]
    DLC requiredDlc;

    [SerializeField]
    bool isCrew;

    [SerializeField]
    bool disableInDailyChallenges;

    [SerializeField]
    bool isWurmkin;

    [SerializeField]
    bool isLaunchClan;

    [SerializeField]
    List<RelicData> starterRelics;
}
