/*
 * A ScriptableObject asset that holds references to the balance and display assets plus one
 * serialized list per kind of game data, and answers lookups into them. Lookups by ID scan a list,
 * except card upgrades, which go through a dictionary cache during play. Lookups by asset name
 * scan a list, ignoring case. Covenant queries filter by ascension level and skip the covenant
 * that balanceData reports as the FTUE covenant. Accessible card, relic and enemy lists are built
 * on first request and then reused. Rewards generated at runtime live in a separate in-memory list
 * that FindRewardData searches after the serialized one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

using LansaLix;
using LansaLix.Logging;

[CreateAssetMenu( fileName = "AllGameData", menuName = "Hades/AllGameData", order = 2501 )]
public sealed class AllGameData : ScriptableObject
{
    [SerializeField] private BalanceData balanceData;
    [SerializeField] private RewardDataList storyRewardList;
    [SerializeField] ChallengeCovenantDisplayData challengeCovenantDisplayData;
    [SerializeField] LansaLix.DialogueCollectionData dialogueCollectionData;
    [SerializeField] RunStatsData runStatsData;
    [SerializeField] DifficultyTierDisplayData difficultyTierDisplayData;

    /// <summary>
    /// These four lists are not serialized and are filled on demand by the Collect methods; nothing
    /// in this class resets them once built, so later calls get the first result.
    /// </summary>
    List<CardData> accessibleCardDatas;
    List<CollectableRelicData> accessibleRelicDatas;
    List<CharacterData> accessibleCharacterDatas;
    List<CovenantData> sortedCovenantDatas;

    [Header( "NOTE: The following lists are automatically maintained" )]
    [SerializeField] List<CardData> cardDatas = new List<CardData>();
    [SerializeField] List<CollectableRelicData> collectableRelicDatas = new List<CollectableRelicData>();
    [SerializeField] List<SinsData> sinsDatas = new List<SinsData>();
    [SerializeField] List<CovenantData> covenantDatas = new List<CovenantData>();
    [SerializeField] List<MutatorData> mutatorDatas = new List<MutatorData>();
    [SerializeField] List<PyreArtifactData> pyreArtifactDatas = new List<PyreArtifactData>();
    [SerializeField] List<EndlessMutatorData> endlessMutatorDatas = new List<EndlessMutatorData>();
    [SerializeField] List<SpChallengeData> spChallengeDatas = new List<SpChallengeData>();
    [SerializeField] List<EnhancerData> enhancerDatas = new List<EnhancerData>();
    [SerializeField] List<TrainData> trainDatas = new List<TrainData>();
    [SerializeField] List<RoomData> roomDatas = new List<RoomData>();
    [SerializeField] List<CharacterData> characterDatas = new List<CharacterData>();
    [SerializeField] List<ClassData> classDatas = new List<ClassData>();
    [SerializeField] List<GrantableRewardData> rewardDatas = new List<GrantableRewardData>();
    /// <summary>
    /// This list has no SerializeField, so generated rewards exist only in memory. It is still
    /// yielded by GetDataLists, so HasExistingDataWithSameID also checks generated rewards.
    /// </summary>
    List<GrantableRewardData> rewardDatasRuntime = new List<GrantableRewardData>();
    [SerializeField] List<StoryCharacterData> storyCharacterDatas = new List<StoryCharacterData>();
    [SerializeField] List<StoryEventData> storyEventDatas = new List<StoryEventData>();
    [SerializeField] List<MapNodeData> mapNodeDatas = new List<MapNodeData>();
    [SerializeField] List<TrialData> trialDatas = new List<TrialData>();
    [SerializeField] List<CardUpgradeData> cardUpgradeDatas = new List<CardUpgradeData>();
    [SerializeField] List<ScenarioData> scenarioDatas = new List<ScenarioData>();
    [SerializeField] List<BackgroundData> backgroundDatas = new List<BackgroundData>();
    [SerializeField] List<LansaLix.DialogueData> dialogueDatas = new List<LansaLix.DialogueData>();
    [SerializeField] List<SoulData> soulDatas = new List<SoulData>();
    [SerializeField] List<GameData> miscDatas = new List<GameData>();

    /// <summary>
    /// Maps an ID to the result of its first lookup, including null for a miss, so an unknown ID is
    /// not rescanned. It is only consulted while the application is playing.
    /// </summary>
    Dictionary<string, CardUpgradeData> cardUpgradeDatasCache = new Dictionary<string, CardUpgradeData>();

    /// <summary>
    /// Yields the live lists themselves, not copies, in a fixed order. A new data list must be
    /// added here for duplicate-ID checks to include it.
    /// </summary>
    public IEnumerable<IEnumerable<GameData>> GetDataLists()
    {
        yield return cardDatas;
        yield return collectableRelicDatas;
        yield return sinsDatas;
        yield return covenantDatas;
        yield return mutatorDatas;
        yield return pyreArtifactDatas;
        yield return endlessMutatorDatas;
        yield return spChallengeDatas;
        yield return enhancerDatas;
        yield return trainDatas;
        yield return roomDatas;
        yield return characterDatas;
        yield return classDatas;
        yield return rewardDatas;
        yield return rewardDatasRuntime;
        yield return storyCharacterDatas;
        yield return storyEventDatas;
        yield return mapNodeDatas;
        yield return trialDatas;
        yield return cardUpgradeDatas;
        yield return scenarioDatas;
        yield return backgroundDatas;
        yield return dialogueDatas;
        yield return soulDatas;
        yield return miscDatas;
    }

    public BalanceData GetBalanceData() { return balanceData; }
    public RewardDataList GetStoryRewardList() { return storyRewardList; }
    public LansaLix.DialogueCollectionData GetDialogueCollectionData() => dialogueCollectionData;
    public RunStatsData GetRunStatsData() => runStatsData;
    public ChallengeCovenantDisplayData GetChallengeCovenantDisplayData() => challengeCovenantDisplayData;
    public DifficultyTierDisplayData GetDifficultyTierDisplayData() => difficultyTierDisplayData;
    /// <summary>
    /// The serialized list is returned as-is under a read-only interface; no copy is made.
    /// </summary>
    public IReadOnlyList<TrainData> GetAllTrainData() { return trainDatas; }
    public IReadOnlyList<RoomData> GetAllRoomData() { return roomDatas; }

    public IReadOnlyList<CardData> GetAllCardData() { return cardDatas; }
    public CardData FindCardData( string id ) { return FindData( id, cardDatas ); }
    public CardData FindCardDataByName( string name ) { return FindDataByName( name, cardDatas ); }

    public IReadOnlyList<CollectableRelicData> GetAllCollectableRelicData() { return collectableRelicDatas; }
    public CollectableRelicData FindCollectableRelicData( string id ) { return FindData( id, collectableRelicDatas ); }
    public CollectableRelicData FindCollectableRelicDataByName( string name ) { return FindDataByName( name, collectableRelicDatas ); }

    public IReadOnlyList<SinsData> GetAllSinsDatas() { return sinsDatas; }
    public SinsData FindEnemySinsData( string id ) { return FindData( id, sinsDatas ); }

    public IReadOnlyList<CovenantData> GetAllCovenantDatas() { return covenantDatas; }
    /// <summary>
    /// For each covenant unlocked at or below the level, the covenant named by its DisablesCovenant
    /// ID is collected. For example, at level 3 a covenant with level 2 and DisablesCovenant "B"
    /// puts B in the result. IDs that resolve to nothing are skipped. Duplicates are not removed if
    /// two covenants disable the same one.
    /// </summary>
    public IReadOnlyList<CovenantData> GetAllDisabledCovenantsForLevel(int ascensionLevel)
    {
        List<CovenantData> disabledCovenants = new List<CovenantData>( 10 );
        
        // balanceData must be assigned, because it is dereferenced before any check.
        CovenantData ftueCovenant = balanceData.GetFtueCovenant();
        foreach ( var covenant in covenantDatas )
        {
            // The match is by ID, so any covenant sharing the FTUE covenant's ID is left out too.
            if ( ftueCovenant != null && covenant.GetID() == ftueCovenant.GetID() )
                continue;

            if ( covenant.AscensionLevel <= ascensionLevel && !string.IsNullOrEmpty( covenant.DisablesCovenant ) )
            {
                CovenantData foundCovenant = FindCovenantData( covenant.DisablesCovenant );
                if (foundCovenant != null)
                    disabledCovenants.Add( foundCovenant );
            }
        }

        // Keep custom covenants at the top of disabled list
        if (disabledCovenants.Count > 0)
            disabledCovenants = disabledCovenants.OrderBy(cd => cd.IsAscension).ThenBy(cd => cd.IsAscension ? cd.AscensionLevel : cd.GetUnlockLevel()).ToList();

        return disabledCovenants;
    }

    public IReadOnlyList<CovenantData> GetAllCovenantsForLevel( int ascensionLevel, bool includeDisabledCovenants = false )
    {
        List<CovenantData> covenantsForLevel = new List<CovenantData>( 10 );
        // When disabled covenants are included, the disabled list is never read, so an empty
        // placeholder avoids computing it.
        var disabledCovenants = includeDisabledCovenants ? new List<CovenantData>() : GetAllDisabledCovenantsForLevel( ascensionLevel );
        CovenantData ftueCovenant = balanceData.GetFtueCovenant();
        foreach (var covenant in covenantDatas)
        {
            if (ftueCovenant != null && covenant.GetID() == ftueCovenant.GetID())
                continue;

            if ( covenant.AscensionLevel <= ascensionLevel)
            {
                if (!includeDisabledCovenants)
                {
                    // Contains matches the same instances, because FindCovenantData returns
                    // objects taken from covenantDatas itself.
                    if( !disabledCovenants.Contains( covenant ) )
                        covenantsForLevel.Add(covenant);
                }
                else
                    covenantsForLevel.Add( covenant );
            }
        }

        // Keep custom covenants at the top, ordered by required AA level then unlock level
        if (covenantsForLevel.Count > 0)
            covenantsForLevel = covenantsForLevel.OrderBy(cd => cd.IsAscension).ThenBy(cd => cd.IsAscension ? cd.AscensionLevel : cd.GetUnlockLevel()).ToList();

        return covenantsForLevel;
    }

    /// <summary>
    /// Returns the first covenant in list order with IsAscension set and exactly this level, or
    /// null if there is none.
    /// </summary>
    public CovenantData GetAscensionCovenantForLevel( int ascensionLevel )
    {
        CovenantData ftueCovenant = balanceData.GetFtueCovenant();
        foreach (var covenant in covenantDatas)
        {
            if (ftueCovenant != null && covenant.GetID() == ftueCovenant.GetID())
                continue;

            if (covenant.IsAscension && covenant.AscensionLevel == ascensionLevel)
            {
                return covenant;
            }
        }
        return null;
    }

    public CovenantData FindCovenantData( string id ) { return FindData( id, covenantDatas ); }

    public IReadOnlyList<MutatorData> GetAllMutatorData() { return mutatorDatas; }
    public MutatorData FindMutatorData( string id ) { return FindData( id, mutatorDatas ); }
    public PyreArtifactData FindPyreArtifactData( string id ) { return FindData( id, pyreArtifactDatas ); }
    public IReadOnlyList<PyreArtifactData> GetAllPyreArtifactDatas() { return pyreArtifactDatas; }

    public EndlessMutatorData FindEndlessMutatorData( string id ) { return FindData( id, endlessMutatorDatas ); }
    public EndlessMutatorData FindEndlessMutatorDataByName( string name ) { return FindDataByName( name, endlessMutatorDatas ); }

    public IReadOnlyList<SpChallengeData> GetAllSpChallengeDatas() { return spChallengeDatas; }
    public SpChallengeData FindSpChallengeData( string id ) { return FindData( id, spChallengeDatas ); }

    public List<EnhancerData> GetAllEnhancerData() { return enhancerDatas; }
    public EnhancerData FindEnhancerData( string id ) { return FindData( id, enhancerDatas ); }
    public EnhancerData FindEnhancerDataByName( string name ) { return FindDataByName( name, enhancerDatas ); }

    public IReadOnlyList<SoulData> GetAllSoulDatas() { return soulDatas; }
    public SoulData FindSoulData( string id ) { return FindData( id, soulDatas ); }
    public SoulData FindSoulDataByName( string name ) { return FindDataByName( name, soulDatas ); }

    public TrainData FindTrainData( string id ) { return FindData( id, trainDatas ); }
    public RoomData FindRoomData( string id ) { return FindData( id, roomDatas ); }

    public CharacterData FindCharacterData( string id ) { return FindData( id, characterDatas ); }
    public ClassData FindClassData( string id ) { return FindData( id, classDatas ); }

    public IReadOnlyList<ClassData> GetAllClassDatas() { return classDatas; }

    /// <summary>
    /// The serialized rewards are searched before generated ones, so an ID present in both resolves
    /// to the serialized asset.
    /// </summary>
    public GrantableRewardData FindRewardData( string id ) 
    {
        GrantableRewardData data = FindData( id, rewardDatas );
        return data ?? FindData( id, rewardDatasRuntime );
    }

    public GrantableRewardData FindRewardDataByName( string name )
    {
        GrantableRewardData data = FindDataByName( name, rewardDatas );
        return data ?? FindDataByName( name, rewardDatasRuntime );
    }

    public IReadOnlyList<CharacterData> GetAllCharacterData() { return characterDatas; }
    public MapNodeData FindMapNodeData( string id ) { return FindData( id, mapNodeDatas ); }

    public IReadOnlyList<StoryEventData> GetAllStoryEventData() { return storyEventDatas; }
    public StoryEventData FindStoryEventData( string id ) { return FindData( id, storyEventDatas ); }
    public StoryEventData FindStoryEventDataByName( string name ) { return FindDataByName( name, storyEventDatas ); }

    public TrialData FindTrialData( string id ) { return FindData( id, trialDatas ); }

    public IReadOnlyList<CardUpgradeData> GetAllCardUpgradeData() { return cardUpgradeDatas; }
    public CardUpgradeData FindCardUpgradeData( string id ) { return FindData( id, cardUpgradeDatas, cardUpgradeDatasCache ); }

    public IReadOnlyList<ScenarioData> GetAllScenarioDatas() { return scenarioDatas; }
    public ScenarioData FindScenarioData(string id) { return FindData(id, scenarioDatas); }
    public ScenarioData FindScenarioDataByName(string name) { return FindDataByName(name, scenarioDatas); }
    public DialogueData FindDialogueData(string id, bool expectToFind = false) { return FindData(id, dialogueDatas, null, expectToFind); }
    public IReadOnlyList<DialogueData> GetAllDialogueDatas() { return dialogueDatas; }

    /// <summary>
    /// The categories are tried in this fixed order and the first hit wins. An ID shared by, say, a
    /// collectable relic and a covenant returns the relic.
    /// </summary>
    public RelicData FindRelicData( string id )
    {
        RelicData relic = FindCollectableRelicData( id );
        relic ??= FindEnemySinsData( id );
        relic ??= FindCovenantData( id );
        relic ??= FindMutatorData( id );
        relic ??= FindPyreArtifactData( id );
        relic ??= FindEndlessMutatorData( id );
        relic ??= FindEnhancerData( id );

        return relic;
    }

    /// <summary>
    /// If playing with a cache, the lookup goes through FindDataInCache; otherwise it scans the
    /// list and compares IDs with ordinal string equality, skipping null entries. A null or empty
    /// ID returns null without scanning. When expectToFind is set, a miss is logged as an error
    /// before returning null.
    /// </summary>
    T FindData<T>( string id, List<T> list, Dictionary<string, T> cache = null, bool expectToFind = false ) where T : GameData
    {
        // After warmup the cache should be more efficient than looping through list
        if( Application.isPlaying && cache != null )
        {
            // FindDataInCache calls back into FindData without a cache, so this cannot recurse
            // more than once.
            T data = FindDataInCache<T>( id, list, cache );
            if( data != null )
                return data;
        }
        else if( !string.IsNullOrEmpty( id ) )
        {
            for( int i = 0; i < list.Count; i++ )
            {
                var entry = list[i];
                if( entry != null && entry.GetID() == id )
                    return entry;
            }
        }

        if( expectToFind )
        {
            // Reached for every miss, including a cached null, so repeated failing lookups log
            // each time.
            Log.Error( LogGroups.Gameplay, $"FindData failed to find {typeof( T )}: {id}" );
        }

        return null;
    }

    T FindDataInCache<T>( string id, List<T> list, Dictionary<string, T> cache ) where T : GameData
    {
        if( string.IsNullOrEmpty( id ) )
            return null;

        // The first lookup of an ID scans the list and stores the result, even when it is null.
        // Later lookups return the stored value, so an entry added to the list afterwards under
        // that ID stays invisible to this cache.
        if( !cache.TryGetValue( id, out T data ) )
        {
            // IMPORTANT! Do not set "expectToFind = true" here - it will cause failures where returing null is legitimate
            data = FindData( id, list );
            cache.Add( id, data );
        }

        return data;
    }

    /// <summary>
    /// Compares the Unity asset name, not the ID, ordinally and ignoring case; for example,
    /// "fireball" matches an asset named "Fireball". The first match in list order is returned.
    /// </summary>
    T FindDataByName<T>( string nameToFind, List<T> list, bool expectToFind = false ) where T : GameData
    {
        if( !string.IsNullOrEmpty( nameToFind ) )
        {
            for( int i = 0; i < list.Count; i++ )
            {
                var entry = list[i];
                if( entry != null && entry.name.Equals( nameToFind, StringComparison.OrdinalIgnoreCase ) )
                    return entry;
            }
        }

        if( expectToFind )
        {
            Log.Error( LogGroups.Gameplay, $"FindDataByName failed to find {typeof( T )}: {nameToFind}" );
        }

        return null;
    }

    /// <summary>
    /// Returns true when any other asset in any list reports the same ID. The reference check keeps
    /// an asset that is already listed from matching itself.
    /// </summary>
    public bool HasExistingDataWithSameID( GameData data )
    {
        if( data == null )
            return false;

        foreach( IEnumerable<GameData> list in GetDataLists() )
        {
            foreach( GameData existingData in list )
            {
                // Need to compare identity here because some assets have the same ID but are actually different assets
                if( existingData != null && existingData != data && existingData.GetID() == data.GetID() )
                {
                    return true;
                }
            }
        }

        return false;
    }

    public Dictionary<string, StoryCharacterData> GetStoryCharacterDatasById()
    {
        // ToDictionary throws if two story characters share a characterId or if an id is null, and
        // a null list entry throws when its characterId is read.
        return storyCharacterDatas.ToDictionary( c => c.characterId, c => c );
    }

    /// <summary>
    /// Combines rewards reachable from the run's random map node containers with every reward in
    /// the story list. The HashSet collapses repeats.
    /// </summary>
    public HashSet<GrantableRewardData> CollectAllAccessibleRewards( bool endless, bool regionRun )
    {
        HashSet<GrantableRewardData> allRewards = new HashSet<GrantableRewardData>();

        List<MapNodeBucketContainer> containers = balanceData.GetRunData( false, endless, regionRun ).GetRandomMapNodeData();
        foreach( var container in containers )
        {
            container.CollectAllPossibleRewardDatas( allRewards );
        }

        if( storyRewardList?.Rewards != null )
        {
            foreach( var reward in storyRewardList.Rewards )
            {
                reward?.GatherAllPossibleRewards( allRewards );
            }
        }

        // Null is removed once at the end, after all collectors have added to the set.
        allRewards.Remove( null );
        return allRewards;
    }

    // Only collectable cards
    public List<CardData> CollectAllAccessibleCardDatas()
    {
        // The first built list is returned on every later call.
        if( !accessibleCardDatas.IsNullOrEmpty() )
            return accessibleCardDatas;

        accessibleCardDatas = new List<CardData>();
        foreach( var cardData in cardDatas )
        {
            if( cardData.ShouldAppearInLogbook() )
                accessibleCardDatas.Add( cardData );
        }

        return accessibleCardDatas;
    }

    // Only collectable relics
    public List<CollectableRelicData> CollectAllAccessibleRelicDatas( SaveManager saveManager )
    {
        // The cached list is returned regardless of the saveManager passed in, so the endless and
        // region flags from the first call decide its contents.
        if( !accessibleRelicDatas.IsNullOrEmpty() )
            return accessibleRelicDatas;

        HashSet<CollectableRelicData> allRelicDatas = new HashSet<CollectableRelicData>();
        {
            HashSet<GrantableRewardData> allRewardDatas = CollectAllAccessibleRewards( saveManager.IsEndlessRun, saveManager.IsRegionRun );

            foreach( var rewardData in allRewardDatas )
            {
                if( rewardData is RelicRewardData relicReward )
                {
                    // Only relic rewards flagged as compendium-accessible count, and only when
                    // their relic is a CollectableRelicData rather than another RelicData kind.
                    if( relicReward.IsCompendiumAccesible && relicReward.GetRelicData() is CollectableRelicData relicData )
                    {
                        allRelicDatas.Add( relicData );
                    }
                }
                else if( rewardData is RelicDraftRewardData relicDraftReward )
                {
                    relicDraftReward.CollectAllRelics( allRelicDatas );
                }
            }
        }

        // This pass walks every serialized reward, not only the accessible ones gathered above, so
        // hoard relics from any draft reward are included.
        foreach( var rewardData in rewardDatas )
        {
            if (rewardData is RelicDraftRewardData relicDraftReward) {
                relicDraftReward.CollectAllDragonsHoardRelics( allRelicDatas );
            }
        }

        // Handle blacksmith consumption replacement
        foreach (BalanceData.CollectableRelicDataSubstitution subSet in balanceData.GetCollectableRelicDataSubstitutions())
        {
            if (allRelicDatas.Contains(subSet.RelicToSubstitute))
            {
                allRelicDatas.Remove(subSet.RelicToSubstitute);
                allRelicDatas.Add(subSet.RelicToSubstituteWith);
            }
        }

        allRelicDatas.Remove( null );
        // The list comes from a HashSet, so its order follows the set, not the asset lists.
        accessibleRelicDatas = allRelicDatas.ToList();
        return accessibleRelicDatas;
    }

    // Only accessible enemies (not hidden in logbook)
    public List<CharacterData> CollectAllAccessibleEnemyCharacterDatas()
    {
        // Like the other accessible lists, this one is built once and reused.
        if( !accessibleCharacterDatas.IsNullOrEmpty() )
            return accessibleCharacterDatas;

        HashSet<CharacterData> allCharacterDatas = new HashSet<CharacterData>();
        {
            // Archived scenarios contribute no characters.
            foreach( var scenarioData in scenarioDatas )
            {
                if( !scenarioData.IsArchived )
                    scenarioData.CollectReferencedCharacters( allCharacterDatas );
            }

            // if a seen character data references any other characters, add those too
            CharacterData.AddCharactersReferencedByCharacters( allCharacterDatas );
        }

        accessibleCharacterDatas = allCharacterDatas.ToList();
        // Remove any unwanted characters by flag
        for (int i = accessibleCharacterDatas.Count - 1; i >= 0; i--)
        {
            if (accessibleCharacterDatas[i].GetHideInLogbook())
                accessibleCharacterDatas.RemoveAt(i);
        }
        return accessibleCharacterDatas;
    }

    public void ClearGeneratedGrantableRewards()
    {
        // Unity's Destroy removes the objects at the end of the frame. Clearing the list stops
        // FindRewardData and GetDataLists from returning them afterwards.
        foreach( var rewardData in rewardDatasRuntime )
            Destroy( rewardData );

        rewardDatasRuntime.Clear();
    }

    public void AddGeneratedGrantableReward( GrantableRewardData data )
    {
        // No null, duplicate or ID-clash check is made here. HasExistingDataWithSameID can be
        // called first to detect an ID clash.
        rewardDatasRuntime.Add( data );
    }
}
