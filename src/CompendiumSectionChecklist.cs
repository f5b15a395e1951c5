/*
 * Runs the checklist section of the compendium: a set of paginated checklist pages plus a covenant
 * rank meter with friends, win streaks, the endless record and challenge progress. InitializeImpl
 * builds all of these from the save and then applies any changes queued earlier through
 * SetChanges. Once the section is initialized, SetChanges applies changes at once. ApplyChanges
 * sends covenant and win streak changes to their widgets and every change to each page, then
 * empties the queue. AnimateChangesCoroutine later plays them back, turning pages as needed. The
 * code indexes pages 0 and 1, following the tooltip's standard-then-Railforged order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Audio;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;

public sealed class CompendiumSectionChecklist : PaginatedCompendiumSection
{
    [SerializeField]
    [Tooltip("Add Standard checklist page, then Railforged checklist page")]
    [AssertNotNull]
    private List<ChecklistPage> checklistPages;

    public List<ChecklistPage> ChecklistPages => checklistPages;

    [Space]
    [SerializeField]
    [AssertNotNull]
    private CovenantRankMeter covenantRankMeter;

    [SerializeField]
    [AssertNotNull]
    private GameObject winStreakSection;
    /// <summary>
    /// Replaced by PopulateViewList; stays empty while the win streak section is hidden.
    /// </summary>
    private List<ChecklistWinStreakUI> winstreakUIs = new List<ChecklistWinStreakUI>();
    [SerializeField]
    [AssertNotNull]
    private LayoutGroup winStreakLayout;


    [SerializeField]
    [AssertNotNull]
    private GameObject endlessRecordSection;
    
    [SerializeField]
    [AssertNotNull]
    private ChecklistEndlessUI endlessUI;
    
    
    [SerializeField]
    [AssertNotNull]
    private SpChallengeProgressUI spChallengeProgressUI;

    [SerializeField]
    [AssertNotNull]
    private ParticleSystem particles;

    /// <summary>
    /// Changes waiting to be applied; reset to empty after each ApplyChanges.
    /// </summary>
    private IReadOnlyList<ChecklistChangeData> changeDatas = Array.Empty<ChecklistChangeData>();

    private ChecklistPage currentPage;
    private bool initialized;
    /// <summary>
    /// Counter that cycles the change sound; reset at the start of each animation run.
    /// </summary>
    private int sfxIndex;
    
    private void SetPage(ChecklistPage setPage)
    {
        // The page-turn sound plays only when the page actually changes.
        if (currentPage != setPage && soundManager != null)
        {
            soundManager.PlaySfx("UI_Logbook_PageTurn");
        }
        
        currentPage = setPage;
        RefreshPage();
        // In navigation input mode, selection moves to the new page's default element.
        if (InputManager.Inst.currentInputModeUsesNavigation)
        {
            InputManager.Inst.SelectGameUIComponent(currentPage.GetDefaultGameUISelectable());
        }
    }
    
    public override IGameUIComponent GetDefaultGameUISelectable() => currentPage?.GetDefaultGameUISelectable();
    protected override int PageCount => checklistPages.Count;

    protected override void InitializeImpl()
    {
        // With no save manager, initialized stays false, so SetChanges only queues.
        if (saveManager == null)
        {
            return;
        }

        foreach (var page in checklistPages)
        {
            page.Initialize(saveManager);
        }

        spChallengeProgressUI.Initialize(saveManager.GetMetagameSave());

        InitializeCovenantRankMeter();
        InitializeWinStreaks();
        InitializeEndlessRecord();
        SetPage(checklistPages[0]);

        // Queued changes are applied only now, after the pages have been initialized.
        if (!changeDatas.IsNullOrEmpty())
        {
            ApplyChanges();
        }

        initialized = true;
    }
    
    public override void RemoveListeners() 
    {
        base.RemoveListeners();
        // The null-conditional calls allow removal when there is no stats manager.
        AppManager.PlayerStatsManager?.AllStatsDownloadedSignal.RemoveListener(HandleAllStatsDownloaded);
        AppManager.PlayerStatsManager?.AvatarDownloaded.RemoveListener(HandleAvatarDownloaded);
    }
    
    protected override void RefreshPage()
    {
        base.RefreshPage();
        foreach (var page in checklistPages)
        {
            page.Toggle(currentPage == page);
        }
    }

    private void InitializeCovenantRankMeter()
    {
        if (saveManager == null)
        {
            return;
        }
        
        // The object is activated for the meter setup and then restored to its previous active
        // state.
        bool wasActive = gameObject.activeSelf;
        gameObject.SetActive(true);
        int playerRank = saveManager.GetMetagameSave().GetMaxAscensionLevel(true);
        covenantRankMeter.Initialize(playerRank, 10, saveManager.GetPlatformUserId());
        
        if (AppManager.PlayerStatsManager.cachedPlayerAvatar != null)
        {
            covenantRankMeter.UpdatePlayerAvatar(AppManager.PlayerStatsManager.cachedPlayerAvatar);
        }

        // Friends are shown at once if the stats are already downloaded; otherwise the handler
        // waits for the signal.
        if (AppManager.PlayerStatsManager.AllStatsDownloaded)
        {
            HandleAllStatsDownloaded();   
        }
        else
        {
            AppManager.PlayerStatsManager.AllStatsDownloadedSignal.AddListener(HandleAllStatsDownloaded);
        }

        gameObject.SetActive(wasActive);
    }

    private void HandleAllStatsDownloaded()
    {
        // Removes itself so it runs once, then starts listening for avatar downloads to update
        // friend avatars.
        AppManager.PlayerStatsManager.AllStatsDownloadedSignal.RemoveListener(HandleAllStatsDownloaded);
        AppManager.PlayerStatsManager.AvatarDownloaded.AddListener(HandleAvatarDownloaded);
        var playerFocus = new PlayerStatFocus()
        {
            StatType = PlayerStatFocus.PlayerStatType.AscensionLevel
        };
        List <PlayerStats> friends = AppManager.PlayerStatsManager.GetFriendsPlayerStats(playerFocus);
        covenantRankMeter.ShowFriends(friends);
    }

    private void HandleAvatarDownloaded(PlayerStats stats)
    {
        covenantRankMeter.UpdateAvatar(stats);
    }

    private void InitializeWinStreaks()
    {
        if (metagameSave == null)
        {
            return;
        }

        List<WinStreak> winstreaks = GenericPools.GetList<WinStreak>();
        // The pooled list is released in finally, even if building the entries throws.
        try
        {
            // One best streak per bucket start level, plus a true-final-boss streak for the last
            // bucket when that feature is unlocked and such a streak exists.
            foreach (int levelBucket in MetagameSaveData.WINSTREAK_BUCKET_START_LEVELS)
            {
                winstreaks.Add(metagameSave.GetBestWinStreakForLevel(levelBucket, false));
            }

            if (saveManager != null && saveManager.IsTrueFinalBossFeatureUnlocked())
            {
                var winstreak = metagameSave.GetBestWinStreakForLevel(MetagameSaveData.WINSTREAK_BUCKET_START_LEVELS[^1], true, false);
                if (winstreak != null)
                {
                    winstreaks.Add(winstreak);
                }
            }
            
            // The section is shown only once the max ascension level is above 0.
            bool shouldShowWinstreakSection = metagameSave.GetMaxAscensionLevel(false) > 0;
            winStreakSection.SetActive(shouldShowWinstreakSection);

            if (shouldShowWinstreakSection)
            {
                winstreakUIs = GameObjectUtil.PopulateViewList<WinStreak, ChecklistWinStreakUI>(winStreakLayout, winstreaks);
            }
        }
        finally
        {
            GenericPools.ReleaseList(winstreaks);
        }
    }

    private void InitializeEndlessRecord()
    {
        if (metagameSave == null)
        {
            return;
        }

        // The endless section is shown only after at least one endless battle has been won.
        bool shouldShowEndlessSection = metagameSave.GetMaxEndlessBattlesWonOverall() > 0;
        int maxBattlesWon = metagameSave.GetMaxEndlessBattlesWonOverall();

        endlessRecordSection.SetActive(shouldShowEndlessSection);

        if (shouldShowEndlessSection)
        {
            endlessUI.Set(maxBattlesWon);
        }
    }

    public override void Close()
    {
        // Closing returns to the first page, so the next open starts there.
        currentPage = checklistPages[0];
        SetPage(currentPage);
        base.Close();
    }

    public void SetChanges(IReadOnlyList<ChecklistChangeData> changes)
    {
        changeDatas = changes;
        // Before initialization the changes are only stored; InitializeImpl applies them.
        if (initialized)
        {
            ApplyChanges();
        }
    }

    private void ApplyChanges()
    {
        foreach (var change in changeDatas)
        {
            if (change.feature == ChecklistFeature.CovenantRank)
            {
                covenantRankMeter.SetChangeData(change);
            }
            else if (change.feature == ChecklistFeature.BestWinStreak)
            {
                winstreakUIs.ForEach(ui => ui.SetChangeData(change));
            }
        }

        foreach (var checklistPage in checklistPages)
        {
            checklistPage.ApplyChanges(changeDatas);
        }
        
        // If only the second page has changes, it is opened so the player sees them.
        if (!checklistPages[0].HasChanges && checklistPages[1].HasChanges)
        {
            SetPage(checklistPages[1]);
        }

        // Emptied so the same changes are not applied a second time.
        changeDatas = Array.Empty<ChecklistChangeData>();
    }

    public IEnumerator AnimateChangesCoroutine()
    {
        if (saveManager == null)
        {
            yield break;
        }

        BalanceData.ChecklistChangeAnimationTiming timing = saveManager.GetBalanceData().GetChecklistAnimationTimingData();
        sfxIndex = 0;

        // Same page choice as ApplyChanges, also turning the base pagination and signalling the
        // page change.
        if (!checklistPages[0].HasChanges && checklistPages[1].HasChanges)
        {
            SetPage(checklistPages[1]);
            base.TurnPage(1);
            PageCountChangedSignal.Dispatch();
        }

        if (!winstreakUIs.IsNullOrEmpty())
        {
            foreach (ChecklistWinStreakUI winstreakUI in winstreakUIs)
            {
                yield return winstreakUI.AnimateChangeCoroutine(timing, HandleChangeApplied);
            }
        }

        yield return covenantRankMeter.AnimateChangeCoroutine(timing, HandleChangeApplied);

        if (checklistPages[0].HasChanges)
        {
            // dir is -1 toward the first page and +1 toward the second.
            yield return TurnPageIfNeededCoroutine(checklistPages[0], timing, -1);
            yield return checklistPages[0].AnimateChangesCoroutine(timing, HandleChangeApplied);
        }

        if (checklistPages[1].HasChanges)
        {
            yield return TurnPageIfNeededCoroutine(checklistPages[1], timing, 1);
            yield return checklistPages[1].AnimateChangesCoroutine(timing, HandleChangeApplied);
        }
    }

    private IEnumerator TurnPageIfNeededCoroutine(ChecklistPage setPage, BalanceData.ChecklistChangeAnimationTiming timing, int dir)
    {
        // Already on the target page: no page turn and no pause.
        if (currentPage != setPage)
        {
            yield return new WaitForSeconds(timing.changeAnimationSpacing);
            SetPage(setPage);
            base.TurnPage(dir);
            PageCountChangedSignal.Dispatch();
            yield return new WaitForSeconds(timing.changeAnimationSpacing);
        }
    }

    private void HandleChangeApplied(Vector3 pos)
    {
        // The sound name cycles through suffixes 1, 2, 3: index 0 gives 1, 2 gives 3 and 3 gives 1
        // again.
        string sfxString = $"Upgrade_Stat_{sfxIndex++ % 3 + 1}";
        SoundManager.PlaySfxSignal.Dispatch(sfxString);
        particles.transform.position = pos;
        particles.gameObject.SetActive(true);
        particles.Play();
    }

    public override void TurnPage(int dir)
    {
        // Clamped, so turning back from the first page or forward from the last stays put.
        int index = Mathf.Clamp(checklistPages.IndexOf(currentPage) + dir, 0, checklistPages.Count - 1);
        SetPage(checklistPages[index]);
        
        base.TurnPage(dir);
    }

    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        // Only the covenant rank meter takes screen input; everything else is left to other
        // handlers.
        if (covenantRankMeter.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
        {
            return true;
        }

        return false;
    }
}
