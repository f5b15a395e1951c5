using System;
using System.Linq;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

public sealed partial class SaveManager : MonoBehaviour, IProvider, IClient
{
    public void NewProviderAvailable(IProvider provider)
    {
        if (DepInjector.MapProvider(provider, ref platformServices) && ActiveSaveData != null)
        {
            ActiveSaveData.SetPlayerIdentity(platformServices.GetPlayerUniquePlatformID(), platformServices.GetPlayerDisplayName(),
                AppManager.BuildVersion);
        }

        if (DepInjector.MapProvider(provider, ref preferencesManager))
        {
            preferencesManager.gameSpeedChanged.AddListener(_ => gameSpeedChangedSignal?.Dispatch());
        }

        DepInjector.MapProvider(provider, ref relicManager);
        DepInjector.MapProvider(provider, ref storyManager);
        DepInjector.MapProvider(provider, ref runHistoryManager);
        DepInjector.MapProvider(provider, ref roomManager);
        DepInjector.MapProvider(provider, ref playerManager);
        DepInjector.MapProvider(provider, ref gameStateManager);
        if (DepInjector.MapProvider(provider, ref cardManager))
        {
            cardManager.OnCardPlayedCallback += CheckPlayedCard;
        }
        DepInjector.MapProvider(provider, ref cardStatistics);

        if (DepInjector.MapProvider(provider, ref combatManager))
        {
#if LANSALIX_LOGGING_ENABLED
            if (combatManager.characterRemovedSignal == null)
            {
                Log.Error(LogGroups.Engine, "combatManager.characterRemovedSignal is null in SaveManager.NewProviderAvailable()");
            }
#endif
            combatManager.characterRemovedSignal.AddListener(CheckRemovedCharacter);
            combatManager.combatPhaseSignal.AddListener(HandleCombatPhaseSignal);
        }

        if (DepInjector.MapProvider(provider, ref screenManager))
        {
            CheatManager.SetupConsoleCommands(this, screenManager);
            StartCoroutine(TryAutoRunscriptAfterInitializationDelay());
        }

        if (DepInjector.MapProvider(provider, ref allGameManagers))
        {
            CheatManager.SetupAllGameManagers(allGameManagers);
        }

        if (DepInjector.MapProvider(provider, ref fileCacheManager))
        {
            fileCacheManager.Initialize(this);
        }
        
        if (DepInjector.MapProvider(provider, ref cheatScreen))
        {
            // Metagame Cheats
            cheatScreen.AddCheat("Unlock All", "SaveManager",
                delegate
                {
                    CheatManager.SubmitCommand("UnlockAll");
                },
                closeCheatScreenOnTrigger: false,
                layoutGroup: CheatScreen.LayoutGroup.Metagame);
            cheatScreen.AddCheat("Unlock All Clans", "SaveManager",
                delegate
                {
                    CheatManager.SubmitCommand("UnlockAllClasses");
                },
                closeCheatScreenOnTrigger: false,
                layoutGroup: CheatScreen.LayoutGroup.Metagame);
            cheatScreen.AddCheat("Logbook: Discover All", "SaveManager",
                delegate
                {
                    CheatManager.SubmitCommand("DiscoverAll");
                },
                closeCheatScreenOnTrigger: false,
                layoutGroup: CheatScreen.LayoutGroup.Metagame);
            cheatScreen.AddCheat("Logbook: Master All", "SaveManager",
                delegate
                {
                    CheatManager.SubmitCommand("MasterAllCards");
                },
                closeCheatScreenOnTrigger: false,
                layoutGroup: CheatScreen.LayoutGroup.Metagame);
            cheatScreen.AddCheat("Win All Clan Combos", "SaveManager",
                delegate
                {
                    CheatManager.SubmitCommand("WinWithAllClassCombos");
                },
                closeCheatScreenOnTrigger: false,
                layoutGroup: CheatScreen.LayoutGroup.Metagame);
            cheatScreen.AddCheat("Delete Local Run History", "SaveManager",
                delegate
                {
                    CheatManager.SubmitCommand("DeleteLocalRunHistory");
                },
                closeCheatScreenOnTrigger: false,
                layoutGroup: CheatScreen.LayoutGroup.Metagame);
            cheatScreen.AddCheat("Unlock All Card Frames", "SaveManager",
                delegate
                {
                    CheatManager.SubmitCommand("UnlockAllCardFrames");
                },
                closeCheatScreenOnTrigger: false,
                layoutGroup: CheatScreen.LayoutGroup.Metagame);

            cheatScreen.AddCheat("Set Tutorials Seen", "SaveManager",
                delegate
                {
                    CheatManager.SubmitCommand("SeeAllOneTimeMessages");
                },
                closeCheatScreenOnTrigger: false,
                layoutGroup: CheatScreen.LayoutGroup.Metagame);
            
            cheatScreen.AddCheat("Unlock All Challenges", "SaveManager",
                delegate
                {
                    CheatManager.SubmitCommand("UnlockAllChallenges");
                },
                closeCheatScreenOnTrigger: false,
                layoutGroup: CheatScreen.LayoutGroup.Metagame);

            cheatScreen.AddCheat("Lock All Challenges", "SaveManager",
                 delegate
                 {
                     CheatManager.SubmitCommand("LockAllChallenges");
                 },
                 closeCheatScreenOnTrigger: false,
                 layoutGroup: CheatScreen.LayoutGroup.Metagame);

            cheatScreen.AddCheat("Discover All Enemies", "SaveManager",
                delegate
                {
                    CheatManager.SubmitCommand("EncounterAllEnemies");
                },
                closeCheatScreenOnTrigger: false,
                layoutGroup: CheatScreen.LayoutGroup.Metagame);
            cheatScreen.AddCheat("Clear All Discovered Enemies", "SaveManager",
                delegate
                {
                    CheatManager.SubmitCommand("ClearAllEncounteredEnemies");
                },
                closeCheatScreenOnTrigger: false,
                layoutGroup: CheatScreen.LayoutGroup.Metagame);
            
            cheatScreen.AddCheat("Unlock All Pyre Hearts", "SaveManager",
                delegate
                {
                    CheatManager.SubmitCommand("UnlockAllPyreHearts");
                },
                closeCheatScreenOnTrigger: false,
                layoutGroup: CheatScreen.LayoutGroup.Metagame);

            cheatScreen.AddCheat("Unlock All Train Cosmetics", "SaveManager",
                delegate
                {
                    CheatManager.SubmitCommand("UnlockAllTrainCosmetics");
                    CheatManager.SubmitCommand("UnlockAllRoomCosmetics");
                },
                closeCheatScreenOnTrigger: false,
                layoutGroup: CheatScreen.LayoutGroup.Metagame);
            cheatScreen.AddCheat("Complete Story", "SaveManager",
                delegate
                {
                    CheatManager.SubmitCommand("CompleteAllStoryProgression");
                },
                closeCheatScreenOnTrigger: false,
                layoutGroup: CheatScreen.LayoutGroup.Metagame);

            // Run Cheats
            if (screenManager.IsGameplayScreenActive())
            {
                cheatScreen.AddCheat("Win Run", "SaveManager",
                delegate
                {
                    CheatManager.SubmitCommand("WinRun");
                },
                closeCheatScreenOnTrigger: true,
                layoutGroup: CheatScreen.LayoutGroup.Run);
                cheatScreen.AddCheat("Lose Run", "SaveManager",
                delegate
                {
                    CheatManager.SubmitCommand("GameOver");
                },
                closeCheatScreenOnTrigger: true,
                layoutGroup: CheatScreen.LayoutGroup.Run);
                cheatScreen.AddCheat("Modify Deck/Artifacts", "SaveManager",
                    delegate
                    {
                        cheatScreen.OpenSaveManipulationDialog();
                    },
                    closeCheatScreenOnTrigger: false,
                    layoutGroup: CheatScreen.LayoutGroup.Run);
                cheatScreen.AddCheat("-1 HP", "SaveManager",
                    delegate
                    {
                        CheatManager.SubmitCommand("PyreHP -1");
                    },
                    closeCheatScreenOnTrigger: false,
                    layoutGroup: CheatScreen.LayoutGroup.Run);
                cheatScreen.AddCheat("HP = 1", "SaveManager",
                    delegate
                    {
                        CheatManager.SubmitCommand("PyreHP 1");
                    },
                    closeCheatScreenOnTrigger: false,
                    layoutGroup: CheatScreen.LayoutGroup.Run);
                cheatScreen.AddCheat("+1 HP", "SaveManager",
                    delegate
                    {
                        CheatManager.SubmitCommand("PyreHP +1");
                    },
                    closeCheatScreenOnTrigger: false,
                    layoutGroup: CheatScreen.LayoutGroup.Run);
                cheatScreen.AddCheat("+10 Gold", "SaveManager",
                    delegate
                    {
                        CheatManager.SubmitCommand("Gold +10");
                    },
                    closeCheatScreenOnTrigger: false,
                    layoutGroup: CheatScreen.LayoutGroup.Run);
                cheatScreen.AddCheat("+100 Gold", "SaveManager",
                    delegate
                    {
                        CheatManager.SubmitCommand("Gold +100");
                    },
                    closeCheatScreenOnTrigger: false,
                    layoutGroup: CheatScreen.LayoutGroup.Run);
                cheatScreen.AddCheat("-100 Gold", "SaveManager",
                    delegate
                    {
                        CheatManager.SubmitCommand("Gold -100");
                    },
                    closeCheatScreenOnTrigger: false,
                    layoutGroup: CheatScreen.LayoutGroup.Run);
                cheatScreen.AddCheat("+100 Class XP", "SaveManager",
                    delegate
                    {
                        CheatManager.SubmitCommand("XP +100");
                    },
                    closeCheatScreenOnTrigger: false,
                    layoutGroup: CheatScreen.LayoutGroup.Run);
                cheatScreen.AddCheat("Class Level +1", "SaveManager",
                    delegate
                    {
                        CheatManager.SubmitCommand("ClassLevel +1");
                    },
                    closeCheatScreenOnTrigger: false,
                    layoutGroup: CheatScreen.LayoutGroup.Run);
                cheatScreen.AddCheat("Class Level -1", "SaveManager",
                    delegate
                    {
                        CheatManager.SubmitCommand("ClassLevel -1");
                    },
                    closeCheatScreenOnTrigger: false,
                    layoutGroup: CheatScreen.LayoutGroup.Run);
                cheatScreen.AddCheat("Get All Equipment", "SaveManager",
                    delegate
                    {
                        CheatManager.SubmitCommand("GetAllEquipment");
                    },
                    closeCheatScreenOnTrigger: false,
                    layoutGroup: CheatScreen.LayoutGroup.Run);
                cheatScreen.AddCheat("Get Random Artifact", "SaveManager",
                    delegate
                    {
                        CheatManager.SubmitCommand("GetRandomArtifact");
                    },
                    closeCheatScreenOnTrigger: false,
                    layoutGroup: CheatScreen.LayoutGroup.Run);
                cheatScreen.AddCheat("Get Random Card", "SaveManager",
                    delegate
                    {
                        CheatManager.SubmitCommand("GetRandomCard");
                    },
                    closeCheatScreenOnTrigger: false,
                    layoutGroup: CheatScreen.LayoutGroup.Run);
            }

            // Combat Cheats
            if (IsInBattle())
            {
                cheatScreen.AddCheat("Win Battle", "SaveManager",
                    delegate
                    {
                        CheatManager.SubmitCommand("EndBattle");
                    },
                    closeCheatScreenOnTrigger: true,
                    layoutGroup: CheatScreen.LayoutGroup.Battle);
                cheatScreen.AddCheat("Draw Card", "SaveManager",
                    delegate
                    {
                        CheatManager.SubmitCommand("DrawCards 1");
                    },
                    closeCheatScreenOnTrigger: false,
                    layoutGroup: CheatScreen.LayoutGroup.Battle);
                
                const string ENABLE_UNLIMITED_EMBER = "Enable Unlimited Ember";
                const string DISABLE_UNLIMITED_EMBER = "Disable Unlimited Ember";
                string unlimitedLabel = Cheats.UnlimitedEmber ? DISABLE_UNLIMITED_EMBER : ENABLE_UNLIMITED_EMBER;
                const string ENABLE_MONSTER_GOD_MODE = "Enable God Mode";
                const string DISABLE_MONSTER_GOD_MODE = "Disable God Mode";
                string godModeLabel = Cheats.MonsterGodMode ? DISABLE_MONSTER_GOD_MODE : ENABLE_MONSTER_GOD_MODE;

                cheatScreen.AddCheat(unlimitedLabel, "SaveManager",
                    delegate
                    {
                        if (Cheats.UnlimitedEmber)
                        {
                            cheatScreen.Relabel(DISABLE_UNLIMITED_EMBER, ENABLE_UNLIMITED_EMBER);
                        }
                        else
                        {
                            cheatScreen.Relabel(ENABLE_UNLIMITED_EMBER, DISABLE_UNLIMITED_EMBER);
                        }

                        CheatManager.SubmitCommand("GodEmber");
                    },
                    closeCheatScreenOnTrigger: false,
                    layoutGroup: CheatScreen.LayoutGroup.Battle);
                cheatScreen.AddCheat("+1 Ember", "SaveManager",
                    delegate
                    {
                        CheatManager.SubmitCommand("Ember +1");
                    },
                    closeCheatScreenOnTrigger: false,
                    layoutGroup: CheatScreen.LayoutGroup.Battle); 
                cheatScreen.AddCheat("Clear Ember", "SaveManager",
                    delegate
                    {
                        CheatManager.SubmitCommand("Ember 0");
                    },
                    closeCheatScreenOnTrigger: false,
                    layoutGroup: CheatScreen.LayoutGroup.Battle);
                cheatScreen.AddCheat(godModeLabel, "SaveManager",
                    delegate
                    {
                        if (Cheats.MonsterGodMode)
                        {
                            cheatScreen.Relabel(DISABLE_MONSTER_GOD_MODE, ENABLE_MONSTER_GOD_MODE);
                        }
                        else
                        {
                            cheatScreen.Relabel(ENABLE_MONSTER_GOD_MODE, DISABLE_MONSTER_GOD_MODE);
                        }

                        CheatManager.SubmitCommand("GodMonsters");
                    },
                    closeCheatScreenOnTrigger: false,
                    layoutGroup: CheatScreen.LayoutGroup.Battle);
                cheatScreen.AddCheat("Discard Hand", "SaveManager",
                    delegate
                    {
                        CheatManager.SubmitCommand("DiscardAll");
                    },
                    closeCheatScreenOnTrigger: true,
                    layoutGroup: CheatScreen.LayoutGroup.Battle);
                cheatScreen.AddCheat("Clear Ability Cooldowns", "SaveManager",
                    delegate
                    {
                        CheatManager.SubmitCommand("ClearAllAbilityCooldowns");
                    },
                    closeCheatScreenOnTrigger: true,
                    layoutGroup: CheatScreen.LayoutGroup.Battle);
                cheatScreen.AddCheat("Spawn Spam Friendlies", "SaveManager",
                    delegate
                    {
                        CheatManager.SubmitCommand("SpawnSpamFriendlies");
                    },
                    closeCheatScreenOnTrigger: false,
                    layoutGroup: CheatScreen.LayoutGroup.Battle);
                cheatScreen.AddCheat("Spawn Spam Enemies", "SaveManager",
                    delegate
                    {
                        CheatManager.SubmitCommand("SpawnSpamEnemies");
                    },
                    closeCheatScreenOnTrigger: false,
                    layoutGroup: CheatScreen.LayoutGroup.Battle);
            }

            //Global cheats
            cheatScreen.AddCheat("Show Bundles", "SaveManager",
                delegate
                {
                    CheatManager.SubmitCommand("ShowBundles");
                },
                closeCheatScreenOnTrigger: false,
                layoutGroup: CheatScreen.LayoutGroup.Global);
            cheatScreen.AddCheat("Toggle Train Chasis", "SaveManager",
                delegate
                {
                    CheatManager.SubmitCommand("ToggleTrainChasis");
                },
                closeCheatScreenOnTrigger: false,
                layoutGroup: CheatScreen.LayoutGroup.Global);
            cheatScreen.AddCheat("Toggle Train Chasis Particles", "SaveManager",
                delegate
                {
                    CheatManager.SubmitCommand("ToggleTrainChasisParticles");
                },
                closeCheatScreenOnTrigger: false,
                layoutGroup: CheatScreen.LayoutGroup.Global);
            cheatScreen.AddCheat("Toggle Train Room Background", "SaveManager",
                delegate
                {
                    CheatManager.SubmitCommand("ToggleTrainRoomBackground");
                },
                closeCheatScreenOnTrigger: false,
                layoutGroup: CheatScreen.LayoutGroup.Global);
            cheatScreen.AddCheat("Toggle Train Room Particles", "SaveManager",
                delegate
                {
                    CheatManager.SubmitCommand("ToggleTrainRoomParticles");
                },
                closeCheatScreenOnTrigger: false,
                layoutGroup: CheatScreen.LayoutGroup.Global);
            cheatScreen.AddCheat("Toggle Background", "SaveManager",
                delegate
                {
                    CheatManager.SubmitCommand("ToggleBackground");
                },
                closeCheatScreenOnTrigger: false,
                layoutGroup: CheatScreen.LayoutGroup.Global);
            
            var allGfxSettingNames = new[] 
            {
                "MSAA", "AO", "Motion Blur", "Bloom", "Fast Bloom", "Lights Cast Shadows", "Ice Refraction",
            };
            cheatScreen.AddCheat("Enable All Gfx", "SaveManager",
                delegate
                {
                    foreach (var settingName in allGfxSettingNames)
                        cheatScreen.Relabel("Enable " + settingName, "Disable " + settingName);
                    CheatManager.SubmitCommand("EnableAllGraphicsSettings");
                },
                closeCheatScreenOnTrigger: false,
                layoutGroup: CheatScreen.LayoutGroup.Global);
            cheatScreen.AddCheat("Disable All Gfx", "SaveManager",
                delegate
                {
                    foreach (var settingName in allGfxSettingNames)
                        cheatScreen.Relabel("Disable " + settingName, "Enable " + settingName);
                    CheatManager.SubmitCommand("DisableAllGraphicsSettings");
                },
                closeCheatScreenOnTrigger: false,
                layoutGroup: CheatScreen.LayoutGroup.Global);

            AddGlobalSettingToggle(() => preferencesManager.GraphicsQuality.msaa, "MSAA", "MSAA");
            AddGlobalSettingToggle(() => preferencesManager.GraphicsQuality.ambientOcclusion, "AO", "AmbientOcclusion");
            AddGlobalSettingToggle(() => preferencesManager.GraphicsQuality.motionBlur, "Motion Blur", "MotionBlur");
            AddGlobalSettingToggle(() => preferencesManager.GraphicsQuality.bloom, "Bloom", "Bloom");
            AddGlobalSettingToggle(() => preferencesManager.GraphicsQuality.fastBloom, "Fast Bloom", "FastBloom");
            AddGlobalSettingToggle(() => preferencesManager.GraphicsQuality.LightsCastShadows, "Lights Cast Shadows", "LightsCastShadows");
            AddGlobalSettingToggle(() => preferencesManager.GraphicsQuality.IceRefraction, "Ice Refraction", "IceRefraction");
        }

        void AddGlobalSettingToggle(Func<bool> getSettingValue, string settingName, string cheatCommandName)
        {
            cheatScreen.AddCheat((getSettingValue() ? "Disable" : "Enable") + " " + settingName, "SaveManager",
                delegate
                {
                    string disableLabel = (getSettingValue() ? "Disable" : "Enable") + " " + settingName;
                    string enableLabel = (getSettingValue() ? "Enable" : "Disable") + " " + settingName;
                    cheatScreen.Relabel(disableLabel, enableLabel);
                    CheatManager.SubmitCommand(cheatCommandName);
                },
                closeCheatScreenOnTrigger: false,
                layoutGroup: CheatScreen.LayoutGroup.Global);
        }
    }

