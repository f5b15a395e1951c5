#if UNITY_EDITOR
#define LANSALIX_LOGGING_ENABLED
#endif

using LansaLix;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Threading.Tasks;
using static LansaLix.Platform;
using UnityEngine.SceneManagement;
using DG.Tweening;
using LansaLix.Loading;
using LansaLix.Logging;
using LansaLix.Networking;

public sealed partial class SaveManager : MonoBehaviour, IProvider, IClient
{
    public void TrackClassDefeat(bool isTfbLoss, bool isMaxCovenantRandomRandomRandom, bool isClean)
    {
        if (GetMainClass() != null)
        {
            metagameSaveData.TrackClassDefeat(GetRunType(), GetMainClass().GetID(), GetSubClass().GetID(), GetMainChampionIndex(), isTfbLoss, IsEndlessRun, GetAscensionLevel(), isMaxCovenantRandomRandomRandom, isClean, GetCachedDeckState(), ActiveSaveData?.GetMergedCardStates(), allGameData);
        }
    }

    public WinStreak GetWinStreakDataForActiveRunType(bool trueFinalBossStreak = false)
    {
        if (RunTypeUtil.AllowWinStreak(GetRunType()) && !IsEndlessRun)
        {
            return metagameSaveData.GetCurrentWinStreakForLevel(GetAscensionLevel(), trueFinalBossStreak);
        }
        return null;
    }

    public void CacheDeckState()
    {
        ActiveSaveData?.CacheDeckState();
    }

    public void StartResetAll(bool keepMetagameSave, Action doneCallback)
    {
        Log.Assert(exprTrue: (AppManager.PlatformServices.HasPlayerID() || !AppManager.PlatformServices.IsPlayerIDNeededForPlay()), group: LogGroups.Save, "StartResetAll: No player is signed in");
        LoadingScreen.AddTask(new SaveDataFileTask((loadingTask) =>
        {
            return this.ResetAllAsync(loadingTask, keepMetagameSave);

        }, LoadingScreen.DisplayStyle.Spinner, "ResetAll", AppManager.PlatformServices.GetPlayerUniquePlatformID(), false, doneCallback: doneCallback, errorHandler: (Exception ex) =>
        {
            LogFileIOError(ex, FileIOErrorLocKey, string.Empty);
        }), blocking: true);
    }

    async Task ResetAllAsync(SaveDataFileTaskBase loadingTask, bool keepMetagameSave)
    {
        if (!loadingTask.IsValidUser(true, true))
        {
            return;
        }

        try
        {
            SaveDataIO.ClearWriteCache();
            await SaveDataIO.DirectoryDelete(SaveDir.GetGameSaveDirectory(), true);
            await SaveDataIO.DirectoryCreate(SaveDir.GetGameSaveDirectory());

            sharecodeSaves.Clear();
            ResetSave(RunType.Class);
            ResetSave(RunType.Daily);
            ResetSave(RunType.MalickaChallenge);
            ResetSave(RunType.RegionRun);
            SetActiveRunType(RunType.Class);

            if (!keepMetagameSave)
            {
                metagameSaveData = new MetagameSaveData();
                metagameSaveData.Init(this);
                StartSavingMetagame();
                RefreshTrackedValueTargets();
            }

            ResetSave(RunType.Class);
        }
        catch (Exception ex)
        {
            LogFileIOError(ex, saveErrorTextKey, SaveDir.GetGameSaveDirectory());
        }
    }

