using LansaLix;
using LansaLix.Logging;

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.Profiling;

#if UNITY_EDITOR
using UnityEditor;
#endif

public class AssetLoadingManager : MonoBehaviour, IProvider, IClient {
    private readonly bool neverUnloadCardsAndCharacters = false;

    public enum AssetStatus {
        Init,
        Loading,
        Loaded,
        Failed,
    }

    [Flags]
    public enum LoadLayer {
        Default                 = 1 << 0,   // Stuff that we load when we boot up the DevPlayer
        Logbook                 = 1 << 1,   // Loaded by the 'Logbook' part of the game
        RunSummary              = 1 << 2,   // Loaded by RunSummaryCoordinator
        RunSetup                = 1 << 3,   // Loaded by RunSetup
        ChallengeProgress       = 1 << 4,   // Loaded by ChallengeProgressManager
        ChallengeDetails        = 1 << 5,   // Loaded by ChallengeDetailsManger
        CharacterDialogue       = 1 << 6,   // Loaded by StoryEventVisualsManager
        StoryEvent              = 1 << 7,   // Loaded by StoryEventVisualsManager
    }

    private class OwnerInfo {
        public IAddressableAssetOwner owner;
        public LoadLayer loadLayers;
    
        public OwnerInfo(IAddressableAssetOwner owner, LoadLayer loadLayers) {
            this.owner = owner;
            this.loadLayers = loadLayers;
        }
    }

    private class AssetInfo {
        public Hash128      runtimeKey;
        public UnityEngine.Object     asset;
        public AddressableAssetPrefab.PrefabType prefabType;
        public int          ownerCount;
        public int          instCount;
        public AssetStatus  status;
        public bool         allowDanglingInstances;
        public int          prefabId;
        public string       assetDebugName;
    
        public AssetInfo(AssetReference assetRef, int prefabId) {
            this.runtimeKey = assetRef.RuntimeKey;
            this.assetDebugName = assetRef.DebugName;
            this.ownerCount = 1;
            this.prefabId = prefabId;
        }

        public bool Loading => this.status == AssetStatus.Loading;
        public bool Loaded => this.status == AssetStatus.Loaded;
        public bool Failed => this.status == AssetStatus.Failed;
    }

    private class AsyncOpFailed<T> : AsyncOperationBase<T> where T : UnityEngine.Object {
        public AsyncOpFailed<T> Init(AssetReferenceT<T> assetRef) {
            this.Key = assetRef.RuntimeKey;
            m_Result = default;
            m_Status = AsyncOperationStatus.Failed;
            return this;
        }
    }

    private HashSet<IAddressableAssetOwner> _assetOwnersLoaded = new HashSet<IAddressableAssetOwner>();
    private Dictionary<IAddressableAssetOwner, OwnerInfo> _assetOwnerInfos = new Dictionary<IAddressableAssetOwner, OwnerInfo>();
    private Dictionary<Hash128, AssetInfo> _assetsLoaded = new Dictionary<Hash128, AssetInfo>(200);
    private Dictionary<GameObject, AssetInfo> _prefabAssetsLoaded = new Dictionary<GameObject, AssetInfo>(200);
    private int _nextPrefabId = 1;
    
    [SerializeField] private AssetLoadingData _assetLoadingData;

    private bool _allLoaded;
    private bool _loading;
    private int _numLoadingTasksRunning;

    // It's a waste to unload this bundle, it will be reloaded by the next run.
    private bool _hasLoadedBundlesAlwaysLoaded;

    public const int PrefabIdNone = 0;

    private GameVFXManager _gameVfxManager;
    
    private static AssetLoadingManager _singletonInst;

    public static bool SuppressLogs { get; set; }

    public void Start() {
        _singletonInst = this;

        DepInjector.AddProvider(this);
        _assetLoadingData.BundlesAlwaysLoaded.RegisterHook();

        // Listen to signals that are sent when a bundle is loaded or unloaded
        CachedProvider.bundleLoadedSignal += OnBundleLoaded;
        CachedProvider.bundleUnloadedSignal += OnBundleUnloaded;

        // The pools are initialized with bigger sizes because we generally have these big lists 
        GenericPools.GetListPool<AssetReference>().SetMaxExpectedSize(2000);
    }

    private void OnDestroy() {
        // Stop listening to the bundle loaded and unloaded signals
        CachedProvider.bundleLoadedSignal -= OnBundleLoaded;
        CachedProvider.bundleUnloadedSignal -= OnBundleUnloaded;

        DepInjector.Remove(this);
    }

    public static AssetLoadingManager GetInst() {
        return _singletonInst;
    }

    public static string ModifyAssetBundlePath(string path) {
        if (path.StartsWith("DlcLoadPath", StringComparison.InvariantCultureIgnoreCase)) {
            string[] pathSegments = path.Split(new char[] { '/', '\\' },StringSplitOptions.RemoveEmptyEntries);

            if (pathSegments.Length >= 5 
                && pathSegments[0].Equals("DlcLoadPath", StringComparison.InvariantCultureIgnoreCase) 
                && pathSegments[3].StartsWith("DLC_") 
                && int.TryParse(pathSegments[3].Substring("DLC_".Length), out int dlcIndex)
                && Enum.IsDefined(typeof(DLC),dlcIndex)) {
                path = Path.Combine(AppManager.PlatformServices.GetDlcRuntimePath((DLC)dlcIndex), Path.Combine(pathSegments.Skip(1).ToArray()));
            }
        }

        return path;
    }

    public bool IsLoading() {
        return this._loading;
    }

    public delegate bool DoesOwnerPassFilter(IAddressableAssetOwner owner);

    public void LoadClassSelectionAssets(DoesOwnerPassFilter filterFn, LoadLayer loadLayer, Action callback = null) {
        this.LoadOwners(
            callback,
            collectOwners: (HashSet<IAddressableAssetOwner> ownersToLoad) => {
                this.CollectClassSelectionAssets(ownersToLoad);
            },
            doesPassFilterFn: filterFn,
            collectPotentiallyUnload: (HashSet<IAddressableAssetOwner> ownersToUnload) => {
                // We didn't load anything in the Default layer, so nothing will get unloaded.
            },
            collectDefinitelyUnload: null,
            loadLayer: loadLayer);
    }

    public void UnloadClassSelectionAssets(LoadLayer loadLayer) {
        if (!neverUnloadCardsAndCharacters) {
            HashSet<IAddressableAssetOwner> ownersToUnload = new HashSet<IAddressableAssetOwner>();
            this.CollectClassSelectionAssets(ownersToUnload);
            this.UnloadAll(ownersToUnload, loadLayer, force: true);
        }
    }

    private void CollectClassSelectionAssets(HashSet<IAddressableAssetOwner> ownersToCollect) {
        foreach (ClassData classData in _assetLoadingData.AllGameData.GetBalanceData().GetClassDatas()) {
            ownersToCollect.UnionWith(classData.GetAllChampionCards());
            ownersToCollect.UnionWith(classData.GetAllStarterCards());
        }
    }