    public void FinishRun()
    {
        if (HasMainClass())
        {
            if(AllowXpGain())
            {
                AddXPToClass(ActiveSaveData.GetMainClassID(), GetScore(), true);
                AddXPToClass(ActiveSaveData.GetSubClassID(), GetScore(), false);
            }

            UpdateLifetimeRunStats();
        }
        var dlc = GetRunType() == RunType.RegionRun ? DLC.Railforged : DLC.None;
        RollCharacterDialogue(dlc);   
        ResetSave(activeRunType, activeSharecode, true, false);
    }

    public void RollCharacterDialogue(DLC dlc)
    {
        metagameSaveData.ClearCurrentRolledDialogues();

        // Try to advance story progression before determining whether to show dialogue.
        TryToAdvanceStory(dlc);

        if (HasStoryDialogueToDisplay(dlc))
        {
            return; // Can't override story dialogue
        }

        // If story dialogue isn't ready to roll or display, determine whether to show orthogonal character dialog.
        DialogueTriggerType triggerType = dlc == DLC.Railforged ? DialogueTriggerType.OptionalRiftStationAppearance : DialogueTriggerType.OptionalOutpostAppearance;
        bool rolled = RollCharacterDialogue(triggerType, dlc, true);
        if (!rolled)
        {
            // Non-priority dialogue has a percentage chance to appear.
            int optionalDialogueChance = GetBalanceData().GetChanceOfOptionalOutpostDialogue();
            if (RandomManager.Range(0, 100, RngId.NonDeterministic) < optionalDialogueChance)
            {
                RollCharacterDialogue(triggerType, dlc, false);
            }
        }
    }
    private bool RollCharacterDialogue(DialogueTriggerType triggerType, DLC dlc, bool priorityOnly = false)
    {
        DialoguePool pool = allGameData.GetDialogueCollectionData().GetDialoguePool(triggerType);
        if (pool is not null && !CoreUtil.IsPaxDemoBuild())
        {
            DialogueData dialogue = pool.RollDialogue(this, priorityOnly, dlc);
            if (dialogue != null)
            {
                var dialogueSlotType = dialogue.GetSlot()?.GetSlotType() ?? DialogueSlotType.None;
                metagameSaveData.SetCurrentRolledDialogue(triggerType, dialogueSlotType, dialogue.GetID());

                Log.Info(LogGroups.Gameplay, $"Rolled character dialogue: {triggerType}, {dialogueSlotType}, {dialogue.name}");
                return true;
            }
        }
        return false;
    }