    public void ResetSave(RunType? runTypeNullable = null, string sharecode = "", bool savePotentialEndless = false, bool forceSavePotentialEndless = false)
    {
        RunType runType = RunType.None;

        if (runTypeNullable == null)
        {
            runType = activeRunType;
            sharecode = activeSharecode;
        }
        else
        {
            runType = runTypeNullable.Value;
        }

        if (runType == RunType.None)
        {
            return;
        }

        potentialEndlessSaveData = null;
        if (savePotentialEndless && !IsEndlessRun)
        {
            if (forceSavePotentialEndless || RunTypeUtil.AllowEndless(ActiveSaveData.GetRunTypeEnum()))
            {
                potentialEndlessSaveData = ActiveSaveData;
                potentialEndlessMutableRules = mutableRules;
            }
        }

        activeRunType = runType;
        activeSharecode = sharecode;

        Log.Info(LogGroups.Save, $"Resetting save of type {runType} (sharecode: {sharecode})");

        if (activeRunType == RunType.Share && ActiveSaveRunTypeData == null)
        {
            SaveRunTypeData runTypeData = new SaveRunTypeData(GetShareRunFilename(activeSharecode));
            sharecodeSaves.Add(runTypeData);
        }

        SetFtueScenarioSeenIfAdvanced(false);

        ActiveSaveRunTypeData.SetSaveData(new SaveData());
        ActiveSaveData.SetRunType(runType);
        if (activeRunType == RunType.Class && !GetHasSeenFtueScenario())
        {
            ActiveSaveData.SetIsFtueRun(true);
        }
        if (storyManager != null)
        {
            storyManager.ResetRun();
        }
        allGameData.ClearGeneratedGrantableRewards();
        mutableRules = new MutableRules();

        if (platformServices != null)
        {
            ActiveSaveData.SetPlayerIdentity(platformServices.GetPlayerUniquePlatformID(), platformServices.GetPlayerDisplayName(), AppManager.BuildVersion);
        }
        int seed = UnityEngine.Random.Range(0, int.MaxValue);
        if (forceSeed != 0)
        {
            Log.Info(LogGroups.Save, $"Using forced seed {forceSeed}");
            seed = forceSeed;
        }
        else
        {
            Log.Info(LogGroups.Save, $"Starting new save file with seed {seed}");
        }
        ActiveSaveData.SetSeed(seed);
        ResetRandomState();
        ActiveSaveData.SetVersion(SaveVersion);
        ResetPermanentlyDisabledAbilities();
        ResetDragonsHoard();
        ResetForgePoints();
        SetGold(allGameData.GetBalanceData().GetStartingGold(), true);
        ResetCombatScore();
        ResetRunTimeAccumulator();
        Save(true);

        saveGameResetSignal.Dispatch();
        saveGameChangedSignal.Dispatch();
    }

    public void LoadScenario()
    {
        if (LoadingScreen.HasTask<LoadEndGame>())
        {
            return;
        }

        LoadingScreen.AddTask(new LoadBattleIntroAssets(GetCurrentScenarioData(), LoadingScreen.DisplayStyle.FullScreen, () =>
        {
            if (LoadingScreen.HasTask<LoadEndGame>())
            {
                return;
            }

            screenManager.ShowScreen(ScreenName.BattleIntro);
        }), blocking: true);
    }

    public void ResetRandomState()
    {
        ActiveSaveData.SetRandomState(new RandomState(ActiveSaveData.GetSeed()));
        RandomManager.Init(ActiveSaveData.GetRandomState(), this);
    }

    public void ClearSharecodeSaveData(string sharecode)
    {
        SaveRunTypeData runTypeData = GetSaveRunTypeDataImpl(RunType.Share, sharecode);
        if (runTypeData != null)
        {
            runTypeData.SetSaveData(null);
        }
    }

    public void SetIsFtueRun(bool isFtue)
    {
        ActiveSaveData.SetIsFtueRun(isFtue);
    }

    public bool SetChallenge(ChallengeData challenge, RunType runType)
    {
        activeRunType = runType;
        activeSharecode = challenge.GetSharecodeOrID();
        ActiveSaveData.SetRunType(activeRunType);
        ActiveSaveData.SetChallengeId(activeSharecode);
        ActiveSaveData.SetInitiatorData(challenge.GetInitiatorData());

        return LoadMultiplayerStartingConditions(challenge.GetStartingConditionsCopy());
    }

    public SaveData GetMalickaChallengeSaveData()
    {
        return malickaChallengeSave.SaveData;
    }

    public string GetChallengeOrShareId()
    {
        return ActiveSaveData?.GetChallengeOrShareId();
    }
    public bool IsChallengeOrShare()
    {
        return GetChallengeOrShareId() != null;
    }
    public bool IsSpChallenge()
    {
        return (GetRunType() == RunType.MalickaChallenge);
    }
    public string GetSpChallengeId()
    {
        return ActiveSaveData?.GetSpChallengeId();
    }
    public string GetRunId()
    {
        return ActiveSaveData.GetID();
    }
    public StartingConditions.IReadonly GetStartingConditions()
    {
        return ActiveSaveData?.GetStartingConditions() ?? default(StartingConditions);
    }