    public void LoadClassAssets(
        ClassData mainClass,
        ClassData subClass,
        List<CardData> cardsInDeck,
        List<CardData> storyCards,
        List<CardData> relicCards,
        List<CardData> alwaysLoadedCards,
        IReadOnlyList<CardState> boxedCardStates,
        SaveManager saveManager,
        DoesOwnerPassFilter filterFn,
        Action callback = null) {
        this.LoadOwners(
            callback,
            collectOwners: (HashSet<IAddressableAssetOwner> ownersToLoad) => {
                HashSet<CardData> cardsToLoad = new HashSet<CardData>();
                foreach (CardPool alwaysLoadPool in _assetLoadingData.CardPoolsAlwaysLoad) {
                    for (int i = 0; i < alwaysLoadPool.GetNumCards(); ++i) {
                        cardsToLoad.Add(alwaysLoadPool.GetCardAtIndex(i));
                    }
                }

                foreach (CardPool cardPool in _assetLoadingData.CardPoolsAll) {
                    cardsToLoad.UnionWith(CardPoolHelper.GetCardsToLoadForClass(cardPool, mainClass, subClass, saveManager));
                }

                if (cardsInDeck != null) {
                    cardsToLoad.UnionWith(cardsInDeck);
                }

                if (relicCards != null) {
                    cardsToLoad.UnionWith(relicCards);
                }

                if (alwaysLoadedCards != null) {
                    cardsToLoad.UnionWith(alwaysLoadedCards);
                }

                foreach (CardState cardState in boxedCardStates) {
                    cardsToLoad.Add(saveManager.GetAllGameData().FindCardData(cardState.GetCardDataID()));
                }
                
                CardData.AddCardsReferencedByCards(cardsToLoad, _assetLoadingData.BalanceData);
                
                ownersToLoad.UnionWith(cardsToLoad);

                // Also load the card vfx
                foreach (CardData card in cardsToLoad) {
                    ownersToLoad.Add(card.OrNull()?.VfxAddressablesOwner);
                }
            },
            doesPassFilterFn: filterFn,
            collectPotentiallyUnload: (HashSet<IAddressableAssetOwner> ownersToUnload) => {
                if (!neverUnloadCardsAndCharacters) {
                    this.CollectLoaded<CardData>(ownersToUnload);
                    this.CollectLoaded<CardData.VfxOwner>(ownersToUnload);
                }
            },
            collectDefinitelyUnload: null,
            loadLayer: LoadLayer.Default);
    }

    public void LoadAdditionalCards(
        List<CardData> additionalCards,
        bool loadSpawnedCharacters = true,
        bool loadCardVfx = true,
        DoesOwnerPassFilter filterFn = null,
        Action callback = null) {
        this.LoadOwners(
            callback,
            collectOwners: (HashSet<IAddressableAssetOwner> ownersToLoad) => {
                HashSet<CardData> cardsToLoad = new HashSet<CardData>(additionalCards);
                CardData.AddCardsReferencedByCards(cardsToLoad, _assetLoadingData.BalanceData);
                ownersToLoad.UnionWith(cardsToLoad);

                if (loadSpawnedCharacters) {
                    HashSet<CharacterData> charactersToLoad = new HashSet<CharacterData>();
                    foreach (CardData cardData in cardsToLoad) {
                        cardData.CollectReferencedCharacters(charactersToLoad, _assetLoadingData.BalanceData);
                    }

                    CharacterData.AddCharactersReferencedByCharacters(charactersToLoad);

                    ownersToLoad.UnionWith(charactersToLoad);
                }

                if (loadCardVfx) {
                    foreach (CardData cardData in cardsToLoad) {
                        ownersToLoad.Add(cardData.OrNull()?.VfxAddressablesOwner);
                    }
                }
            },
            doesPassFilterFn: filterFn,
            collectPotentiallyUnload: null,
            collectDefinitelyUnload: null,
            loadLayer: LoadLayer.Default);
    }

    public void LoadAdditionalCharacters(
        List<CharacterData> additionalCharacters,
        bool loadCharacterVfx = true,
        AssetLoadingManager.DoesOwnerPassFilter filterFn = null,
        Action callback = null) {
        this.LoadOwners(
            callback,
            collectOwners: (HashSet<IAddressableAssetOwner> ownersToLoad) => {
                HashSet<CharacterData> charactersToLoad = new HashSet<CharacterData>(additionalCharacters);
                CharacterData.AddCharactersReferencedByCharacters(charactersToLoad);
                ownersToLoad.UnionWith(charactersToLoad);

                if (loadCharacterVfx) {
                    foreach (CharacterData characterData in additionalCharacters) {
                        ownersToLoad.Add(characterData.OrNull()?.VfxAddressablesOwner);
                    }
                }
            },
            doesPassFilterFn: filterFn,
            collectPotentiallyUnload: null,
            collectDefinitelyUnload: null,
            loadLayer: LoadLayer.Default);
    }

    public void LoadTrainAssets(TrainData trainData, List<RoomData> roomDatas, DoesOwnerPassFilter filterFn, Action callback = null) {
        HashSet<IAddressableAssetOwner> roomsToLoad = new HashSet<IAddressableAssetOwner>();
        roomsToLoad.Add(trainData.GetPyreRoom());
        roomsToLoad.UnionWith(roomDatas);

        HashSet<IAddressableAssetOwner> roomsLoaded = new HashSet<IAddressableAssetOwner>();
        this.CollectLoaded<RoomData>(roomsLoaded);

        bool unloadAllRooms = !roomsToLoad.SetEquals(roomsLoaded);

        this.LoadOwners(
            callback,
            collectOwners: (HashSet<IAddressableAssetOwner> ownersToLoad) => {
                ownersToLoad.Add(trainData);

                if (unloadAllRooms) {
                    ownersToLoad.UnionWith(roomsToLoad);
                }
            },
            doesPassFilterFn: filterFn,
            collectPotentiallyUnload: (HashSet<IAddressableAssetOwner> ownersToUnload) => {
                this.CollectLoaded<TrainData>(ownersToUnload);
            },
            collectDefinitelyUnload: (HashSet<IAddressableAssetOwner> ownersToUnload) => {
                if (unloadAllRooms) {
                    ownersToUnload.UnionWith(roomsLoaded);
                }
            },
            loadLayer: LoadLayer.Default);
    }