    public bool DoesOutpostLocationHaveDialogue(DialogueSlotType dialogueSlot, DLC dlc)
    {
        var triggerType = dlc == DLC.Railforged ? DialogueTriggerType.OptionalRiftStationAppearance : DialogueTriggerType.OptionalOutpostAppearance;
        return FindDialogueToShow(triggerType, dialogueSlot, dlc) != null;
    }
    
    public MetagameSaveData.RolledDialogue FindDialogueToShow(DialogueTriggerType triggerType, DialogueSlotType dialogueSlot, DLC dlc)
    {
        MetagameSaveData.RolledDialogue rolledDialogue = metagameSaveData.FindCurrentRolledDialogue(triggerType);
        if (rolledDialogue == null)
            return null;

        if (triggerType == DialogueTriggerType.OptionalOutpostAppearance && rolledDialogue.slotType != dialogueSlot)
            return null;

        if (triggerType == DialogueTriggerType.OptionalRiftStationAppearance && rolledDialogue.slotType != dialogueSlot)
            return null;
            
        if (metagameSaveData.IsDialogueCompleted(rolledDialogue.dialogueDataId, dlc))
            return null;

        return rolledDialogue;
    }

    public int GetStoryProgression(DLC dlc)
    {
        if (CoreUtil.IsPaxDemoBuild())
            return allGameData.GetDialogueCollectionData().GetStoryProgressionDatas(dlc).Count;
        else
            return metagameSaveData.GetStoryProgression(dlc);
    }