    public StartingConditions GetStartingConditionsCopy()
    {
        return ActiveSaveData?.GetStartingConditionsCopy() ?? default;
    }

    public RunType GetRunType()
    {
        return ActiveSaveData?.GetRunTypeEnum() ?? RunType.None;
    }

    public bool IsMultiplayerRun() => RunTypeUtil.IsMultiplayer(GetRunType());
    public bool DoesRunConsiderAllClansUnlocked() => RunTypeUtil.DoesConsiderAllClansUnlocked(GetRunType());

    public string GetShareCode()
    {
        return ActiveSaveData?.GetShareCode() ?? "";
    }

    public bool AllowXpGain()
    {
        return RunTypeUtil.AllowXPGain(GetRunType()) && !IsEndlessRun;
    }

    public bool IsTrueFinalBossUnlocked()
    {
        return ActiveSaveData?.IsTrueFinalBossUnlocked() ?? false;
    }

    public bool IsTrueFinalBossFeatureUnlocked()
    {
        return metagameSaveData.IsFeatureUnlocked(MetagameSaveData.UnlockedFeature.TrueFinalBoss);
    }

    public bool CheckChallengeResults(Action<ChallengeResultsData> onSuccess, Action<NetworkErrorInformation> onFailure = null)
    {
        if (!IsChallengeOrShare())
        {
            return false;
        }

        string[] friendIds = TaskUtil.WaitForResult(platformServices.GetFriendPlatformIDs());

        HadesNetworkCaller.GetChallengeResults(ActiveSaveData.GetRunTypeEnum(), GetChallengeOrShareId(), friendIds, onSuccess, onFailure);
        return true;
    }

    public SpChallengeData GetSpChallengeData()
    {
        return allGameData.FindSpChallengeData(GetSpChallengeId());
    }

    public bool HasSpChallenge()
    {
        return (GetSpChallengeData() != null);
    }

    public bool LoadMultiplayerStartingConditions(StartingConditions startingConditions, bool supressRollingRandomClan = false)
    {
        ActiveSaveData.SetStartingConditions(startingConditions);

        ClassData mainClass = allGameData.FindClassData(ActiveSaveData.GetMainClassID());
        ClassData subClass = allGameData.FindClassData(ActiveSaveData.GetSubClassID());

        if (mainClass != null && subClass != null)
        {
            LoadMutatorsFromFile();
            LoadSoulsFromStartingConditions(startingConditions);
            ResetRandomState();
            LoadClassesFromStartingConditions(startingConditions, supressRollingRandomClan);
            LoadCovenantsFromFile();
            SetActiveSavePyreCharacter(startingConditions.PyreCharacterId, startingConditions.IsRandomPyreHeart ? "random" : "");
            SetupRun();
            Save(true);
            return true;
        }

        Log.Error(LogGroups.AssetLoading, "Could not load classes specified in challenge: " + ActiveSaveData.GetMainClassID() + " " + ActiveSaveData.GetSubClassID());
        return false;
    }

    public void NewProviderFullyInstalled(IProvider provider)
    {
    }

    public void ProviderRemoved(IProvider provider)
    {
        DepInjector.UnmapProvider(provider, ref platformServices);
        DepInjector.UnmapProvider(provider, ref preferencesManager);
        DepInjector.UnmapProvider(provider, ref relicManager);
        DepInjector.UnmapProvider(provider, ref storyManager);
        DepInjector.UnmapProvider(provider, ref runHistoryManager);
        DepInjector.UnmapProvider(provider, ref cardManager);
        DepInjector.UnmapProvider(provider, ref roomManager);
        DepInjector.UnmapProvider(provider, ref cardStatistics);
        DepInjector.UnmapProvider(provider, ref combatManager);
        DepInjector.UnmapProvider(provider, ref screenManager);
        DepInjector.UnmapProvider(provider, ref gameStateManager);
        DepInjector.UnmapProvider(provider, ref fileCacheManager);
        DepInjector.UnmapProvider(provider, ref cheatScreen);
    }

    public static bool CheckIfCardShouldBeUpgradedByClassStarterUpgrade(CardData cardData, ClassData mainClass, ClassData subClass)
    {
        return mainClass.GetAllStarterCards().Contains(cardData) || subClass.GetAllStarterCards().Contains(cardData);
    }