    public void LoadScenarioAssets(
        ScenarioData scenarioData,
        CharacterData bossCharacterData,
        CharacterData pyreCharacterData,
        BossRoomVfxData bossRoomVfxData,
        IReadOnlyList<CharacterData> relicCharacters,
        IReadOnlyList<CardState> boxedCardStates,
        ICollection<CharacterSubstitution> characterSubstitutions,
        TrialData currentTrialData,
        RunData runData,
        DoesOwnerPassFilter filterFn,
        Action callback = null) {
        HashSet<CharacterData> charactersToLoad = new HashSet<CharacterData>();
        HashSet<CharacterData> enemyCharacters = new HashSet<CharacterData>();

        // ALWAYS LOADED CHARACTERS
        charactersToLoad.UnionWith(_assetLoadingData.CharactersAlwaysLoad);
        charactersToLoad.Add(pyreCharacterData);

        // ALL CARDS
        foreach (var owner in CollectLoaded<CardData>()) {
            (owner as CardData).CollectReferencedCharacters(charactersToLoad, _assetLoadingData.BalanceData);
        }

        // RELIKS
        charactersToLoad.UnionWith(relicCharacters);

        // BOXED CARDS
        CharacterData.CollectReferencedBoxedCardCharacters(charactersToLoad, boxedCardStates);

        // SIN TRIAL
        currentTrialData.OrNull()?.Sin.CollectReferencedCharacters(enemyCharacters);

        // RUN
        runData.CollectReferencedCharacters(enemyCharacters);

        // SCENARIO
        scenarioData.CollectReferencedCharacters(enemyCharacters);

        charactersToLoad.UnionWith(enemyCharacters);

        //Replaces relevant Characters from the Character list with CharacterSubstitution
        ReplaceCharactersWithSubstitutions(charactersToLoad, characterSubstitutions);

        //Replaces relevant Characters from the Enemy Character list with CharacterSubstitution
        ReplaceCharactersWithSubstitutions(enemyCharacters, characterSubstitutions);

        //check if there are characters references
        CharacterData.AddCharactersReferencedByCharacters(charactersToLoad);

        CharacterData.AddCharactersReferencedByCharacters(enemyCharacters);

        this.LoadOwners(
            callback,
            collectOwners: (HashSet<IAddressableAssetOwner> ownersToLoad) => {
                ownersToLoad.UnionWith(charactersToLoad);
                ownersToLoad.Add(scenarioData.GetBackgroundData());

                // Also load the character vfx
                foreach (CharacterData characterData in charactersToLoad) {
                    ownersToLoad.Add(characterData.OrNull()?.VfxAddressablesOwner);
                }

                ownersToLoad.Add(bossRoomVfxData.FindAffinityVfxData(bossCharacterData?.GetBossTitanAffinity() ?? TitanAffinity.Entropy));
            },
            doesPassFilterFn: filterFn,
            collectPotentiallyUnload: (HashSet<IAddressableAssetOwner> ownersToUnload) => {
                if (!neverUnloadCardsAndCharacters) {
                    this.CollectLoaded<CharacterData>(ownersToUnload);
                    this.CollectLoaded<CharacterData.VfxOwner>(ownersToUnload);
                }

                this.CollectLoaded<BackgroundData>(ownersToUnload);
                this.CollectLoaded<BossRoomAffinityVfxData>(ownersToUnload);
            },
            collectDefinitelyUnload: (HashSet<IAddressableAssetOwner> ownersToUnload) => {
                if (!neverUnloadCardsAndCharacters) {
                    HashSet<CharacterData> idleCharacters = charactersToLoad.Except(enemyCharacters).ToHashSet();
                    this.CollectLoaded<CharacterData>(ownersToUnload);
                    ownersToUnload.ExceptWith(idleCharacters);
                }
            },
            loadLayer: LoadLayer.Default);
    }

    public void LoadCharacterFromCard(CardData card, bool loadCharacterVfx, Action callback = null) {
        this.LoadOwners(
            callback,
            collectOwners: (HashSet<IAddressableAssetOwner> ownersToLoad) => {
                HashSet<CharacterData> charactersToLoad = new HashSet<CharacterData>();
                card.CollectReferencedCharacters(charactersToLoad, _assetLoadingData.BalanceData);
                ownersToLoad.UnionWith(charactersToLoad);

                if (loadCharacterVfx) {
                    foreach (CharacterData characterData in charactersToLoad) {
                        ownersToLoad.Add(characterData.OrNull()?.VfxAddressablesOwner);
                    }
                }
            },
            doesPassFilterFn: null,
            collectPotentiallyUnload: null,
            collectDefinitelyUnload: null,
            loadLayer: LoadLayer.Default);
    }

    public void LoadCharactersFromCurrentlyLoadedCards(Action callback = null) {
        this.LoadOwners(
            callback,
            collectOwners: (HashSet<IAddressableAssetOwner> ownersToLoad) => {
                HashSet<CharacterData> charactersToLoad = new HashSet<CharacterData>();

                foreach (var owner in CollectLoaded<CardData>()) {
                    (owner as CardData).CollectReferencedCharacters(charactersToLoad, _assetLoadingData.BalanceData);
                }

                ownersToLoad.UnionWith(charactersToLoad);

                // Also load the character vfx
                foreach (CharacterData characterData in charactersToLoad) {
                    ownersToLoad.Add(characterData.OrNull()?.VfxAddressablesOwner);
                }
            },
            doesPassFilterFn: null,
            collectPotentiallyUnload: null,
            collectDefinitelyUnload: null,
            loadLayer: LoadLayer.Default);
    }

    public void LoadCardsForCompendium(IEnumerable<CardData> compendiumCards, DoesOwnerPassFilter filterFn, Action callback = null) {
        this.LoadOwners(
            callback,
            collectOwners: (HashSet<IAddressableAssetOwner> ownersToLoad) => {
                if (compendiumCards != null) {
                    ownersToLoad.UnionWith(compendiumCards);
                }
            },
            doesPassFilterFn: filterFn,
            collectPotentiallyUnload: null,
            collectDefinitelyUnload: null,
            loadLayer: LoadLayer.Logbook);
    }

    public void UnloadCompendiumAssets() {
        if (!neverUnloadCardsAndCharacters) {
            this.UnloadLayer(LoadLayer.Logbook, force: true);
        }
    }

    public void UnloadAssetsAtEndOfRun() {
        if (!neverUnloadCardsAndCharacters) {
            HashSet<IAddressableAssetOwner> ownersToLoad = new HashSet<IAddressableAssetOwner>();
            this.CollectLoaded<CharacterData>(ownersToLoad);
            this.CollectLoaded<CharacterData.VfxOwner>(ownersToLoad);
            this.CollectLoaded<BackgroundData>(ownersToLoad);
            this.CollectLoaded<BossRoomAffinityVfxData>(ownersToLoad);

            this.CollectLoaded<CardData>(ownersToLoad);
            this.CollectLoaded<CardData.VfxOwner>(ownersToLoad);

            this.UnloadAll(ownersToLoad, LoadLayer.Default, force: true);
        }   
    }

    public void LoadCardsForRunSummary(IEnumerable<CardData> cards, Action callback = null) {
        this.LoadOwners(
            callback,
            collectOwners: (HashSet<IAddressableAssetOwner> ownersToLoad) => {
                if (cards != null) {
                    ownersToLoad.UnionWith(cards);
                }
            },
            doesPassFilterFn: null,
            collectPotentiallyUnload: null,
            collectDefinitelyUnload: null,
            loadLayer: LoadLayer.RunSummary);
    }

    public void UnloadRunSummaryAssets() {
        if (!neverUnloadCardsAndCharacters) {
            this.UnloadLayer(LoadLayer.RunSummary, force: true);
        }
    }

    public void LoadCharactersForCompendium(IReadOnlyList<CharacterData> compendiumCharacters, DoesOwnerPassFilter filterFn, Action callback = null) {
        this.LoadOwners(
            callback,
            collectOwners: (HashSet<IAddressableAssetOwner> ownersToLoad) => {
                if (compendiumCharacters != null) {
                    ownersToLoad.UnionWith(compendiumCharacters);
                }
            },
            doesPassFilterFn: filterFn,
            collectPotentiallyUnload: (HashSet<IAddressableAssetOwner> ownersToUnload) => {
                if (!neverUnloadCardsAndCharacters) {
                    this.CollectLoaded<CharacterData>(ownersToUnload);
                }
            },
            collectDefinitelyUnload: null, 
            loadLayer: LoadLayer.Logbook);
    }

    public void LoadCharacterDialogue(DialogueData dialogueData, Action callback = null) {
        this.LoadOwners(
            callback,
            collectOwners: (HashSet<IAddressableAssetOwner> ownersToLoad) => {
                ownersToLoad.Add(dialogueData);
            },
            doesPassFilterFn: null,
            collectPotentiallyUnload: (HashSet<IAddressableAssetOwner> ownersToUnload) => {
                this.CollectLoaded<DialogueData>(ownersToUnload);
            },
            collectDefinitelyUnload: null, 
            loadLayer: LoadLayer.CharacterDialogue);
    }