    public StoryProgressionData GetCurrentStoryProgressionData(DLC dlc)
    {
        return allGameData.GetDialogueCollectionData().GetStoryProgressionData(GetStoryProgression(dlc), dlc);
    }

    public StoryProgressionData GetNextStoryProgressionData(DLC dlc)
    {
        return allGameData.GetDialogueCollectionData().GetStoryProgressionData(GetStoryProgression(dlc) + 1, dlc);
    }

    public StoryProgressionData GetNextRewardStoryProgressionData(DLC dlc)
    {
        var storyProgressionDatas = allGameData.GetDialogueCollectionData().GetStoryProgressionDatas(dlc);
        for (int i = GetStoryProgression(dlc) + 1; i < storyProgressionDatas.Count; ++i)
        {
            if (storyProgressionDatas[i].GetReward().GetRewardType() != StoryProgressionRewardType.None)
            {
                return storyProgressionDatas[i];
            }
        }
        
        return null;
    }

    // Attempt to advance story progression. Returns true if advancement occurred.
    public bool TryToAdvanceStory(DLC dlc)
    {
        StoryProgressionData data = GetCurrentStoryProgressionData(dlc);
        if (data == null)
        {
            return false; // No story to progress.
        }
         
        if (!metagameSaveData.IsDialogueCompleted(data.GetDialogue().GetID(), dlc))
        {
            return false; // Not done with current dialogue.
        }

        StoryProgressionData nextData = GetNextStoryProgressionData(dlc);
        if (nextData != null && !IsUnlockCriteriaMet(nextData.GetProgressionCondition()))
        {
            return false; // Can't progress until the criteria for the next story event is met.
        }

        Log.Info(LogGroups.Gameflow, $"Advancing story progression from {GetStoryProgression(dlc)}, {data.name}");
        metagameSaveData.AdvanceStoryProgression(dlc);
        return true;
    }

