/*
 * Shows the compendium page where the player browses each class's champions and the card upgrade
 * trees of the selected champion. InitializeImpl filters the classes, builds the class buttons and
 * starts a coroutine that loads every champion card. Open picks a default class and champion,
 * checks whether the cards are already loaded and redraws. ApplyScreenInput changes the selection
 * and calls ShowSelectedClass, which redraws the buttons and upgrade trees and decides whether the
 * sidebar keeps focus. Upgrade trees appear only once the loaded flag is true, and a spinner shows
 * until then.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using LansaLix.Loading;
using LansaLix.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class CompendiumSectionChampUpgrades : CompendiumSection
{
    [SerializeField]
    private List<ChampionOptionButton> championOptionButtons = new List<ChampionOptionButton>();
    [SerializeField]
    private List<UpgradeTreeUI> upgradeUIs = new List<UpgradeTreeUI>();

    [SerializeField, AssertNotNull]
    private FocusableNavigationLayer sidebarNavLayer;
    [SerializeField, AssertNotNull]
    private LayoutGroup classesOptionRoot;
    [SerializeField, AssertNotNull]
    private LayoutGroup crewClassesOptionRoot;
    [SerializeField, AssertNotNull]
    private TooltipHoverComponent cardTooltipHelper;
    [SerializeField, AssertNotNull]
    private Spinner loadingSpinner;

    /// <summary>
    /// Classes that may appear on this page, in balance-data order; selectedClanIndex indexes into
    /// this list.
    /// </summary>
    private List<ClassData> availableClasses = new List<ClassData>();
    private List<ClanOptionButton> clanOptionButtons = new List<ClanOptionButton>();

    private CardUI currentlySelectedCardUI;

    /// <summary>
    /// Runs on compendiumScreen rather than on this component, so it has to be stopped by hand.
    /// </summary>
    private CoroutineController loadingCoroutine;

    /// <summary>
    /// Set to true only after the champion cards are confirmed loaded. RefreshAreAssetsLoaded
    /// recomputes it on each Open, so it can drop back to false.
    /// </summary>
    private bool loaded;

    private ClassData selectedClass;
    /// <summary>
    /// Champion slot within the class; this code uses only slots 0 and 1.
    /// </summary>
    private int selectedChampionIndex;
    private int selectedClanIndex;

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // The coroutine belongs to compendiumScreen, so destroying this section does not end it.
        // Without this call it could keep running against a destroyed section.
        StopLoadingCoroutine();
    }

    protected override void InitializeImpl()
    {
        // If a dependency is missing, the method returns before any buttons are built or any
        // loading starts.
        if (saveManager == null)
        {
            return;
        }

        if (assetLoadingManager == null)
        {
            return;
        }

        if (compendiumScreen == null)
        {
            return;
        }

        // Crew classes are listed only once the Crew feature has been unlocked in the metagame
        // save.
        var contentUnlocked = saveManager.GetMetagameSave().IsFeatureUnlocked(MetagameSaveData.UnlockedFeature.Crew);
        availableClasses = saveManager.GetBalanceData().GetClassDatas().Where(classData =>
        {
            if (classData == null)
            {
                return false;
            }

            var classDataIsCrewAndVisible = classData.IsCrew();
            // Keeps every non-null non-crew class, and keeps crew classes only when the feature is
            // unlocked.
            return !classDataIsCrewAndVisible || classDataIsCrewAndVisible && contentUnlocked;
        }).ToList(); //Content unlocked = Crew Class Counts

        // If the Crew Unlocked Content is yet to be unlocked - being populating pre-crew UI
        if (!contentUnlocked)
        {
            crewClassesOptionRoot.gameObject.SetActive(false);
            GameObjectUtil.PopulateViewList<ClassData, ClanOptionUI, SaveManager>(classesOptionRoot, availableClasses, saveManager);
            // With crew locked, every class goes under one root, so the button list follows
            // availableClasses.
            clanOptionButtons = new List<ClanOptionButton>(classesOptionRoot.GetComponentsInChildren<ClanOptionButton>());
        }
        else // Otherwise populate crew classes
        {
            crewClassesOptionRoot.gameObject.SetActive(true);
            var nonCrewClasses = availableClasses.Where(cd => cd.IsCrew() == false).ToList();
            Debug.Log(nonCrewClasses[0].GetTitle());
            var crewClasses = availableClasses.Where(cd => cd.IsCrew() == true).ToList();
            Debug.Log(crewClasses[0].GetTitle());
            
            GameObjectUtil.PopulateViewList<ClassData, ClanOptionUI, SaveManager>(classesOptionRoot, nonCrewClasses.ToList(), saveManager);
            GameObjectUtil.PopulateViewList<ClassData, ClanOptionUI, SaveManager>(crewClassesOptionRoot, crewClasses.ToList(), saveManager);

            // Non-crew buttons come first and crew buttons follow, so clanOptionButtons[0] is
            // always a non-crew class here.
            clanOptionButtons = new List<ClanOptionButton>(classesOptionRoot.GetComponentsInChildren<ClanOptionButton>());
            clanOptionButtons.AddRange(crewClassesOptionRoot.GetComponentsInChildren<ClanOptionButton>());
        }
        
        StartLoadingAssets();
    }

    private bool IsLoading()
    {
        return loadingCoroutine != null && loadingCoroutine.IsRunning();
    }

    private void StartLoadingAssets()
    {
        // Stops any earlier run first, so only one load is active at a time.
        StopLoadingCoroutine();

        // When compendiumScreen is null no coroutine starts and loadingCoroutine stays null.
        loadingCoroutine = compendiumScreen?.StartCoroutineController(LoadingCoroutine());
    }

    private void StopLoadingCoroutine()
    {
        loadingCoroutine?.Stop();
        loadingCoroutine = null;
    }

    private IEnumerator LoadingCoroutine()
    {
        // If the cards are already known to be loaded, the coroutine has nothing to do.
        if (loaded)
        {
            yield break;
        }

        if (saveManager == null)
        {
            yield break;
        }

        if (assetLoadingManager == null)
        {
            yield break;
        }
        // Redraws once before waiting; loaded is still false, so the spinner shows and the trees
        // are cleared.
        ShowSelectedClass();
        // The pooled list is used only inside this block, which disposes the handle the pool
        // returns.
        using (GenericPools.GetList<CardData>(out var cardsToLoad))
        {
            CollectAssetsToLoad(cardsToLoad, saveManager);

            // A loading task is queued only when some cards are missing; otherwise loaded becomes
            // true straight away.
            if (!assetLoadingManager.AreAllLoaded(cardsToLoad))
            {
                var loadingDone = false;
                LoadingScreen.AddTask(new LoadCardsForCompendium(cardsToLoad, LoadingScreen.DisplayStyle.BackgroundInvisible, () => loadingDone = true));
                yield return new WaitUntil(() => loadingDone);
            }

            // Unity's overloaded equality makes a destroyed component equal null, so this stops
            // the coroutine from touching the section after it was destroyed during the wait.
            if (this == null)
            {
                yield break;
            }

            loaded = true;
            ShowSelectedClass();
        }
    }

    private static void CollectAssetsToLoad(List<CardData> cardsToLoad, SaveManager saveManager)
    {
        // Clears the list first, because pooled lists can come back holding earlier entries.
        cardsToLoad.Clear();
        // Only classes with their DLC installed contribute cards, which differs from the
        // balance-data list used for the buttons.
        cardsToLoad.AddRange(saveManager.GetClassDatasWithDlcInstalled().SelectMany(cd => cd.GetAllChampionCards()));
    }

    private void RefreshAreAssetsLoaded()
    {
        Log.Assert(saveManager != null, LogGroups.UI, string.Format("{0} has no SaveManager wired", name));
        if (saveManager == null)
        {
            return;
        }

        Log.Assert(assetLoadingManager != null, LogGroups.UI, string.Format("{0} has no AssetLoadingManager wired", name));
        if (assetLoadingManager == null)
        {
            return;
        }

        using (GenericPools.GetList<CardData>(out var cardsToLoad))
        {
            CollectAssetsToLoad(cardsToLoad, saveManager);
            // Recomputes the flag each time, so cards unloaded since the last visit set it to
            // false and make the coroutine load them again.
            loaded = assetLoadingManager.AreAllLoaded(cardsToLoad);
        }
    }

    public override void Open(bool openedFromGameplay)
    {
        base.Open(openedFromGameplay);

        if (saveManager == null)
        {
            return;
        }


        if (selectedClass == null)
        {
            // When the compendium is opened during a run, the class and champion being played are
            // shown first.
            if (openedFromGameplay && saveManager.HasMainClass() && availableClasses.Contains(saveManager.GetMainClass()))
            {
                selectedClass = saveManager.GetMainClass();
                selectedChampionIndex = saveManager.GetStartingConditions().MainChampionIndex;
                // A main class that was filtered out, such as a crew class with the feature locked,
                // takes the default branch below instead.
                selectedClanIndex = availableClasses.IndexOf(selectedClass);
            }
            else if (clanOptionButtons.Count > 0)
            {
                // Picks the first champion that counts as unlocked. If slot 0 is locked and slot 1
                // is unlocked the result is 1; in every other case it is 0.
                var lowestChampionUnlocked = IsChampionIndexUnlocked(clanOptionButtons[0].ClassData, 0);
                var highestChampionUnlocked = IsChampionIndexUnlocked(clanOptionButtons[0].ClassData, 1);
                selectedClass = clanOptionButtons[0].ClassData;
                selectedChampionIndex = lowestChampionUnlocked ? 0 : highestChampionUnlocked ? 1 : 0;
            }
        }

        // The order matters: loaded must be current before the coroutine checks it, and the final
        // redraw reflects that state.
        RefreshAreAssetsLoaded();
        StartLoadingAssets();
        ShowSelectedClass();
    }

    public override void Close()
    {
        base.Close();
        sidebarNavLayer.SetFocused(false);
    }

    private void ShowSelectedClass()
    {
        if (saveManager == null)
        {
            return;
        }

        // Champion buttons are filled from availableClasses at selectedClanIndex, so that index
        // has to be within availableClasses.
        for (var i = 0; i < championOptionButtons.Count; i++)
        {
            championOptionButtons[i].Set(availableClasses[selectedClanIndex], i, saveManager);
        }

        foreach (var classOptionButton in clanOptionButtons)
        {
            // Selection is decided by comparing ClassData references, not indexes.
            var isSelected = classOptionButton.ClassData == selectedClass;
            classOptionButton.SetSelected(isSelected);
            if (isSelected)
            {
                sidebarNavLayer.SetDefaultGameSelectable(classOptionButton.Button);
            }
        }

        var hasSelectedChampion = false;
        foreach (var championOptionButton in championOptionButtons)
        {
            // A champion is highlighted only when it belongs to the selected class, sits in the
            // selected slot and counts as unlocked. A locked pick therefore leaves no champion
            // selected.
            var isSelected = championOptionButton.ClassData == selectedClass &&
                             championOptionButton.ChampionIndex == selectedChampionIndex &&
                             IsChampionIndexUnlocked(selectedClass, selectedChampionIndex);
            championOptionButton.SetSelected(isSelected);
            if (isSelected)
            {
                hasSelectedChampion = true;
                mainNavLayer.SetDefaultGameSelectable(championOptionButton.Button);
            }
        }

        var hasSelectedUpgrade = false;
        // Upgrade trees are drawn only once loading has finished; otherwise the spinner shows and
        // every tree is cleared.
        if (selectedClass != null && loaded)
        {
            loadingSpinner.Toggle(false);
            cardTooltipHelper.EnableCardLayoutGroup();
            var cardUpgradeTree = selectedClass.GetUpgradeTree(selectedChampionIndex);
            // A champion without an upgrade tree gets an empty list, so no tree UI is filled.
            List<CardUpgradeTreeData.UpgradeTree> upgradeTrees =
                cardUpgradeTree != null ? cardUpgradeTree.GetUpgradeTrees() : new List<CardUpgradeTreeData.UpgradeTree>();
            var baseCard = selectedClass.GetChampionCard(selectedChampionIndex);
            // Stops at whichever list is shorter, trees or tree UIs.
            for (var i = 0; i < upgradeTrees.Count && i < upgradeUIs.Count; i++)
            {
                var upgradeUI = upgradeUIs[i];
                var upgradeTree = upgradeTrees[i];
                upgradeUI.Clear();
                // Every tree except the last puts its tooltip on the left, and the last puts it on
                // the right. For example, three trees give Left, Left, Right.
                upgradeUI.Set(upgradeTree, baseCard, i < upgradeTrees.Count - 1 ? TooltipSide.Left : TooltipSide.Right,
                    saveManager);
                if (upgradeUI.RefreshDiscovered(saveManager.GetMetagameSave()))
                {
                    if (!hasSelectedUpgrade)
                    {
                        hasSelectedUpgrade = true;
                    }
                }
            }
        }
        else
        {
            loadingSpinner.Toggle(true);
            foreach (var upgradeUI in upgradeUIs) upgradeUI.Clear();
        }

        // The sidebar keeps focus only when the main area has nothing selected to move to.
        sidebarNavLayer.SetFocused(!hasSelectedUpgrade && !hasSelectedChampion);
    }

    public override void DiscoverAllCheat(MetagameSaveData saveData)
    {
        if (saveManager == null)
        {
            return;
        }

        foreach (var classData in saveManager.GetBalanceData().GetClassDatas())
        {
            // Walks champion slots 0 and 1 of every class in the balance data, crew or not.
            for (var i = 0; i < 2; i++)
            {
                foreach (var upgradeTree in classData.GetUpgradeTree(i).GetUpgradeTrees())
                {
                    foreach (var upgradeData in upgradeTree.GetCardUpgrades())
                    {
                        saveData.MarkChampionUpgradeDiscovered(upgradeData);
                    }
                }
            }
        }
    }

    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (screenManager == null)
        {
            return false;
        }

        if (saveManager == null)
        {
            return false;
        }

        // Presses and clicks select, and so does hovering while the current input mode uses
        // navigation.
        var triggerChampionSelect = triggeredMappingID == InputManager.Controls.PointerPress ||
            InputHelper.IsClickInput(triggeredMappingID, mapping) ||
            InputManager.Inst.currentInputModeUsesNavigation &&
            triggeredMappingID == InputManager.Controls.PointerEnter;

        var triggerClanSelect = triggeredMappingID == InputManager.Controls.PointerPress ||
            InputHelper.IsClickInput(triggeredMappingID, mapping) ||
            InputManager.Inst.currentInputModeUsesNavigation &&
            triggeredMappingID == InputManager.Controls.PointerEnter;

        // Input is tried in a fixed order: champion buttons, class buttons, upgrade trees, card
        // hover, then close or HUD. The first handler that takes the input returns true.
        if (triggerChampionSelect)
        {
            foreach (var championOptionButton in championOptionButtons)
                if (championOptionButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
                {
                    selectedClass = championOptionButton.ClassData;
                    selectedChampionIndex = championOptionButton.ChampionIndex;
                    ShowSelectedClass();
                    return true;
                }
        }

        if (triggerClanSelect)
        {
            foreach (var classOptionButton in clanOptionButtons)
            {
                if (classOptionButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
                {
                    selectedClass = classOptionButton.ClassData;
                    var lowestChampionUnlocked = IsChampionIndexUnlocked(selectedClass, 0);
                    var highestChampionUnlocked = IsChampionIndexUnlocked(selectedClass, 1);
                    // The champion slot resets only when a different class is picked, so pressing
                    // the same class again keeps the current champion.
                    if (selectedClanIndex != classOptionButton.ClanIndex)
                    {
                        selectedChampionIndex = lowestChampionUnlocked ? 0 : highestChampionUnlocked ? 1 : 0;
                    }

                    selectedClanIndex = classOptionButton.ClanIndex;
                    ShowSelectedClass();

                    // Runs after ShowSelectedClass and overrides its focus choice: if either
                    // champion is unlocked, focus leaves the sidebar for the main area.
                    if (lowestChampionUnlocked || highestChampionUnlocked)
                    {
                        sidebarNavLayer.SetFocused(false);
                    }

                    return true;
                }
            }
        }

        foreach (var upgradeUI in upgradeUIs)
        {
            if (upgradeUI.ApplyScreenInput(triggeredUI, triggeredMappingID))
            {
                return true;
            }
        }

        switch (triggeredMappingID)
        {
            case InputManager.Controls.PointerEnter:
            {
                var cardUI = triggeredUI?.GetUISubComponent<CardUI>();
                if (cardUI != null)
                {
                    currentlySelectedCardUI = cardUI;
                    cardUI.SetFocus(null, true, CardTooltipContainer.LoreTooltipSetting.Always, true);
                    // A UI element drawn later covers earlier siblings, so moving the card's
                    // parent to the end draws it over its neighbours.
                    cardUI.transform.parent.SetAsLastSibling(); //ensure card shows atop its neighbours.
                    InputManager.cursorStyleRequest.Dispatch(InputManager.CursorStyle.Examine);
                    return true;
                }

                break;
            }

            case InputManager.Controls.PointerExit:
            {
                var cardUI = triggeredUI?.GetUISubComponent<CardUI>();
                if (cardUI != null)
                {
                    // Focus is cleared only when the mapping has a non-default input type or the
                    // current mode uses navigation.
                    if (mapping.inputTypeID != default(InputType) ||
                        InputManager.Inst.currentInputModeUsesNavigation)
                    {
                        if (currentlySelectedCardUI != null)
                        {
                            currentlySelectedCardUI.ResetFocus();
                        }

                        currentlySelectedCardUI = null;
                        InputManager.cursorStyleRequest.Dispatch(InputManager.CursorStyle.Default);
                        return true;
                    }
                }

                break;
            }

            case InputManager.Controls.ShowCardPreview:
            {
                if (currentlySelectedCardUI != null)
                {
                    // The callback reads currentlySelectedCardUI when the details screen is shown,
                    // then clears it so the hovered card is no longer tracked.
                    screenManager.ShowScreen(ScreenName.CardDetails, screen =>
                    {
                        if (screen is CardDetailsScreen cardDetailsScreen)
                        {
                            cardDetailsScreen.ShowCard
                            (
                                currentlySelectedCardUI.GetCardState()
                            );

                            if (currentlySelectedCardUI != null)
                            {
                                currentlySelectedCardUI.ResetFocus();
                            }

                            currentlySelectedCardUI = null;
                        }
                    });
                    return true;
                }
            }

                break;
        }


        if (triggeredMappingID == InputManager.Controls.AccessHud ||
            InputHelper.IsCloseInput(triggeredMappingID))
        {
            // Close and HUD input reaches the sidebar only when the class is unlocked or the
            // selected champion has a discovered upgrade.
            if (saveManager.IsClassUnlockedInMetagame(selectedClass) ||
                saveManager.HasAnyDiscoveredUpgrades(selectedClass, selectedChampionIndex))
            {
                if (sidebarNavLayer.ApplyScreenInput(triggeredMappingID))
                {
                    return true;
                }
            }
        }

        // Input that nothing else took goes to the tooltip helper. Its result is ignored and the
        // method returns false.
        cardTooltipHelper.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID);
        return false;
    }

    private bool IsChampionIndexUnlocked(ClassData classData, int championIndex)
    {
        if (saveManager == null || classData == null)
        {
            return false;
        }

        // A champion counts as unlocked when it can start a run or when any of its upgrades has
        // been discovered. A missing SaveManager or class returns false.
        return saveManager.IsChampionUnlockedWhenStartingRun(classData, championIndex) ||
               saveManager.HasAnyDiscoveredUpgrades(classData, championIndex);
    }
}