    public void UnloadCharacterDialogue() {
       this.UnloadLayer(LoadLayer.CharacterDialogue, force: true);
    }

    public void LoadStoryEvent(StoryEventData storyEventData, bool isRegionRun, Action callback = null) {
        this.LoadOwners(
            callback,
            collectOwners: (HashSet<IAddressableAssetOwner> ownersToLoad) => {
                ownersToLoad.Add(storyEventData);
                storyEventData.CollectBackgroundPrefabOwners(isRegionRun, ownersToLoad);

                using var cardsUsingPoolObject = GenericPools.GetList(out List<CardData> cardsReferenced);
                storyEventData.CollectReferencedCards(cardsReferenced);
                ownersToLoad.UnionWith(cardsReferenced);
            },
            doesPassFilterFn: null,
            collectPotentiallyUnload: (HashSet<IAddressableAssetOwner> ownersToUnload) => {
                this.CollectLoaded<StoryEventData>(ownersToUnload);
            },
            collectDefinitelyUnload: null,
            loadLayer: LoadLayer.StoryEvent);
    }

    public void UnloadStoryEvent() {
       this.UnloadLayer(LoadLayer.StoryEvent, force: true);
    }

    private void LoadOwners(
        Action callback,
        Action<HashSet<IAddressableAssetOwner>> collectOwners,
        DoesOwnerPassFilter doesPassFilterFn, 
        Action<HashSet<IAddressableAssetOwner>> collectPotentiallyUnload,
        Action<HashSet<IAddressableAssetOwner>> collectDefinitelyUnload,
        LoadLayer loadLayer) {
        // OWNERS TO LOAD
        HashSet<IAddressableAssetOwner> ownersToLoad = new HashSet<IAddressableAssetOwner>();
        if (collectOwners != null) {
            collectOwners(ownersToLoad);
        }

        if (doesPassFilterFn != null) {
            ownersToLoad.RemoveWhere(owner => {
                return !doesPassFilterFn(owner);
            });
        }

        if (CoreUtil.IsEditor()) {
            ownersToLoad.RemoveWhere(owner => {
                return owner is UnityEngine.Object o && o == null;
            });
        }

        // OWNERS TO UNLOAD
        HashSet<IAddressableAssetOwner> ownersToUnload = new HashSet<IAddressableAssetOwner>();

        if (collectPotentiallyUnload != null) {
            collectPotentiallyUnload(ownersToUnload);

            // We don't want to unload anything that we're also loading
            ownersToUnload.ExceptWith(ownersToLoad);
        }

        if (collectDefinitelyUnload != null) {
            collectDefinitelyUnload(ownersToUnload);
        }

        if (CoreUtil.IsEditor()) {
            ownersToUnload.RemoveWhere(owner => {
                return owner is UnityEngine.Object o && o == null;
            });
        }

        // 1. UNLOAD
        UnloadAll(ownersToUnload, loadLayer, force: false);
        
        // 2. LOAD
        LoadAll(ownersToLoad, loadLayer, (failedToLoad) => {
            callback?.Invoke();
        });
    }

    private void UnloadLayer(LoadLayer loadLayer, bool force) {
        if (loadLayer.HasFlag(LoadLayer.Default)) {
            Log.Error(LogGroups.AssetLoading, $"{nameof(AssetLoadingManager)}: {nameof(UnloadLayer)}: Unloading the {nameof(LoadLayer.Default)} layer isn't allowed.");
        }

        loadLayer &= ~LoadLayer.Default;
        if (loadLayer == 0) {
            return;
        }

        List<IAddressableAssetOwner> ownersToUnload = new List<IAddressableAssetOwner>(_assetOwnersLoaded);

        this.UnloadAll(ownersToUnload, loadLayer, force: force);
    }

    private HashSet<IAddressableAssetOwner> CollectLoaded<T>() where T : IAddressableAssetOwner {
        HashSet<IAddressableAssetOwner> results = new HashSet<IAddressableAssetOwner>(_assetOwnersLoaded);
        results.RemoveWhere(owner => {
            return owner is not T;
        });

        return results;
    }

    private void CollectLoaded<T>(HashSet<IAddressableAssetOwner> ownersToUnload) where T : IAddressableAssetOwner {
        ownersToUnload.UnionWith(this.CollectLoaded<T>());
    }

    private static void ConvertAllToOwnerList<T>(ICollection<IAddressableAssetOwner> collectionDest, ICollection<T> collectionSrc) where T : IAddressableAssetOwner {
        foreach (T entry in collectionSrc) {
            if (entry != null) {
                collectionDest.Add(entry);
            }
        }
    }

    public static bool IsOwnerInBaseGameOrInstalledDlc(IAddressableAssetOwner owner, SaveManager saveManager) {
        if (owner is CardData card) {
            return saveManager.IsDlcInstalled(card.GetRequiredDLC());
        }
        else if (owner is RoomData room) {
            return saveManager.IsDlcInstalled(room.GetRequiredDLC());
        }

        return true;
    }
    
    private static void ReplaceCharactersWithSubstitutions(HashSet<CharacterData> charactersToLoad, ICollection<CharacterSubstitution> characterSubstitutions) {
        foreach (CharacterSubstitution characterSubstitution in characterSubstitutions)
            foreach (CharacterSubstitution.Entry entry in characterSubstitution.Entries) {
                if (charactersToLoad.Contains(entry.UnitBefore)) {
                    charactersToLoad.Remove(entry.UnitBefore);
                    charactersToLoad.Add(entry.UnitAfter);
                }
            }
    }

    public int GetNumLoaded<T>() where T : IAddressableAssetOwner {
        int num = 0;
        foreach (IAddressableAssetOwner owner in _assetOwnersLoaded) {
            if (owner is T) {
                ++num;
            }
        }
        return num;
    }

    public bool IsLoaded(IAddressableAssetOwner owner) {
        return _assetOwnersLoaded.Contains(owner);
    }

    public bool AreAllLoaded(IEnumerable<IAddressableAssetOwner> owners) {
        foreach (IAddressableAssetOwner owner in owners) {
            if (!this.IsLoaded(owner)) {
                return false;
            }
        }
        return true;
    }
    
    private bool IsAssetOwnerLoaded(IAddressableAssetOwner assetOwner) {
        if (assetOwner == null) {
            return false;
        }
        
        return _assetOwnersLoaded.Contains(assetOwner);
    }
    
    private bool IsAssetLoaded(Hash128 runtimeKey) {
        _assetsLoaded.TryGetValue(runtimeKey, out AssetInfo info);
        if (info == null) {
            return false;
        }
        return info.Loaded;
    }

    private bool TryGetOwnerInfo(IAddressableAssetOwner assetOwner, out OwnerInfo ownerInfo, bool expectToFind) {
        if (assetOwner != null && _assetOwnerInfos.TryGetValue(assetOwner, out ownerInfo)) {
            return true;
        }

        if (expectToFind) {
            Log.Error(LogGroups.Engine, $"{nameof(AssetLoadingManager)}: Failed to find {nameof(OwnerInfo)} for [DDI] {assetOwner.GetAssetKey()}");
        }

        ownerInfo = default;
        return false;
    }

    private void AddLoadLayer(IAddressableAssetOwner assetOwner, LoadLayer loadLayer) {
        if (this.TryGetOwnerInfo(assetOwner, out OwnerInfo ownerInfo, expectToFind: true)) {
            ownerInfo.loadLayers |= loadLayer;
        }
    }