    public bool HasStoryDialogueToDisplay(DLC dlc)
    {
        StoryProgressionData data = GetCurrentStoryProgressionData(dlc);
        return data != null && !metagameSaveData.IsDialogueCompleted(data.GetDialogue().GetID(), dlc) && IsUnlockCriteriaMet(data.GetProgressionCondition());
    }

    public bool HasSeenFirstDialogue(DLC dlc)
    {
        return GetStoryProgression(dlc) != 0 || !HasStoryDialogueToDisplay(dlc);
    }

    public void GiveStoryProgressionReward(StoryProgressionReward reward)
    {
        switch (reward.GetRewardType())
        {
            case StoryProgressionRewardType.None:
                break;
            case StoryProgressionRewardType.UnlockChallengeRuns:
                metagameSaveData.UnlockFeature(MetagameSaveData.UnlockedFeature.SpChallenges);
                break;
            case StoryProgressionRewardType.UnlockCrew:
                if(metagameSaveData.UnlockFeature(MetagameSaveData.UnlockedFeature.Crew))
                {
                    RefreshTrackedValueTargets();
                    AddPendingUnlock(MetagameSaveData.UnlockedFeature.Crew);
                }
                break;
            case StoryProgressionRewardType.UnlockTrueFinalBoss:
                if (metagameSaveData.UnlockFeature(MetagameSaveData.UnlockedFeature.TrueFinalBoss))
                {
                    AddPendingUnlock(MetagameSaveData.UnlockedFeature.TrueFinalBoss);
                }
                break;
            case StoryProgressionRewardType.UnlockCosmetic:
                RoomData paramRoom = reward.GetParamRoom();
                if (paramRoom != null)
                {
                    UnlockRoomCosmetic(paramRoom.GetID());
                }
                break;
        }
    }

