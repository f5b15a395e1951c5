/*
 * Runs the Soulforge screen, which lists the player's displayable souls in three tabs (unit,
 * spell, and artifact or untyped). For the focused soul it shows the name, the description and the
 * next unlock objective. Initialize needs the save manager bound through the provider callbacks;
 * it sorts souls by name, wraps each in a SoulState, splits them by type, builds one item list per
 * layout and opens the first tab. In ApplyScreenInput, tabIndex picks which item list reacts to
 * clicks and hover. Closing deactivates the tabs, resets tabIndex to -1 and returns to the
 * SoulSavior screen.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using LansaLix.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class SoulforgeScreen : UIScreen
{
    [Header("Soulforge Layouts")]
    [SerializeField, AssertNotNull] private LayoutGroup unitSoulLayout;
    [SerializeField, AssertNotNull] private LayoutGroup spellSoulLayout;
    [SerializeField, AssertNotNull] private LayoutGroup globalSoulLayout;

    [Header("Tabs")]
    [SerializeField, AssertNotNull] private List<SettingsTab> tabs;
    [SerializeField, AssertNotNull] private List<LayoutElement> tabsLayoutElements;

    [Header("Soul Information")]
    [SerializeField, AssertNotNull] private TextMeshProUGUI soulNameLabel;
    [SerializeField, AssertNotNull] private TextMeshProUGUI soulDescriptionLabel;
    [SerializeField, AssertNotNull] private ProgressionObjectiveUI progressionObjectiveUI;

    [Header("Footer Buttons")]
    [SerializeField, AssertNotNull] private GameUISelectableButton backButton;

    // --- Dependencies
    SaveManager saveManager;
    AllGameData allGameData;

    /// <summary>
    /// Filled by SoulHelper in Initialize; the three typed state lists and item lists below are all
    /// derived from it.
    /// </summary>
    List<SoulData> displayableSoulData = new();
    List<SoulState> displayableSoulStates = new();
    List<SoulState> unitSoulStates = new();
    List<SoulState> spellSoulStates = new();
    List<SoulState> artifactSoulStates = new();

    List<SoulSelectionItemUI> unitSoulItems = new();
    List<SoulSelectionItemUI> spellSoulItems = new();
    List<SoulSelectionItemUI> artifactSoulItems = new();

    /// <summary>
    /// Position of the active tab in tabs, or -1 when none is active. The tab-change coroutine and
    /// GetCurrentTabSoulItems read 0, 1 and 2 as unit, spell and artifact.
    /// </summary>
    int tabIndex = -1;


    // --- Overrides
    public override ScreenName GetScreenName()
    {
        return ScreenName.Soulforge;
    }

    public override Hud.State GetHudState()
    {
        return Hud.State.Hidden;
    }

    protected override void Start()
    {
        base.Start();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
    }

    protected override bool CanInitialize()
    {
        // Initialization waits until a provider has supplied a save manager.
        return base.CanInitialize() && saveManager != null;
    }

    protected override void Initialize()
    {
        Log.Info(LogGroups.Gameflow, "Soulforge Screen");

        base.Initialize();

        if (saveManager == null)
        {
            Log.Error(LogGroups.Gameflow, "Save manager should not be null");
            return;
        }

        if (screenManager == null)
        {
            Log.Error(LogGroups.Gameflow, "Screen manager should not be null");
            return;
        }

        // Get souls
        SoulHelper.GetDisplayableSouls(saveManager, displayableSoulData, true);

        // Convert to Soul States
        displayableSoulStates = displayableSoulData.OrderBy(n => n.GetName()).Select(e => new SoulState(e)).ToList();
        unitSoulStates = displayableSoulStates.Where(s => s.GetSoulType() == SoulData.SoulType.Unit).ToList();
        spellSoulStates = displayableSoulStates.Where(s => s.GetSoulType() == SoulData.SoulType.Spell).ToList();
        // Souls of type None share the artifact tab.
        artifactSoulStates = displayableSoulStates.Where(s => s.GetSoulType() == SoulData.SoulType.Artifact || s.GetSoulType() == SoulData.SoulType.None).ToList();

        // Create UI
        unitSoulItems = GameObjectUtil.PopulateViewList<SoulState, SoulSelectionItemUI, SaveManager>(unitSoulLayout, unitSoulStates, saveManager);
        spellSoulItems = GameObjectUtil.PopulateViewList<SoulState, SoulSelectionItemUI, SaveManager>(spellSoulLayout, spellSoulStates, saveManager);
        artifactSoulItems = GameObjectUtil.PopulateViewList<SoulState, SoulSelectionItemUI, SaveManager>(globalSoulLayout, artifactSoulStates, saveManager);


        // Load default active tab.
        ActivateTab(tabs[0]);

        // Update list positions
        ResetLayoutPositions();

        // Select first button.
        StartCoroutine(SelectFirstButtonAfterOpen());
    }

    /// <summary>
    /// Does nothing for null data. A locked tier 1 soul shows its own unlock criteria, and every
    /// other case shows the next tier's criteria. The panel is hidden when there is no next tier or
    /// that tier has no criteria. For example, an unlocked tier 1 soul with a tier 2 shows the tier
    /// 2 objective.
    /// </summary>
    private void RefreshSoulInfo(SoulData soulData, SaveManager saveManager)
    {
        if (soulData != null)
        {
            UnlockCriteria unlockCriteria = soulData.GetUnlockCriteria();
            bool hasUnlocked = SoulHelper.HasUnlockedSoul(soulData, saveManager);
            string soulName = soulData.GetName();
            string soulDescription = soulData.GetDescription();

            // Show next unlock criteria.
            if (!hasUnlocked && soulData.GetTierLevel() == 1)
            {
                // Show base level soul's unlocked criteria.
                progressionObjectiveUI.Set(unlockCriteria, saveManager);
                progressionObjectiveUI.gameObject.SetActive(true);
            }
            else
            {
                // When there is no next tier the objective panel is hidden.
                SoulData nextTierSoulData = soulData.GetNextTier();
                if (nextTierSoulData != null)
                {
                    UnlockCriteria nextUnlockCriteria = nextTierSoulData.GetUnlockCriteria();
                    if (nextUnlockCriteria != null)
                    {
                        progressionObjectiveUI.Set(nextUnlockCriteria, saveManager);
                        progressionObjectiveUI.gameObject.SetActive(true);
                    }
                    else
                    {
                        progressionObjectiveUI.gameObject.SetActive(false);
                    }
                }
                else
                {
                    progressionObjectiveUI.gameObject.SetActive(false);
                }
            }

            // Update labels.
            soulNameLabel.SetTextSafe(soulName);
            soulDescriptionLabel.SetTextSafe(soulDescription);
        }
    }

    private void ClearSoulInfo()
    {
        // Clear name and description ui.
        soulNameLabel.SetTextSafe(string.Empty);
        soulDescriptionLabel.SetTextSafe(string.Empty);

        // Clear progression objective ui.
        progressionObjectiveUI.gameObject.SetActive(false);
    }

    // --- IProvidable
    public override void NewProviderAvailable(IProvider newProvider)
    {
        base.NewProviderAvailable(newProvider);

        // Both dependency fields are bound by reference from each new provider and unbound when it
        // is removed; CanInitialize depends on the save manager being set here.
        newProvider.MapProvider(ref saveManager);
        newProvider.MapProvider(ref allGameData);
    }

    public override void ProviderRemoved(IProvider removeProvider)
    {
        base.ProviderRemoved(removeProvider);

        removeProvider.UnmapProvider(ref saveManager);
        removeProvider.UnmapProvider(ref allGameData);
    }

    // --- IScreenInput
    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        // Check for back / close functionality.
        if (backButton.TryTrigger(mapping, triggeredUI, triggeredMappingID) ||
            InputHelper.IsCloseInput(triggeredMappingID))
        {
            soundManager.PlaySfx("UI_Cancel");

            // Music is muted only on platforms that support that feature.
            if (AppManager.PlatformServices.SupportsFeature(PlatformFeature.MuteMusicOnTransitions))
            {
                soundManager.TransitionToSnapshot("Mute");
            }

            DeactivateTabs();
            screenManager.SetScreenActive(ScreenName.SoulSavior, true);
            return true;
        }

        // Check tab buttons.
        foreach (var tab in tabs)
        {
            // A tab press activates that tab, resets the list positions and focuses the tab's
            // first soul after two frames.
            if (tab.TryTrigger(mapping, triggeredUI, triggeredMappingID))
            {
                ActivateTab(tab);
                ResetLayoutPositions();
                StartCoroutine(SelectFirstButtonAfterTabChange());
                return true;
            }
        }

        // Check soul buttons.
        foreach (var soulItem in GetCurrentTabSoulItems())
        {
            if (triggeredUI != null
                && triggeredUI.IsGameUIComponent(soulItem.Button)
                && InputHelper.IsClickInput(triggeredMappingID, mapping))
            {
                if (saveManager != null && soulItem.SoulData != null)
                {
                    RefreshSoulInfo(soulItem.SoulData, saveManager);
                }
                return true;
            }

            if (triggeredUI != null
                && triggeredUI.IsGameUIComponent(soulItem.Button)
                && triggeredMappingID == InputManager.Controls.PointerEnter)
            {
                if (saveManager != null && soulItem.SoulData != null)
                {
                    RefreshSoulInfo(soulItem.SoulData, saveManager);
                }
                return true;
            }

            if (triggeredUI != null
                && triggeredUI.IsGameUIComponent(soulItem.Button)
                && triggeredMappingID == InputManager.Controls.PointerExit)
            {
                ClearSoulInfo();
                return true;
            }
        }

        // Handle other interactions.
        switch (triggeredMappingID)
        {
            // Left and right wrap around the ends of the tab list through AdjustTab.
            case InputManager.Controls.TabLeft:
                SoundManager.PlaySfxSignal.Dispatch("UI_Click");
                AdjustTab(-1);
                ResetLayoutPositions();
                StartCoroutine(SelectFirstButtonAfterTabChange());
                return true;

            case InputManager.Controls.TabRight:
                SoundManager.PlaySfxSignal.Dispatch("UI_Click");
                AdjustTab(1);
                ResetLayoutPositions();
                StartCoroutine(SelectFirstButtonAfterTabChange());
                return true;
        }

        // Unhandled input returns false so other handlers can act on it.
        return false;
    }

    // --- View Methods
    IEnumerator SelectFirstButtonAfterOpen()
    {
        // Wait a frame to allow time for screens to update.
        yield return null;
        // Two frames pass before selecting so screens can update. The first unit soul is focused
        // and shown only in navigation input modes; other modes start with the info cleared, and
        // it appears on hover.
        yield return null;

        // Initial list show / selections.
        if (InputManager.Inst.currentInputModeUsesNavigation)
        {
            UIScreen screen = GetComponentInParent<UIScreen>();
            // Selection is skipped when the parent screen forbids UI navigation or there are no
            // unit souls.
            if ((screen == null || screen.AllowUINavigation()) && unitSoulItems.Count > 0)
            {
                // Refresh soul info ui.
                RefreshSoulInfo(unitSoulItems[0].SoulData, saveManager);

                // Select first button.
                InputManager.Inst.SelectGameUIComponent(unitSoulItems[0].Button, true, true);
            }
        }
        else
        {
            ClearSoulInfo();
        }
    }

    /// <summary>
    /// Uses the same two-frame wait as on open, but focuses the first soul of whichever tab
    /// tabIndex names. Unlike the open path, non-navigation modes keep the current info.
    /// </summary>
    IEnumerator SelectFirstButtonAfterTabChange()
    {
        // Wait a frame to allow time for screens to update.
        yield return null;
        yield return null;

        if (InputManager.Inst.currentInputModeUsesNavigation)
        {
            UIScreen screen = GetComponentInParent<UIScreen>();
            if (screen == null || screen.AllowUINavigation())
            {
                // Select first soul button.
                List<SoulSelectionItemUI> soulItems = tabIndex switch
                {
                    0 => unitSoulItems,
                    1 => spellSoulItems,
                    2 => artifactSoulItems,
                    _ => new List<SoulSelectionItemUI>()
                };

                if (soulItems.Count > 0)
                {
                    RefreshSoulInfo(soulItems[0].SoulData, saveManager);
                    InputManager.Inst.SelectGameUIComponent(soulItems[0].Button, true, true);
                }
            }
        }
    }

    private void AdjustTab(int amount)
    {
        // Wraps at both ends. With three tabs, index 0 moved by -1 gives -1, which becomes 2;
        // index 2 moved by +1 gives 3, which becomes 0.
        int newTabIndex = tabIndex + amount;
        if (newTabIndex < 0)
            newTabIndex = tabs.Count - 1;
        else if (newTabIndex >= tabs.Count)
            newTabIndex = 0;

        ActivateTab(tabs[newTabIndex]);
    }

    private void ActivateTab(SettingsTab activatedTab)
    {
        // Marks only the matching tab active and records its position in tabIndex; a tab not in
        // the list deactivates all of them and leaves tabIndex unchanged.
        for (int i = 0; i < tabs.Count; i++)
        {
            bool isSettingTab = tabs[i] == activatedTab;
            tabs[i].SetActivated(isSettingTab);
            if (isSettingTab)
            {
                tabIndex = i;
            }
        }

        InputManager.Inst.ReselectSelectedUI();
    }

    private void DeactivateTabs()
    {
        foreach (var tab in tabs)
        {
            tab.SetActivated(false);
        }

        tabIndex = -1;
    }

    private void ResetLayoutPositions()
    {
        // Returns each of the three lists to a zero anchored position, whichever tab is shown.
        unitSoulLayout.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
        spellSoulLayout.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
        globalSoulLayout.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
    }

    private List<SoulSelectionItemUI> GetCurrentTabSoulItems()
    {
        // Any index outside 0 to 2, including -1 after DeactivateTabs, yields a new empty list, so
        // callers can iterate without checks.
        return tabIndex switch
        {
            0 => unitSoulItems,
            1 => spellSoulItems,
            2 => artifactSoulItems,
            _ => new List<SoulSelectionItemUI>()
        };
    }

    // --- Public Methods
    public void ForceClose()
    {
        // Closes the same way as the back input, without the sound and music changes.
        DeactivateTabs();
        screenManager.SetScreenActive(ScreenName.SoulSavior, true);
    }
}