    private void RemoveLoadLayer(IAddressableAssetOwner assetOwner, LoadLayer loadLayer) {
        if (this.TryGetOwnerInfo(assetOwner, out OwnerInfo ownerInfo, expectToFind: true)) {
            ownerInfo.loadLayers &= ~loadLayer;
        }
    }

    private bool HasLoadLayer(IAddressableAssetOwner assetOwner, LoadLayer loadLayer) {
        return this.TryGetOwnerInfo(assetOwner, out OwnerInfo ownerInfo, expectToFind: true) && (ownerInfo.loadLayers & loadLayer) == loadLayer;
    }
    
    private void LoadAll(ICollection<IAddressableAssetOwner> ownersToLoadList, LoadLayer loadLayer, Action<List<IAddressableAssetOwner>> completedCallback = null) {
        StartCoroutine(LoadAllCoroutine(ownersToLoadList, loadLayer, completedCallback));
    }

    private IEnumerator LoadAllCoroutine(ICollection<IAddressableAssetOwner> ownersToLoad, LoadLayer loadLayer, Action<List<IAddressableAssetOwner>> completedCallback) {
        Log.Assert(!_loading, LogGroups.AssetLoading, "AssetLoadingManger: !_loading");

        if (_loading) {
            this.CallCompletedCallback(ownersToLoad, completedCallback);
            yield break;
        }

        _loading = true;
        Log.Assert(_numLoadingTasksRunning == 0, LogGroups.AssetLoading, "AssetLoadingManger: _numLoadingTasksRunning == 0");
        _numLoadingTasksRunning = 0;

        using var ownerLoadingInfoUsingPoolObject = GenericPools.GetDictionary(out Dictionary<IAddressableAssetOwner, List<AssetReference>> ownerLoadingInfo);

#if LANSALIX_LOGGING_ENABLED
        Profiler.BeginSample("AssetLoadingManager.StartLoad");
#endif

        if (!_hasLoadedBundlesAlwaysLoaded) {
            this.StartLoad(_assetLoadingData.BundlesAlwaysLoaded, LoadLayer.Default, ownerLoadingInfo);
            _hasLoadedBundlesAlwaysLoaded = true;
        }
        
        foreach(IAddressableAssetOwner assetOwner in ownersToLoad) {
                this.StartLoad(assetOwner, loadLayer, ownerLoadingInfo);
        }

        WaitUntil untilLoadedCondition = new WaitUntil(() => _numLoadingTasksRunning <= 0);
        yield return untilLoadedCondition;

#if LANSALIX_LOGGING_ENABLED
        Profiler.EndSample();
#endif

#if LANSALIX_LOGGING_ENABLED
        Profiler.BeginSample("AssetLoadingManager.FinishLoad");
#endif

        foreach (KeyValuePair<IAddressableAssetOwner, List<AssetReference>> ownerLoadInfo in ownerLoadingInfo) {
            this.FinishLoad(ownerLoadInfo.Key, ownerLoadInfo.Value, loadLayer);
        }
        
        foreach (KeyValuePair<IAddressableAssetOwner, List<AssetReference>> ownerLoadInfo in ownerLoadingInfo) {
            foreach (AssetReference assetRef in ownerLoadInfo.Value) {
                if (!_assetsLoaded.TryGetValue(assetRef.RuntimeKey, out AssetInfo assetInfo)) {
                    continue;
                }
                Log.Assert((!assetInfo.Failed || assetInfo.ownerCount == 0), LogGroups.AssetLoading, "AssetLoadingManger: StartLoad: if the entry failed to load, we keep it around with an ownerCount of zero");
            }
        }

        foreach (KeyValuePair<IAddressableAssetOwner, List<AssetReference>> ownerLoadInfo in ownerLoadingInfo) {
            GenericPools.ReleaseList(ownerLoadInfo.Value);
        }

        this._loading = false;
        
        this.CallCompletedCallback(ownersToLoad, completedCallback);

#if LANSALIX_LOGGING_ENABLED
        Profiler.EndSample();
#endif
    }

    private void CallCompletedCallback(ICollection<IAddressableAssetOwner> ownersToLoad, Action<List<IAddressableAssetOwner>> completedCallback) {
        if (completedCallback != null) {
            List<IAddressableAssetOwner> unloadedAssets = new List<IAddressableAssetOwner>(ownersToLoad.Count);
            foreach(IAddressableAssetOwner owner in ownersToLoad) {
                if (!IsAssetOwnerLoaded(owner)) {
                    unloadedAssets.Add(owner);
                }
            }
            completedCallback(unloadedAssets);
        }
    }
    
    private void StartLoad(IAddressableAssetOwner assetOwner, LoadLayer loadLayer, Dictionary<IAddressableAssetOwner, List<AssetReference>> ownerLoadingInfo) {
        Log.Assert(this._loading, LogGroups.AssetLoading, "AssetLoadingManger: StartLoad _loading");

        if (assetOwner == null) {
            return;
        }

        if (IsAssetOwnerLoaded(assetOwner)) {
            this.AddLoadLayer(assetOwner, loadLayer);
            return;
        }

        List<AssetReference> assetRefList = GenericPools.GetList<AssetReference>();
        ownerLoadingInfo[assetOwner] = assetRefList;
        using UsingGenericPoolObject<List<AssetReference>> refListUsingPoolObject = GenericPools.GetList(out List<AssetReference> refList);

        assetOwner.GetAddressableAssets(refList);

        foreach (AssetReference assetRef in refList) {
            if (assetRef == null || !assetRef.RuntimeKey.isValid) {
                continue;
            }

            bool fakeFailure = false;
            float fakeLoadingTime = 0;

            assetRefList.Add(assetRef);
            this.StartLoad(assetRef, assetOwner, fakeFailure, fakeLoadingTime);
        }
    }

    private void FinishLoad(IAddressableAssetOwner assetOwner, List<AssetReference> assetRefList, LoadLayer loadLayer) {
        Log.Assert(this._loading, LogGroups.AssetLoading, "AssetLoadingManger: FinishLoad _loading");

        foreach (AssetReference assetRef in assetRefList) {
            this.FinishLoad(assetRef, assetOwner);
        }

        if (this.AreAllAssetsLoaded(assetRefList)) {
            _assetOwnersLoaded.Add(assetOwner);
            if (!_assetOwnerInfos.ContainsKey(assetOwner)) {
                _assetOwnerInfos.Add(assetOwner, new OwnerInfo(assetOwner, loadLayer));
            }
            else {
                Log.Error(LogGroups.AssetLoading, $"AssetLoadingManger: FinishLoad: {assetOwner.GetAssetKey()} already in {nameof(_assetOwnerInfos)}");
                this.AddLoadLayer(assetOwner, loadLayer);
            }
        } else {
            foreach (AssetReference assetRef in assetRefList) {
                if (this.IsAssetLoaded(assetRef.RuntimeKey)) {
                    this.Unload(assetRef, assetOwner, simulate: false, force: false);
                }
            }
            
            Log.Warning(LogGroups.AssetLoading, $"Failed to load [{assetOwner.GetAssetKey()}]");
        }
    }