    public void LoadClassesFromStartingConditions(StartingConditions startingConditions, bool supressRollingRandomClan = false)
    {
        ClassData mainClass = allGameData.FindClassData(startingConditions.ClassId);
        ClassData subClass = allGameData.FindClassData(startingConditions.SubclassId);
        int mainClassIndex = startingConditions.MainChampionIndex;
        int subClassIndex = startingConditions.SubChampionIndex;

        bool isRandomMainClass = startingConditions.IsRandomMainClass || mainClass == null;
        string idForRandomMain = "random";
        if ((startingConditions.IsRandomMainClass && !supressRollingRandomClan) || mainClass == null)
        {
            if (startingConditions.RandomMainId.StartsWith("random"))
            {
                idForRandomMain = startingConditions.RandomMainId;
            }
            else if (startingConditions.ClassId.StartsWith("random"))
            {
                idForRandomMain = startingConditions.ClassId;
            }
            mainClass = GetRandomUnlockedClass(subClass, idForRandomMain);
            mainClassIndex = GetRandomUnlockedChampionIndex(mainClass);
        }

        bool isRandomSubClass = startingConditions.IsRandomSubClass || subClass == null;
        string idForRandomSub = "random";
        if ((startingConditions.IsRandomSubClass && !supressRollingRandomClan) || subClass == null)
        {
            if (startingConditions.RandomSubId.StartsWith("random"))
            {
                idForRandomSub = startingConditions.RandomSubId;
            }
            else if (startingConditions.SubclassId.StartsWith("random"))
            {
                idForRandomSub = startingConditions.SubclassId;
            }
            subClass = GetRandomUnlockedClass(mainClass, idForRandomSub);
            subClassIndex = GetRandomUnlockedChampionIndex(subClass);
        }

        SetMainClass(mainClass, mainClassIndex, isRandomMainClass ? idForRandomMain : "");
        SetSubClass(subClass, subClassIndex, isRandomSubClass ? idForRandomSub : "");

        List<CardData> baseClassDeck = new List<CardData>();
        GetBalanceData().GetInitialStarterDeck().CollectCards(baseClassDeck, this, relicManager);

        foreach (var cardData in baseClassDeck)
        {
            CardStateModifiers startingModifiers = null;
            if (CheckIfCardShouldBeUpgradedByClassStarterUpgrade(cardData, mainClass, subClass))
            {
                var upgradeData = mainClass.GetStarterCardUpgrade() != null ? mainClass.GetStarterCardUpgrade() : subClass.GetStarterCardUpgrade();
                if (upgradeData != null)
                {
                    var upgrade = new CardUpgradeState();
                    upgrade.Setup(upgradeData);
                    startingModifiers = new CardStateModifiers();
                    startingModifiers.AddUpgrade(upgrade, null);
                }
            }
            AddCardToDeck(cardData, startingModifiers: startingModifiers, showAnimation: false);
        }

        AddCardToDeck(mainClass.GetChampionCard(mainClassIndex), showAnimation: false);

        List<RelicData> starterRelicList = mainClass.GetStarterRelics();
        for (int i = 0; i < 2; i++)
        {
            foreach (RelicData relicData in starterRelicList)
            {
                AddRelic(relicData);
            }
            starterRelicList = subClass.GetStarterRelics();
        }
    }

    public TrainData GetDefaultTrainData()
    {
        return defaultTrain;
    }

    public RoomData GetDefaultRoomData()
    {
        return defaultRoom;
    }

    public BossRoomVfxData GetBossRoomVfxData()
    {
        return bossRoomVfxData;
    }

    public RoomData GetCurrentRoomData(int floorIndex)
    {
        RoomData roomData = allGameData.FindRoomData(metagameSaveData.GetEquippedRoomCosmetic(floorIndex));
        if (roomData == null || roomData.IsArchived)
        {
            return defaultRoom;
        }
        return roomData;
    }

    void RefreshEquippedRoomCosmetics()
    {
        for (int i = 0; i < 3; i++)
        {
            RoomData roomData = GetCurrentRoomData(i);
            if (IsDlcInstalled(roomData.GetRequiredDLC()) == false)
            {
                metagameSaveData.SetEquippedGlobalRoomCosmetic(i, defaultRoom.GetID());
            }
        }
    }