    public void TrackRunResults()
    {
        metagameSaveData.ClearChecklistChanges();

        if (HasMainClass())
        {
            //determine max covenant random random random
            bool isMaxCovenantRandomRandomRandom = (ActiveSaveData.GetAscensionLevel() == MetagameArchiveCount) && ActiveSaveData.GetStartingConditions().IsRandomRandomRandom;

            //determine no undos or restarts
            bool isClean = ActiveSaveData.GetReplayData().GetNumUndosUsedThisRun() == 0 &&
                            ActiveSaveData.GetReplayData().GetNumRestartsUsedThisRun() == 0;

            BalanceData balanceData = GetBalanceData();
            VictoryType victoryType = ActiveSaveData.GetVictoryTypeAfterGameOver(balanceData, out bool wentPastRunLength);
            if (victoryType != VictoryType.None)
            {
                bool isTitan = victoryType == VictoryType.TrueFinalBoss;

                bool isEndless = IsEndlessRun;

                if (!isEndless)
                {
                    if (RunTypeUtil.AllowWinStreak(GetRunType()))
                    {
                        //track wins
                        IncrementRunTypeStat(RunStat.StatType.TotalWins);

                        if (ActiveSaveData.GetAscensionLevel() == MetagameSaveData.MAX_ASCENSION_LEVEL)
                        {
                            IncrementRunTypeStat(RunStat.StatType.Covenant10Wins);

                            if (isTitan)
                            {
                                IncrementRunTypeStat(RunStat.StatType.Covenant10TitanWins);
                            }
                        }
                        else if (ActiveSaveData.GetAscensionLevel() > 0)
                        {
                            IncrementRunTypeStat(RunStat.StatType.Covenant1to9Wins);

                            if (isTitan)
                            {
                                IncrementRunTypeStat(RunStat.StatType.Covenant1to9TitanWins);
                            }
                        }

                        if (isMaxCovenantRandomRandomRandom)
                        {
                            IncrementRunTypeStat(RunStat.StatType.Covenant10RandomWins);
                        }

                        if (isTitan)
                        {
                            IncrementRunTypeStat(RunStat.StatType.TotalTitanWins);

                            if (isMaxCovenantRandomRandomRandom && isClean)
                            {
                                IncrementRunTypeStat(RunStat.StatType.Covenant10RandomTitanCleanWins);
                            }
                        }
                    }

                    TrackClassVictory(victoryType, isMaxCovenantRandomRandomRandom, isClean);
                }
            }
            else if (!IsEndlessRun)
            {
                TrackClassDefeat(wentPastRunLength, isMaxCovenantRandomRandomRandom, isClean);
            }
            else
            {
                TrackEndlessClassDefeat();
            }

            if(GetRunType() == RunType.Daily)
            {
                IncrementRunTypeStat(RunStat.StatType.DailyChallengeRuns);
                metagameSaveData.TrackDailyChallengeCompleted(ActiveSaveData.GetChallengeId(), balanceData.GetDailyChallengeCovenantLevel().AscensionLevel);
            }
            
            IncrementRunTypeStat(RunStat.StatType.TotalRuns);
            if(ActiveSaveData.GetAscensionLevel() == MetagameSaveData.MAX_ASCENSION_LEVEL)
            {
                IncrementRunTypeStat(RunStat.StatType.Covenant10Runs);
            }
            else if(ActiveSaveData.GetAscensionLevel() > 0)
            {
                IncrementRunTypeStat(RunStat.StatType.Covenant1to9Runs);
            }

            if (!IsEndlessRun && RunTypeUtil.AllowUnlockProgression(GetRunType()))
            {
                bool hasPassedStandardRunLength = GetCurrentDistance() > this.GetRunLengthWithoutTrueFinalBoss();
                metagameSaveData.TrackPreviousRun(victoryType != VictoryType.None, hasPassedStandardRunLength, GetMainClass().GetID(), GetMainChampionIndex(), GetSubClass().GetID());
            }
        }
        
        UpdateUnlockedMasteryCriteria();
    }

    public int GetClassWinCount(string classId)
    {
        return metagameSaveData.GetMainClassWins(classId);
    }

    private void TrackEndlessClassDefeat()
    {
        metagameSaveData.TrackEndlessClassLoss(GetMainClass().GetID(), GetRunState().GetEndlessBattlesWon());
    }

    private void TrackClassVictory(VictoryType victoryType, bool isMaxCovenantRandomRandomRandom, bool isClean)
    {
        bool isTitan = victoryType == VictoryType.TrueFinalBoss;

        if (metagameSaveData.TrackClassVictory(GetRunType(), IsFtueRun, isTitan, ActiveSaveData.GetPyreCharacterId(), GetMainClass().GetID(), GetSubClass().GetID(), GetAscensionLevel(), GetMainChampionIndex(), 
            GetSpChallengeId(), GetScore(), isMaxCovenantRandomRandomRandom, isClean, GetCachedDeckState(), ActiveSaveData?.GetMergedCardStates(), allGameData, GetBalanceData()))
        {
            AnalyticsTrackCovenantUnlock(metagameSaveData.GetMaxAscensionLevel());
        }
    }
}