    private void StartLoad(AssetReference assetRef, IAddressableAssetOwner assetOwner, bool fakeFailure, float fakeLoadingTime) {
        if (assetRef is AssetReferenceSprite assetSprite) {
            this.StartLoad(assetSprite, assetOwner, fakeFailure, fakeLoadingTime);
        } else if (assetRef is AssetReferenceGameObject assetGameObject) {
            this.StartLoad(assetGameObject, assetOwner, fakeFailure, fakeLoadingTime);
        } else if (assetRef is AssetReferenceScriptableObject assetScriptableObject) {
            this.StartLoad(assetScriptableObject, assetOwner, fakeFailure, fakeLoadingTime);
        } else {
            Log.Error(LogGroups.AssetLoading, $"Unknown {nameof(AssetReference)} type [{assetRef.DebugName}]");
        }
    }

    private void StartLoad<T>(AssetReferenceT<T> assetRef, IAddressableAssetOwner assetOwner, bool fakeFailure, float fakeLoadingTime) where T: UnityEngine.Object {
        Log.Assert(this._loading, LogGroups.AssetLoading, "AssetLoadingManger: StartLoad _loading");
        Log.Assert(assetRef != null && assetRef.RuntimeKey.isValid, LogGroups.AssetLoading, "AssetLoadingManger: StartLoad (assetRef != null) && assetRef.RuntimeKey.isValid");

        if (assetRef == null || !assetRef.RuntimeKey.isValid) {
            return;
        }

        Log.Info(LogGroups.AssetLoading, $"Load asset beg {Path.GetFileName(assetRef.DebugName)} {assetOwner.GetAssetKey()}");
        _assetsLoaded.TryGetValue(assetRef.RuntimeKey, out AssetInfo info);
        if (info != null) {
            if (!info.Failed && info.ownerCount == 0) {
                Log.Warning(LogGroups.AssetLoading, $"AssetLoadingManger: StartLoad: if the entry loaded, we expect its ownerCount to be > 0 [DDI] - [{assetRef.DebugName}] [{assetOwner.GetAssetKey()}]");
            }

            info.ownerCount += 1;
        } else {
            info = new AssetInfo(assetRef, this._nextPrefabId++);
            _assetsLoaded[assetRef.RuntimeKey] = info;
        }

        if (!info.Loading && !info.Loaded) {            
            Log.Assert(info.ownerCount == 1 || (!info.Loaded && info.ownerCount >= 1), LogGroups.AssetLoading, "AssetLoadingManger: StartLoad info.ownerCount == 1 || (!info.Loaded && info.ownerCount >= 1)");
            Log.Assert(info.asset == null, LogGroups.AssetLoading, "AssetLoadingManger: StartLoad info.asset == null");

            info.status = AssetStatus.Loading;
            _numLoadingTasksRunning++;

            if (!this.IsEditorMode()) {
                if (!Addressables.HasResourceLocation(assetRef.RuntimeKey, out string bundlePath)) {
                    if (string.IsNullOrEmpty(bundlePath)) {
                        Log.Error(LogGroups.AssetLoading, $"AssetLoadingManger: {assetRef.DebugName} must be made Addressable.  It failed to load because it wasn't in an Addressables package.");
                    } else {
                        Log.Warning(LogGroups.AssetLoading, $"AssetLoadingManger: {assetRef.DebugName} bundle {bundlePath} not found.  Is it DLC that isn't installed?");
                    }
                    this.OnAssetDoneLoading(info, new AsyncOpFailed<T>().Init(assetRef), fakeFailure, fakeLoadingTime);
                } else {
                    IAsyncOperation<T> asyncOp = Addressables.LoadAsset<T>(info.runtimeKey);
                    if (asyncOp.Status == AsyncOperationStatus.Failed) {
                        this.OnAssetDoneLoading(info, asyncOp, fakeFailure, fakeLoadingTime);
                    } else {
                        asyncOp.Completed += (op) => this.OnAssetDoneLoading(info, op, fakeFailure, fakeLoadingTime);

                        Log.Assert(asyncOp.Status == AsyncOperationStatus.None, LogGroups.AssetLoading, "AssetLoadingManger: StartLoad asyncOp.Status == AsyncOperationStatus.None");
                    }
                }
            } else {
                this.OnAssetDoneLoading(info, new AsyncOpFailed<T>().Init(assetRef), fakeFailure, fakeLoadingTime);
            }
        }
    }

    private void OnAssetDoneLoading<T>(AssetInfo info, IAsyncOperation<T> asyncOp, bool fakeFailure, float fakeLoadingTime) where T : UnityEngine.Object {
        if (fakeLoadingTime > 0) {
            StartCoroutine(DelayedAssetDoneLoading(info, asyncOp, fakeFailure, fakeLoadingTime));
            return;
        }

        _numLoadingTasksRunning--;
        Log.Assert(this._numLoadingTasksRunning >= 0, LogGroups.AssetLoading, "AssetLoadingManger: OnAssetDoneLoading: _numLoadingTasksRunning >= 0");
        if (this._numLoadingTasksRunning < 0) {
            this._numLoadingTasksRunning = 0;
        }

        this.SetAssetInfoAsset(info, asyncOp.Result);

        Log.Assert(asyncOp.Status == AsyncOperationStatus.Succeeded || asyncOp.Status == AsyncOperationStatus.Failed, LogGroups.AssetLoading, "AssetLoadingManger: OnAssetDoneLoading: (asyncOp.Status == AsyncOperationStatus.Succeeded) || (asyncOp.Status == AsyncOperationStatus.Failed)");
        info.status = asyncOp.Status == AsyncOperationStatus.Succeeded ? AssetStatus.Loaded : AssetStatus.Failed;
    }

    private void FinishLoad(AssetReference assetRef, IAddressableAssetOwner assetOwner) {
        AssetInfo info = _assetsLoaded[assetRef.RuntimeKey];

        if (!info.Loaded) {
            info.ownerCount -= 1;
            Log.Warning(LogGroups.AssetLoading, $"Failed to load {info.assetDebugName}");
        }

        Log.Assert(info.Loaded == (info.asset != null), LogGroups.AssetLoading, "AssetLoadingManger: FinishLoad: info.Loaded == (info.asset != null)");
        if (info.Loaded) {
            assetRef.SetAsset(info.asset);
        }

        Log.Info(LogGroups.AssetLoading, $"Load asset end {Path.GetFileName(assetRef.DebugName)} {assetOwner.GetAssetKey()}" + (info.Loaded ? "" : " Failed"));
    }

    private void UnloadAll(ICollection<IAddressableAssetOwner> ownersToLoad, LoadLayer loadLayer, bool force) {
        foreach (IAddressableAssetOwner assetOwner in ownersToLoad) {
            this.UnloadAll(assetOwner, loadLayer, force);
        }
    }

    private void UnloadAll(IAddressableAssetOwner assetOwner, LoadLayer loadLayer, bool force) {
        if (assetOwner == null || !this.IsAssetOwnerLoaded(assetOwner)) {
            return;
        }

        if (loadLayer == 0) {
            Log.Error(LogGroups.AssetLoading, $"{nameof(UnloadAll)}: LoadLayer not specified");
            return;
        }

        if (!TryGetOwnerInfo(assetOwner, out OwnerInfo ownerInfo, expectToFind: true)) {
            return;
        }

        ownerInfo.loadLayers &= ~loadLayer;

        if (ownerInfo.loadLayers == 0) {
            using UsingGenericPoolObject<List<AssetReference>> refListUsingPoolObject = GenericPools.GetList(out List<AssetReference> refList);
            assetOwner.GetAddressableAssets(refList);

            foreach (AssetReference assetRef in refList) {
                this.Unload(assetRef, assetOwner, false, force);
            }
        
            _assetOwnersLoaded.Remove(assetOwner);
            _assetOwnerInfos.Remove(assetOwner);

            Log.Info(LogGroups.AssetLoading, $"Unloaded [{assetOwner.GetAssetKey()}]");
        }
    }