    public CharacterData GetDefaultPyreCharacterData()
    {
        return GetBalanceData().GetDefaultPyre();
    }

    CharacterData GetPyreCharacterDataFromId(string pyreCharacterId)
    {
        CharacterData characterData = allGameData.FindCharacterData(pyreCharacterId);
        if (characterData == null)
        {
            return GetRandomPyreHeartCharacterData();
        }
        return characterData;
    }

    public void SetEquippedPyreCharacterData(string pyreCharacterId)
    {
        metagameSaveData.SetEquippedPyre(pyreCharacterId);
    }

    public CharacterData GetEquippedPyreCharacterData()
    {
        return GetPyreCharacterDataFromId(metagameSaveData.GetEquippedPyre());
    }

    public CharacterData GetActiveSavePyreCharacterData()
    {
        return ActiveSaveData?.GetPyreCharacterData();
    }

    public PyreArtifactState GetActiveSavePyreArtifactState()
    {
        return ActiveSaveData?.GetPyreArtifactState();
    }

    IEnumerable<PyreArtifactState> GetActiveSavePyreArtifactStates()
    {
        PyreArtifactState pyreArtifactState = ActiveSaveData?.GetPyreArtifactState();
        if (pyreArtifactState != null)
        {
            yield return pyreArtifactState;
        }
    }

    void SetMainClass(ClassData setMainClass, int championIndex, string randomId)
    {
        ActiveSaveData.SetMainClass(setMainClass.GetID(), championIndex, randomId);
        SetGold(GetStartingGoldForClass(setMainClass), true);
    }

    public ClassData GetMainClass()
    {
        if (ActiveSaveData == null)
            return null;

        return allGameData.FindClassData(ActiveSaveData.GetMainClassID());
    }

    public int GetMainChampionIndex()
    {
        return ActiveSaveData?.GetMainChampionIndex() ?? 0;
    }

    public int GetSubChampionIndex()
    {
        return ActiveSaveData?.GetSubChampionIndex() ?? 0;
    }

    public ChampionData GetMainChampionData()
    {
        return GetMainClass()?.GetChampionData(GetMainChampionIndex());
    }

    void SetSubClass(ClassData setSubClass, int championIndex, string randomId)
    {
        ActiveSaveData.SetSubClass(setSubClass.GetID(), championIndex, randomId);
    }

    public ClassData GetSubClass()
    {
        if (ActiveSaveData == null)
            return null;

        return allGameData.FindClassData(ActiveSaveData.GetSubClassID());
    }

    public ChampionData GetSubChampionData()
    {
        return GetSubClass()?.GetChampionData(GetSubChampionIndex());
    }

    public bool HasMainClass()
    {
        return !string.IsNullOrEmpty(ActiveSaveData?.GetMainClassID());
    }

    public void SetClassLevelsAndUnlocks(StartingConditions.UnlockInfo unlockInfo)
    {
        ActiveSaveData.SetClassLevelsAndUnlocks(unlockInfo);
    }

    public StartingConditions.UnlockInfo CreateStartingConditionClassLevelsAndUnlocks()
    {
        IReadOnlyList<ClassData> classList = GetBalanceData().GetClassDatas();
        List<StartingConditions.ClassLevelInfo> classLevels = new List<StartingConditions.ClassLevelInfo>(classList.Count);
        for (int i = 0; i < classList.Count; i++)
        {
            string classId = classList[i].GetID();
            int levelInMetagame = GetClassLevelInMetagame(classId);
            if (!IsClassUnlockedInMetagame(classList[i]))
            {
                levelInMetagame = -1;
            }
            classLevels.Add(new StartingConditions.ClassLevelInfo(classId, levelInMetagame));
        }
        bool trueFinalBossUnlocked = metagameSaveData.IsFeatureUnlocked(MetagameSaveData.UnlockedFeature.TrueFinalBoss);

        return new StartingConditions.UnlockInfo(classLevels, trueFinalBossUnlocked);
    }

    public StartingConditions.UnlockInfo CreateStartingConditionClassLevelsForMalickaChallenge()
    {
        var response = CreateStartingConditionClassLevelsAndUnlocks();
        ClassData.ClanEra unlockedEra = GetClanErasUnlockedInMetagame();
        for (int i = 0; i < response.classLevels.Count; i++)
        {
            if (!response.classLevels[i].IsClassUnlocked())
            {
                string classId = response.classLevels[i].classId;
                ClassData classData = allGameData.FindClassData(classId);
                if (classData.IsClanEra(unlockedEra))
                {
                    response.classLevels[i] = new StartingConditions.ClassLevelInfo(classId, 1);
                }
            }
        }

        return response;
    }

