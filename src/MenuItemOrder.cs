/// <summary>
/// Holds two enums of menu sort orders, with every value explicit. Each group opens with a Divider
/// member at a multiple of 100 from 2000, and its items count up by one from there, so groups sit
/// about 100 apart. LansaLix also has a lower block that starts at AfterSubMenus 1000. Both enums
/// reuse numbers such as 2000 without conflict, since they are separate types.
/// </summary>
public static class MenuItemOrder
{
    /// <summary>
    /// Six groups headed by Divider1 to Divider6 at 2000 through 2500; because values are explicit,
    /// reordering declarations changes no number.
    /// </summary>
    public enum CreateHades
    {
        // Content
        Divider1 = 2000,
        /// <summary>
        /// CardData at 2001 sits one above Divider1, and the group continues without a break
        /// through CharacterSubstitution at 2012.
        /// </summary>
        CardData = 2001,
        CardPool = 2002,
        CardPull = 2003,
        CardUpgrade = 2004,
        CardUpgradePool = 2005,
        CardUpgradeTree = 2006,
        CardDesigner = 2007,
        CardSetBuilder = 2008,
        TooltipDesigner = 2009,
    
        /// <summary>
        /// The blank line above does not restart numbering: CardSound follows TooltipDesigner 2009
        /// at 2010.
        /// </summary>
        CardSound = 2010,
        RandomChampionPool = 2011,
        CharacterSubstitution = 2012,

        /// <summary>
        /// Starts the second group 88 above the first group's last value, 2012, leaving room for
        /// growth below it.
        /// </summary>
        Divider2 = 2100,
        ClassData = 2101,
        CharacterData = 2102,
        ChampionData = 2103,
        RewardNodeData = 2104,
        MerchantData = 2105,
        MerchantCharacterData = 2106,
        StoryEventData = 2107,
        StoryEventPoolData = 2108,
        StoryCharacterData = 2109,
        RandomMapDataContainer = 2110,
        CharacterChatter = 2111,
        CharacterSound = 2112,
        SubtypeManager = 2113,
        DialogueData = 2114,

        Divider3 = 2200,
        RelicData = 2201,
        CollectableRelicData = 2202,
        SinsData = 2203,
        CovenantData = 2204,
        MutatorData = 2205,
        PyreArtifactData = 2206,
        EnhancerData = 2207,
        EndlessMutatorData = 2208,
        TfbUnlockRelicData = 2209,
        RelicDataList = 2210,
        RelicPool = 2211,
        EnhancerPool = 2212,
        EndlessMutatorPool = 2213,
        RewardPool = 2214,
        TrialData = 2215,
        TrialDataList = 2216,
        SpChallengeData = 2217,

        Divider4 = 2300,
        Scenario = 2301,
        RunData = 2302,
        MapNodeBucketList = 2303,
        MapDisplayData = 2304,
        TrainData = 2305,
        RoomData = 2306,
        RoomAbilitiesStaticData = 2307,
        RoomStateModifiersData = 2308,
        BossVariantSpawnData = 2309,

        Divider5 = 2400,
        HandUITransformData = 2401,
        StatusEffectsData = 2402,
        StatusEffectsDisplayData = 2403,
        ScoringData = 2404,
        ProgressionData = 2405,
        ChallengeCovenantDisplayData = 2406,
        DifficultyTierDisplayData = 2407,
        RunStatDisplayData = 2408,
        ColorDisplayData = 2409,
        BackgroundData = 2410,
        EndlessScalingData = 2411,

        /// <summary>
        /// The largest group, running from 2501 to 2523 under Divider6.
        /// </summary>
        Divider6 = 2500,
        AllGameData = 2501,
        BalanceData = 2502,
        MutatorBalanceData = 2503,
        CrossScenePrefabList = 2504,
        ReplacementStringsData = 2505,
        FallbackData = 2506,
        AssetLoadingData = 2507,
        SubtitlesData = 2508,
        MultiplayerEmotes = 2509,
        CharacterShaderVariantData = 2510,
        UnitAbilityCommonData = 2511,
        AllTextLimits = 2512,
        DialogueCollectionData = 2513,
        Elixir = 2514,
        EnemyLogbookSortData = 2515,
        DemoStripData = 2516,
        BossRoomVfxData = 2517,
        TrainRoomCosmeticsSortData = 2518,
        FmvPathsData = 2519,
        AssetBundleGroupVerificationData = 2520,
        BundlesAlwaysLoaded = 2521,
        BundleStartsLoaded = 2522,
        /// <summary>
        /// Highest CreateHades value; a new entry in this group would take 2524 and stay below
        /// 2600.
        /// </summary>
        RunStatsData = 2523,
    }

    /// <summary>
    /// Two tiers: AfterSubMenus through RefreshAllGameData at 1000 to 1002, then Divider groups
    /// from 2000 in steps of 100.
    /// </summary>
    public enum LansaLix
    {
        AfterSubMenus = 1000,
        FixDuplicateIds = 1001,
        RefreshAllGameData = 1002,
        
        Divider1 = 2000,
        LoadAndLaunchStartScene = 2001,
        LoadAndLaunchStartSceneContinuingCurrentSave = 2002,
        OpenGameDataFinderWindow = 2003,
        OpenSaveGameManagerWindow = 2004,
        GameStateViewerWindow = 2005,
        CardSearch = 2006,
        LogSettingsWindow = 2007,
        
        Divider2 = 2100,
        InkLocalizationWindow = 2101,
        OpenInkLocalizationAsset = 2102,
        LocalizationExportWindow = 2103,

        Divider3 = 2200,
        EtlValidateData = 2201,
        EtlCardImages = 2202,
        EtlDataUpload = 2203,

        /// <summary>
        /// Divider4, Divider5 and Divider6 each head a group of a single item.
        /// </summary>
        Divider4 = 2300,
        BakePrefabLightmaps = 2301,

        Divider5 = 2400,
        CopySceneLighting = 2401,

        Divider6 = 2500,
        ToggleRimLighting = 2501,

        // generic catch all
        Divider7 = 2600,
        /// <summary>
        /// Nothing follows Divider7 or Divider8, so both mark empty groups at 2600 and 2700.
        /// </summary>
        Divider8 = 2700,
    }
}