    private bool Unload(AssetReference assetRef, IAddressableAssetOwner assetOwner, bool simulate, bool force) {
        if (assetRef == null || !assetRef.RuntimeKey.isValid || assetRef.Asset == null) {
            return true;
        }

        Log.Info(LogGroups.AssetLoading, $"Unload asset beg {Path.GetFileName(assetRef.DebugName)} {assetOwner.GetAssetKey()}");

        UnityEngine.Object assetBeingUnloaded = assetRef.Asset;
        assetRef.SetAsset(null);

        _assetsLoaded.TryGetValue(assetRef.RuntimeKey, out AssetInfo info);
        if (info == null) {
            Log.Error(LogGroups.AssetLoading, $"No asset entry for asset being unloaded {assetRef}");
            return true;
        }

        Log.Assert(!info.Loading, LogGroups.AssetLoading, "AssetLoadingManger: Unload: the caller has to make sure that it's waited for loading to be done before it tries to unload the asset");
        Log.Assert(!info.Failed, LogGroups.AssetLoading, "AssetLoadingManger: Unload: if it failed to load, the assetRef.Asset should have been null (we expect that it wasn't assigned an asset)");
        
        // It's already unloaded, nothing to do.
        if (info.Failed || info.Loading) {
            return true;
        }

        Log.Assert(info.Loaded, LogGroups.AssetLoading, "AssetLoadingManger: Unload: info.Loaded");
        Log.Assert(info.asset == assetBeingUnloaded, LogGroups.AssetLoading, "AssetLoadingManger: Unload: this entry's asset should be the one that the assetRef had");

        info.ownerCount -= 1;
        Log.Assert(info.ownerCount >= 0, LogGroups.AssetLoading, "AssetLoadingManger: Unload: info.ownerCount >= 0");
        if (info.ownerCount < 0) {
            info.ownerCount = 0;
        }

        if (info.ownerCount == 0) {
            if (info.instCount > 0 && !info.allowDanglingInstances && !force) {
                return false;
            }
            
            this.UnloadAsset(info, force);
        }

        Log.Info(LogGroups.AssetLoading, $"Unload asset end {Path.GetFileName(assetRef.DebugName)} {assetOwner.GetAssetKey()}");
        return true;
    }

    private void UnloadAsset(AssetInfo info, bool force) {
        Log.Assert(info.Loaded, LogGroups.AssetLoading, "AssetLoadingManger: UnloadAsset: info.Loaded");
        Log.Assert(info.ownerCount == 0, LogGroups.AssetLoading, "AssetLoadingManger: UnloadAsset: info.ownerCount == 0");
        Log.Assert(info.instCount == 0 || info.allowDanglingInstances || force, LogGroups.AssetLoading, "AssetLoadingManger: UnloadAsset: info.instCount == 0");

        UnityEngine.Object asset = info.asset;
        Hash128 assetToUnloadKey = info.runtimeKey;
        SetAssetInfoAsset(info, null);
        _assetsLoaded.Remove(assetToUnloadKey);

        // In editor mode we don't actually load the asset so we can't unload it.
        if (!this.IsEditorMode()) {
            Addressables.ReleaseAsset(asset);
        }
    }
    
    private void SetAssetInfoAsset(AssetInfo info, UnityEngine.Object asset) {
        if (info.asset == asset) {
            return;
        }

        this.RemovePrefabAsset(info.asset as GameObject, info);
        this.AddPrefabAsset(asset as GameObject, info);

        info.asset = asset;
    }

    private bool AreAllAssetsLoaded(List<AssetReference> assetRefList) {
        foreach (AssetReference assetRef in assetRefList) {
            if (!IsAssetLoaded(assetRef.RuntimeKey)) {
                return false;
            }
        }
        return true;
    }

    private void AddPrefabAsset(GameObject prefab, AssetInfo info) {
        if (prefab == null) {
            return;
        }

        if (_prefabAssetsLoaded.TryGetValue(prefab, out AssetInfo currEntry)) {
            if (info != currEntry) {
                Log.Error(LogGroups.AssetLoading, $"Entry [{currEntry.assetDebugName}] already exists for prefab [{prefab.name}].  It is not set to entry [{info.assetDebugName}]");
            }

            return;
        }

        _prefabAssetsLoaded[prefab] = info;
        
        AddressableAssetPrefab addressablePrefab = prefab.GetComponent<AddressableAssetPrefab>();
        addressablePrefab.SetPrefabId(info.prefabId);
        info.prefabType = addressablePrefab.GetPrefabType();
        if (info.prefabType == AddressableAssetPrefab.PrefabType.Vfx) {
            info.allowDanglingInstances = true;
        }
    }

    private void RemovePrefabAsset(GameObject prefab, AssetInfo info) {
        if (prefab == null) {
            return;
        }

        if (_prefabAssetsLoaded.TryGetValue(prefab, out AssetInfo currEntry)) {
            if (info != currEntry) {
                Log.Error(LogGroups.AssetLoading, $"Entry [{currEntry.assetDebugName}] for prefab [{prefab.name}] was expected to be [{info.assetDebugName}]");
            } else {
                _prefabAssetsLoaded.Remove(prefab);

                if (info.prefabType == AddressableAssetPrefab.PrefabType.Vfx) {
                    _gameVfxManager?.DestroyAddressablePool(info.prefabId);
                }
            }
        } else {
            Log.Error(LogGroups.AssetLoading, $"An entry for prefab not found [{prefab.name}] [{info.assetDebugName}]");
        }
    }

    public GameObject Instantiate(GameObject prefab, Vector3 position, Quaternion rotation, Transform parent = null) {
        return InstantiateAsset(prefab, () => {
            return UnityEngine.Object.Instantiate(prefab, position, rotation, parent);
        });
    }

    public GameObject Instantiate(GameObject prefab, Transform parent = null, bool instantiateInWorldSpace = false) {
        return InstantiateAsset(prefab, () => {
            return UnityEngine.Object.Instantiate(prefab, parent, instantiateInWorldSpace);
        });
    }

    private GameObject InstantiateAsset(GameObject prefab, Func<GameObject> instantiateFn) {
        if (prefab == null) {
            return null;
        }

        _prefabAssetsLoaded.TryGetValue(prefab, out AssetInfo info);
        AddressableAssetPrefab instanceInfo = prefab.GetComponent<AddressableAssetPrefab>();

        // Don't do any tracking for prefabs to which tracking doesn't apply
        if (info == null || instanceInfo == null || instanceInfo.GetPrefabId() == PrefabIdNone) {
            if (info != null && instanceInfo == null) {
                Log.Error(LogGroups.AssetLoading, $"Normal instantiation of an addressable asset that has no {nameof(AddressableAssetPrefab)} component [{info.assetDebugName}]");
            }

            if (info == null && instanceInfo != null && Application.isPlaying && !prefab.name.Contains("fallback", StringComparison.OrdinalIgnoreCase)) {
                Log.Error(LogGroups.AssetLoading, $"Normal instantiation of a prefab that has an {nameof(AddressableAssetPrefab)} component but hasn't been loaded by the manager [{prefab.name}]");
            }

            return instantiateFn();
        }

        if (!info.Loaded) {
            Log.Error(LogGroups.AssetLoading, $"Failed to instantiate asset {info.assetDebugName}.  It isn't fully loaded [{info.status}].");
            return null;
        }

        info.instCount += 1;
        GameObject inst = instantiateFn();
        inst.GetComponent<AddressableAssetPrefab>().SetAssetRuntimeKey(info.runtimeKey, info.assetDebugName, info.prefabId);
        return inst;
    }