    ClassData GetRandomUnlockedClass(ClassData avoidClass, string randomId = "")
    {
        using (GenericPools.GetList(out List<ClassData> avoidAdditionalClasses))
        {
            if (randomId != "random")
            {
                IEnumerable<ClassData> availableClassDatas = GetBalanceData().GetClassDatas().Where((ClassData cd) => IsDlcInstalled(cd.GetRequiredDlc())).ToList(); ;

                foreach (ClassData classData in availableClassDatas)
                {
                    switch (randomId)
                    {
                        case "randomYoungEra":
                            if (classData.IsCrew())
                            {
                                avoidAdditionalClasses.Add(classData);
                            }
                            break;
                        case "randomLegacyEra":
                            if (!classData.IsCrew())
                            {
                                avoidAdditionalClasses.Add(classData);
                            }
                            break;
                    }
                }
            }

            return GetBalanceData().GetClassDatas().Where((ClassData cd) => IsUnlockedAndAvailableWhenStartingRun(cd) && cd != avoidClass && !avoidAdditionalClasses.Contains(cd)).RandomElement(RngId.NonDeterministic);
        }
    }

    int GetRandomUnlockedChampionIndex(ClassData classData)
    {
        if (IsChampionUnlockedWhenStartingRun(classData, 1) == false)
        {
            return 0;
        }
        return RandomManager.Range(0, 2, RngId.NonDeterministic);
    }

    public List<CardState> GetDeckState()
    {
        return ActiveSaveData?.GetDeckState();
    }

    public List<CardState> GetCachedDeckState()
    {
        return ActiveSaveData?.GetCachedDeckState();
    }

    public int AddMergedCardState(CardState cardState)
    {
        if (ActiveSaveData == null)
        {
            if (!IsInActiveGameplay())
            {
                tempMergedCardStates.Add(cardState);
            }
            return -1;

        }
        else
        {
            return ActiveSaveData.AddMergedCardState(cardState);
        }
    }

    public CardState GetMergedCardState(int id)
    {

        if (ActiveSaveData == null)
        {
            if (!IsInActiveGameplay())
            {
                if (id >= 0 && id < tempMergedCardStates.Count)
                {
                    return tempMergedCardStates[id];
                }
                return null;
            }
        }
        
        return ActiveSaveData?.GetMergedCardState(id);

    }

    public int AddGraftedCardState(CardState cardState)
    {
        if (ActiveSaveData == null)
        {
            if (!IsInActiveGameplay())
            {
                tempGraftedCardStates.Add(cardState);
            }
            return -1;

        }
        else
        {
            return ActiveSaveData.AddGraftedCardState(cardState);
        }
    }

    public CardState GetGraftedCardState(int id)
    {

        if (ActiveSaveData == null)
        {
            if (!IsInActiveGameplay())
            {
                if (id >= 0 && id < tempGraftedCardStates.Count)
                {
                    return tempGraftedCardStates[id];
                }
                return null;
            }
        }

        return ActiveSaveData?.GetGraftedCardState(id);

    }

    public IReadOnlyList<CardState> GetGraftedCardStates()
    {
        if (ActiveSaveData != null)
        {
            return ActiveSaveData.GetGraftedCardStates();
        }
        else
        {
            return Array.Empty<CardState>();
        }
    }

    public int AddBoxedCardState(CardState cardState)
    {
        if (ActiveSaveData == null)
        {
            if (!IsInActiveGameplay())
            {
                tempBoxedCardStates.Add(cardState);
            }
            return -1;
        }
        else
        {
            return ActiveSaveData.AddBoxedCardState(cardState);
        }
    }

    public CardState GetBoxedCardState(int id)
    {

        if (ActiveSaveData == null)
        {
            if (!IsInActiveGameplay())
            {
                if (id >= 0 && id < tempBoxedCardStates.Count)
                {
                    return tempBoxedCardStates[id];
                }
                return null;
            }
        }

        return ActiveSaveData?.GetBoxedCardState(id);

    }

    public IReadOnlyList<CardState> GetBoxedCardStates()
    {
        return ActiveSaveData?.GetBoxedCardStates() ?? new List<CardState>(0);
    }

    public int GetVisibleDeckCount()
    {
        int deckCount = GetDeckState()?.Count ?? 0;
        return deckCount - (StartOfRunShowcaseCards?.Count ?? 0) - (pendingAddedCards?.Count ?? 0);
    }

    public bool IsPresentInDeck(CardState card)
    {
        return ActiveSaveData.GetDeckState().Contains(card);
    }

    public int GetCardCount(string cardName)
    {
        int cardCount = 0;
        foreach (CardState cardState in GetDeckState())
        {
            if (cardState.GetAssetName().Equals(cardName))
            {
                cardCount++;
            }
        }
        return cardCount;
    }

    public int GetCardCount(CardType cardType)
    {
        int cardCount = 0;
        foreach (CardState cardState in GetDeckState())
        {
            if (cardState.GetCardType() == cardType)
            {
                cardCount++;
            }
        }
        return cardCount;
    }

    public int GetCardCountById(string cardDataId)
    {
        int cardCount = 0;
        foreach (CardState cardState in GetDeckState())
        {
            if (cardState.GetCardDataID() == cardDataId)
            {
                cardCount++;
            }
        }
        return cardCount;
    }

    public bool HasCardById(string cardDataId)
    {
        bool cardFound = false;
        foreach (CardState cardState in GetDeckState())
        {
            if (cardState.GetCardDataID() == cardDataId)
            {
                cardFound = true;
                break;
            }
        }
        return cardFound;
    }

    public CardState AddCardToDeck(CardData cardData, CardStateModifiers startingModifiers = null, bool applyExistingRelicModifiers = false, int extraCopies = 0, bool applyExtraCopiesMutator = false, bool showAnimation = false, bool setupStartingUpgrades = true, bool setPurified = false, bool notifyDeckCount = true)
    {
        metagameSaveData.MarkCardDiscovered(cardData);
        CardState card = AddCardStateFromData(cardData, startingModifiers, applyExistingRelicModifiers, extraCopies, applyExtraCopiesMutator, notifyDeckCounts: (!showAnimation && notifyDeckCount), setupStartingUpgrades: setupStartingUpgrades, setPurified: setPurified);
        if (showAnimation)
        {
            ShowCardAddedAnimation(card);
        }

        relicManager.NotifyOnCardAddedToDeck(card);
        playerManager.OnCardAdded(card);
        UpdateCardTraitsOnDeckChanged();
        cardAddedSignal.Dispatch(card);
        return card;
    }

    public void ShowCardAddedAnimation(CardState cardState, Action onComplete = null)
    {
        pendingAddedCards.Add(cardState);

        CardAnimator.CardAnimationParameters anim = CardAnimator.CardAnimationParameters.FromCardState(cardState, null, Vector3.zero, Vector3.zero, HandUI.DiscardEffect.Default);
        anim.rewardReceiver = RewardType.Card;
        anim.animCompleteCallback = () =>
        {
            pendingAddedCards.Remove(cardState);
            deckNotifications.ForEach(rn => rn.DeckChangedNotification(GetDeckState(), GetVisibleDeckCount()));
            onComplete?.Invoke();
        };
        CardAnimator.DoCardMovementAnimation.Dispatch(anim);
    }

    public void DrawSpecificCard(CardState card)
    {
        if (cardManager != null)
        {
            cardManager.DrawSpecificCard(card, useEffectDelay: false, drawSource: HandUI.DrawSource.Deck);
        }
    }

    public void RemoveCardFromDeck(CardState cardState)
    {
        List<CardState> deck = ActiveSaveData.GetDeckState();
        bool cardRemoved = deck.Remove(cardState);
        deckNotifications.ForEach(rn => rn.DeckChangedNotification(deck, GetVisibleDeckCount()));
        cardRemovedSignal.Dispatch(cardState.GetID());

        if (cardRemoved)
        {
            relicManager.NotifyOnCardRemovedFromDeck(cardState);
        }

        UpdateCardTraitsOnDeckChanged();
    }

    public void RemoveMatchingCardsFromDeck(string cardDataId)
    {
        ActiveSaveData.GetDeckState().RemoveAll((CardState card) => card.GetCardDataID() == cardDataId);

    }
}