    public void NotifyDestroyInst(Hash128 assetRuntimeKey, string debugName, AddressableAssetPrefab.PrefabType prefabType, int prefabId) {
        _assetsLoaded.TryGetValue(assetRuntimeKey, out AssetInfo info);

        if (info != null) {
            if (info.prefabId == prefabId) {
                info.instCount -= 1;
                Log.Assert(info.instCount >= 0, LogGroups.AssetLoading, "AssetLoadingManger: NotifyDestroyInst: info.instCount >= 0");
                if (info.instCount < 0) {
                    info.instCount = 0;
                }
            
                // Pending unload
                if (info.Loaded && info.ownerCount == 0 && info.instCount == 0) {
                    this.UnloadAsset(info, force: true);
                    Log.Warning(LogGroups.AssetLoading, $"Prefab instance [{debugName}] was dangling");
                }
            }
        }
    }

    public List<CardPool> GetCardPoolsAlwaysLoad() {
        return _assetLoadingData?.CardPoolsAlwaysLoad;
    }

    public bool IsEditorMode() {
#if UNITY_EDITOR
        return EditorApplication.isPlayingOrWillChangePlaymode
            && AssetDatabaseLoadAssetAtPath.UseAssetDatabase;
#else
        return false;
#endif
    }

    private IEnumerator DelayedAssetDoneLoading<T>(AssetInfo info, IAsyncOperation<T> asyncOp, bool fakeFailure, float fakeLoadingTime) where T : UnityEngine.Object {
        if (fakeLoadingTime > 0) {
            yield return new WaitForSeconds(fakeLoadingTime);
        }

        this.OnAssetDoneLoading(info, asyncOp, fakeFailure, 0);
    }

    public void NewProviderAvailable(IProvider newProvider) {
        DepInjector.MapProvider(newProvider, ref _gameVfxManager);
    }
    
    public void NewProviderFullyInstalled(IProvider provider) {
    }

    public void ProviderRemoved(IProvider removeProvider) {
        DepInjector.UnmapProvider(removeProvider, ref _gameVfxManager);
    }

    public void DumpAssetsKeepingBundleLoaded() {
        //just to get an informative header in the logs
        Log.Debug(LogGroups.AssetLoading, $"DumpAssetsKeepingBundleLoaded: Begin", LogOptions.None);
        
        //build a list of bundles that never unload and the DDIs that come from each.
        Dictionary<string,List<string>> neverUnloadList = new Dictionary<string, List<string>>();

        //don't allocate this on every iteration through the loop
        List<(string,string)> dependentBundles = new List<(string, string)>();

        //Loop through all of the already loaded assets
        foreach(var kvp in _assetsLoaded) {
            //get information about each bundle that this asset requires to load
            Addressables.CollectBundlesAssetDependsOn(kvp.Key, dependentBundles);
            foreach(var entry in dependentBundles) {
                //Bundle Name
                string bundle = entry.Item1;
                
                //Bundle Path
                string path = entry.Item2;
                
                //Look up the Bundlename in the never unload list 
                List<string> currentBundleDDIList;
                if(!neverUnloadList.TryGetValue(bundle, out currentBundleDDIList)) {
                    //if no entry is found for that bundle then create one
                    currentBundleDDIList = new List<string>();
                    neverUnloadList[bundle] = currentBundleDDIList;
                }

                //add the DDI to the list of DDIs that have been loaded which depend on that bundle
                if(!currentBundleDDIList.Contains(path)) {
                    currentBundleDDIList.Add(path);
                }
            }
        }
        
        //Dump the List
        foreach(var kvp in neverUnloadList) {
            Log.Debug(LogGroups.AssetLoading, kvp.Key,LogOptions.None);
            foreach(var ddi in kvp.Value) {
                Log.Debug(LogGroups.AssetLoading, "    "+ddi,LogOptions.None);
            }
        }

        Log.Debug(LogGroups.AssetLoading, $"DumpAssetsKeepingBundleLoaded: Done", LogOptions.None);
    }

    public void Dump() {
        Log.Debug(LogGroups.AssetLoading, $"{nameof(AssetLoadingManager)} Report:");
        Log.Debug(LogGroups.AssetLoading, $"Assets: [{_assetsLoaded.Count}]");
        bool none = false;
        foreach(var kvp in _assetsLoaded) {
            none = true;
            Log.Debug(LogGroups.AssetLoading, $"    [{kvp.Value.assetDebugName}], ownerCount [{kvp.Value.ownerCount}], instCount [{kvp.Value.instCount}], status [{kvp.Value.status}]");
        }
        if (!none) {
            Log.Debug(LogGroups.AssetLoading, $"    none");
        }

        Log.Debug(LogGroups.AssetLoading, $"Prefab insts:");
        none = false;
        foreach(var kvp in _assetsLoaded) {
            if (kvp.Value.instCount > 0) {
                none = true;
                Log.Debug(LogGroups.AssetLoading, $"    [{kvp.Value.assetDebugName}], ownerCount [{kvp.Value.ownerCount}], instCount [{kvp.Value.instCount}], status [{kvp.Value.status}]");
            }
        }
        if (!none) {
            Log.Debug(LogGroups.AssetLoading, $"    none");
        }

        Log.Debug(LogGroups.AssetLoading, $"Dangling assets:");
        none = false;
        foreach(var kvp in _assetsLoaded) {
            if (kvp.Value.Loaded && kvp.Value.ownerCount < 1) {
                none = true;
                Log.Debug(LogGroups.AssetLoading, $"    [{kvp.Value.assetDebugName}], ownerCount [{kvp.Value.ownerCount}], instCount [{kvp.Value.instCount}], status [{kvp.Value.status}]");
            }
        }
        if (!none) {
            Log.Debug(LogGroups.AssetLoading, $"    none");
        }
    }

    public string GetStatusSummary() {
        int cards = 0;
        int chars = 0;
        int other = 0;
        foreach (var owner in _assetOwnersLoaded) {
            if (owner is CardData) {
                cards += 1;
            }
            else if (owner is CharacterData) {
                chars += 1;
            }
            else {
                other += 1;
            }
        }

        int numAllCards = _assetLoadingData.AllGameData.GetAllCardData().Count;
        int numAllChars = _assetLoadingData.AllGameData.GetAllCharacterData().Count;

        return $"Assets loaded: cards {cards}/{numAllCards}, characters {chars}/{numAllChars}, other {other}";
    }

    //for hooking into when a bundle is loaded
    private void OnBundleLoaded(string bundleName) {
    }
     
    //for hooking into when a bundle is unloaded
    private void OnBundleUnloaded(string bundleName) {
    }

#if UNITY_EDITOR
    [MenuItem("Tools/Enable AssetBundle Logging")]
    public static void EnableAssetLog() {
        AssetLoadingManager.SuppressLogs = false;
        Log.EnableSpecificGroups(LogOptions.UnityConsoleLog, true, LogGroups.AssetLoading);
        Log.EnableSpecificGroups(LogOptions.ScreenLog, true, LogGroups.AssetLoading);
        Log.EnableSpecificGroups(LogOptions.ShowSourceReferences, true, LogGroups.AssetLoading);
    }
#endif
}
