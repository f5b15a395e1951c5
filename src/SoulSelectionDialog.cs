/*
 * Runs a modal picker in which the player chooses up to maxSouls soul ids for a run, grouped into
 * unit, spell and artifact tabs, and hands the chosen list to DialogClosedSignal on Close. Open
 * builds the item views through Initialize on first use or after ForceResetSoulSelection, copies
 * the caller's ids into chosenSouls and redraws. After that, every click, hover, tab switch and
 * button press arrives through ApplyScreenInput, which edits chosenSouls and calls RefreshSoulUIs
 * to sync item highlights and the three preview slots. Two navigation layers, the soul grid and
 * the preview slots, are swapped by SetNavigationLayerFocus, and the selection coroutines wait two
 * frames before they move focus.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class SoulSelectionDialog : MonoBehaviour {
  [SerializeField, AssertNotNull] private AllGameData allGameData;
  [SerializeField, AssertNotNull] private ScreenDialog dialog;
  [SerializeField, AssertNotNull] private LayoutGroup unitSoulLayout;
  [SerializeField, AssertNotNull] private LayoutGroup spellSoulLayout;
  [SerializeField, AssertNotNull] private LayoutGroup globalSoulLayout;
  [SerializeField, AssertNotNull] private FocusableNavigationLayer soulSelectionNavLayer;
  [SerializeField, AssertNotNull] private GameUISelectableButton removeAllButton;
  [SerializeField, AssertNotNull] private GameUISelectableButton randomizeButton;
  [SerializeField, AssertNotNull] private GameUISelectableButton previewButton;
  [SerializeField, AssertNotNull] private TextMeshProUGUI previewButtonLabel;
  /// <summary>
  /// Order matters: index 0 is the unit tab, 1 spell and 2 artifact, matching the tabIndex switches
  /// below. Open always activates tabs[0], so the list must not be empty.
  /// </summary>
  [SerializeField, AssertNotNull] private List<SettingsTab> tabs;
  [SerializeField, AssertNotNull] private List<LayoutElement> tabsLayoutElements;

  [Space]
  [SerializeField, AssertNotNull] private TextMeshProUGUI soulNameLabel;
  [SerializeField, AssertNotNull] private TextMeshProUGUI soulDescriptionLabel;
  [SerializeField, AssertNotNull] private ProgressionObjectiveUI progressionObjectiveUI;
  
  [Space]
  [SerializeField, AssertNotNull] private FocusableNavigationLayer soulPreviewNavLayer;
  [SerializeField, AssertNotNull] private Image soulPreviewIcon1;
  [SerializeField, AssertNotNull] private Image soulPreviewIcon2;
  [SerializeField, AssertNotNull] private Image soulPreviewIcon3;
  /// <summary>
  /// Initialize sets the activeSelf of these locked overlays, and RefreshSoulUIs later reads it
  /// back as the lock state of preview slots 2 and 3.
  /// </summary>
  [SerializeField, AssertNotNull] private GameObject soulPreviewLockedRoot2;
  [SerializeField, AssertNotNull] private GameObject soulPreviewLockedRoot3;
  [SerializeField, AssertNotNull] private TooltipProviderComponent soulPreviewTooltip1;
  [SerializeField, AssertNotNull] private TooltipProviderComponent soulPreviewTooltip2;
  [SerializeField, AssertNotNull] private TooltipProviderComponent soulPreviewTooltip3;
  /// <summary>
  /// Preview slot n shows the chosen soul at index n-1 of the resolved chosen list.
  /// </summary>
  [SerializeField, AssertNotNull] private GameUISelectableWithNavigation soulSelectable1;
  [SerializeField, AssertNotNull] private GameUISelectableWithNavigation soulSelectable2;
  [SerializeField, AssertNotNull] private GameUISelectableWithNavigation soulSelectable3;
  [SerializeField, AssertNotNull] private GameUISelectableButton backButton;
  [SerializeField, AssertNotNull] private GameUISelectableButton dialogOverlayCloseButton;

  [Space]
  [SerializeField, AssertNotNull] private TextMeshProUGUI descriptionLabel;

  /// <summary>
  /// Used when maxSouls is 1; the next key is used for 2 or 3. Both are formatted with maxSouls as
  /// the single argument.
  /// </summary>
  [SerializeField, LocalizedTextKey] private string chooseSoulDescriptionKey = string.Empty;
  [SerializeField, LocalizedTextKey] private string chooseSoulsDescriptionKey = string.Empty;
  [SerializeField, LocalizedTextKey] private string unitAndSpellSoulsDescriptionKey = string.Empty;
  /// <summary>
  /// Formatted with the unlock threshold of a still-locked preview slot and shown as that slot's
  /// tooltip.
  /// </summary>
  [SerializeField, LocalizedTextKey] private string unlockSoulsHintKey = string.Empty;
  /// <summary>
  /// These two labels alternate on the preview button as PreviousPage moves focus between the grid
  /// and the preview slots.
  /// </summary>
  [SerializeField, LocalizedTextKey] private string previewButtonTextKey = string.Empty;
  [SerializeField, LocalizedTextKey] private string selectButtonTextKey = string.Empty;

  private SaveManager saveManager;
  private ScreenManager screenManager;
  /// <summary>
  /// Ordered oldest first. The click handler drops index 0 when the count exceeds maxSouls, while
  /// Randomize replaces the list object entirely.
  /// </summary>
  private List<string> chosenSouls = new List<string>();
  /// <summary>
  /// Filled with includeTier1Locked false and used only by Randomize, so a random pick never
  /// contains a locked tier-1 soul.
  /// </summary>
  private List<SoulData> unlockedSoulData = new List<SoulData>();
  private List<SoulState> unlockedSoulStates = new List<SoulState>();
  /// <summary>
  /// Filled with includeTier1Locked true; these are what the three tabs display, locked entries
  /// included.
  /// </summary>
  private List<SoulData> displayableSoulData = new List<SoulData>();
  private List<SoulState> displayableSoulStates = new List<SoulState>();
  private List<SoulState> unitSoulStates = new List<SoulState>();
  private List<SoulState> spellSoulStates = new List<SoulState>();
  /// <summary>
  /// Takes SoulType.None as well as Artifact, so untyped souls appear on the third tab.
  /// </summary>
  private List<SoulState> artifactSoulStates = new List<SoulState>();
  private List<RunSetupSoulSelectionItemUI> unitSoulItems = new List<RunSetupSoulSelectionItemUI>();
  private List<RunSetupSoulSelectionItemUI> spellSoulItems = new List<RunSetupSoulSelectionItemUI>();
  private List<RunSetupSoulSelectionItemUI> artifactSoulItems = new List<RunSetupSoulSelectionItemUI>();
  private Signal<List<string>> dialogClosedSignal = new Signal<List<string>>();
  /// <summary>
  /// -1 means no tab is active; the tab switches then return a fresh empty list.
  /// </summary>
  private int tabIndex = -1;

  /// <summary>
  /// Set only by Initialize from the unlock thresholds; ranges from 1 to 3.
  /// </summary>
  private int maxSouls;
  private int soulsNeededFor2ndSoul;
  private int soulsNeededFor3rdSoul;

  /// <summary>
  /// Set by ForceResetSoulSelection and cleared at the end of Initialize, so the next Open rebuilds
  /// every list.
  /// </summary>
  private bool forceResetOnOpen = false;

  public Signal<List<string>> DialogClosedSignal => dialogClosedSignal;

  public bool IsOpen => dialog.Active;

  /// <summary>
  /// A category with no souls leaves its item list empty, which makes the check true and reruns
  /// Initialize on every Open.
  /// </summary>
  public void Open(List<string> soulIds, SaveManager saveManager, ScreenManager screenManager) {
    if (unitSoulItems.IsNullOrEmpty() || spellSoulItems.IsNullOrEmpty() || artifactSoulItems.IsNullOrEmpty() ||
        forceResetOnOpen) {
      Initialize(saveManager, screenManager);
    }

    // When Initialize is skipped, the earlier managers stay in place and the screenManager
    // argument is ignored.
    if (this.saveManager == null) {
      this.saveManager = saveManager;
    }

    // Reset layer focus
    SetNavigationLayerFocus(soulSelectionNavLayer, soulPreviewNavLayer);

    // Copies the ids so that later edits to chosenSouls leave the caller's list untouched.
    chosenSouls.Clear();
    chosenSouls.AddRange(soulIds);

    RefreshSoulUIs();

    // Slot highlights are refreshed before the dialog becomes visible.
    dialog.SetActive(true, gameObject);

    // Open Default Tab
    ActivateTab(tabs[0]);

    // Reset Layouts
    ResetLayoutPositions();

    // Close hides these buttons again. The preview button is shown here only in navigation mode,
    // and OnInputModeChanged toggles it afterwards.
    removeAllButton.gameObject.SetActive(true);
    randomizeButton.gameObject.SetActive(true);

    // Only show the preview button when using navigation
    if (InputManager.Inst.currentInputModeUsesNavigation) {
      previewButton.gameObject.SetActive(true);
      TextMeshProHelper.SetTextSafe(previewButtonLabel, previewButtonTextKey.Localize(), true);
    }

    ClearSoulInfo();

    // Let's focus on the first soul this frame
    StartCoroutine(SelectFirstSoulAfterOpen());
  }

  /// <summary>
  /// Hides the dialog, tabs and footer buttons, hands focus back to the grid layer, then dispatches
  /// chosenSouls.
  /// </summary>
  public void Close(bool playSfx = true) {
    dialog.SetActive(false, gameObject);
    DeactivateTabs();
    removeAllButton.gameObject.SetActive(false);
    randomizeButton.gameObject.SetActive(false);
    previewButton.gameObject.SetActive(false);

    soulSelectionNavLayer.SetFocused(true);
    soulPreviewNavLayer.SetFocused(false);

    // Listeners receive the chosenSouls field itself, which the next Open or
    // ForceResetSoulSelection clears.
    DialogClosedSignal.Dispatch(chosenSouls);

    if (playSfx) {
      SoundManager.PlaySfxSignal.Dispatch("UI_Cancel");
    }
  }

  /// <summary>
  /// If the dialog is open, closes it silently, which dispatches the now-empty selection; either
  /// way the next Open rebuilds.
  /// </summary>
  public void ForceResetSoulSelection() {
    forceResetOnOpen = true;
    chosenSouls.Clear();
    if (IsOpen) {
      Close(playSfx: false);
    }
  }

  /// <summary>
  /// Queries displayable souls twice (without and with locked tier-1 entries), sorts each by name,
  /// splits the wider set by type, and builds one item view per state in each layout. It then
  /// derives maxSouls and the locked-slot visuals from the unique unlock count.
  /// </summary>
  public void Initialize(SaveManager saveManager, ScreenManager screenManager) {
    this.saveManager = saveManager;
    this.screenManager = screenManager;

    // Unlocked Souls

    SoulHelper.GetDisplayableSouls(saveManager, unlockedSoulData, includeTier1Locked: false);

    // Name order makes the tab order stable across rebuilds.
    unlockedSoulStates = unlockedSoulData
      .OrderBy(n => n.GetName())
      .Select(e => new SoulState(e))
      .ToList();

    // All Displayed Souls

    SoulHelper.GetDisplayableSouls(saveManager, displayableSoulData, includeTier1Locked: true);

    displayableSoulStates = displayableSoulData
      .OrderBy(n => n.GetName())
      .Select(e => new SoulState(e))
      .ToList();

    unitSoulStates = displayableSoulStates
      .Where(s => s.GetSoulType() == SoulData.SoulType.Unit)
      .ToList();

    spellSoulStates = displayableSoulStates
      .Where(s => s.GetSoulType() == SoulData.SoulType.Spell)
      .ToList();

    artifactSoulStates = displayableSoulStates
      .Where(s => s.GetSoulType() == SoulData.SoulType.Artifact || s.GetSoulType() == SoulData.SoulType.None)
      .ToList();

    // Each returned list holds the views for its layout; Open and the input handler rely on these
    // lists.
    unitSoulItems = GameObjectUtil
      .PopulateViewList<SoulState, RunSetupSoulSelectionItemUI, SaveManager>(unitSoulLayout, unitSoulStates, saveManager);

    spellSoulItems = GameObjectUtil
      .PopulateViewList<SoulState, RunSetupSoulSelectionItemUI, SaveManager>(spellSoulLayout, spellSoulStates, saveManager);

    artifactSoulItems = GameObjectUtil
      .PopulateViewList<SoulState, RunSetupSoulSelectionItemUI, SaveManager>(globalSoulLayout, artifactSoulStates, saveManager);

    var regionRunSoulOptionsData = saveManager.GetBalanceData().GetRegionRunSoulOptions();
    soulsNeededFor2ndSoul = regionRunSoulOptionsData.unlocksForRunStartSelectButton2;
    soulsNeededFor3rdSoul = regionRunSoulOptionsData.unlocksForRunStartSelectButton3;

    // Example with thresholds 5 and 10 and 7 unlocked: 7 >= 10 fails, 7 >= 5 passes, so maxSouls
    // is 2 and slot 3 stays locked with a hint that formats 10.
    int numUniqueUnlockedSouls = SoulHelper.GetNumUniqueUnlockedSouls();

    // All Souls Unlocked
    if (numUniqueUnlockedSouls >= soulsNeededFor3rdSoul) {
      maxSouls = 3;
      soulPreviewLockedRoot2.SetActive(false);
      soulPreviewLockedRoot3.SetActive(false);

      TextMeshProHelper.SetTextSafe(descriptionLabel, string.Format(chooseSoulsDescriptionKey.Localize(), maxSouls) + " " + unitAndSpellSoulsDescriptionKey.Localize());
    }
    // Second Soul Unlocked
    else if (numUniqueUnlockedSouls >= soulsNeededFor2ndSoul) {
      maxSouls = 2;
      soulPreviewLockedRoot2.SetActive(false);
      soulPreviewLockedRoot3.SetActive(true);

      soulPreviewTooltip3.SetTooltipLocalized(null, string.Format(unlockSoulsHintKey.Localize(), soulsNeededFor3rdSoul.ToString()));

      TextMeshProHelper.SetTextSafe(descriptionLabel, string.Format(chooseSoulsDescriptionKey.Localize(), maxSouls) + " " + unitAndSpellSoulsDescriptionKey.Localize());
    }
    // Only first soul Unlocked
    else {
      maxSouls = 1;
      soulPreviewLockedRoot2.SetActive(true);
      soulPreviewLockedRoot3.SetActive(true);

      soulPreviewTooltip2.SetTooltipLocalized(null, string.Format(unlockSoulsHintKey.Localize(), soulsNeededFor2ndSoul.ToString()));
      soulPreviewTooltip3.SetTooltipLocalized(null, string.Format(unlockSoulsHintKey.Localize(), soulsNeededFor3rdSoul.ToString()));

      TextMeshProHelper.SetTextSafe(descriptionLabel, string.Format(chooseSoulDescriptionKey.Localize(), maxSouls) + " " + unitAndSpellSoulsDescriptionKey.Localize());
    }

    forceResetOnOpen = false;
  }

  /// <summary>
  /// Besides moving layer focus, switches the preview slots' Unity navigation off while the grid
  /// has focus and back on when the previews do. Directional moves from the grid cannot then land
  /// on the slots.
  /// </summary>
  private void SetNavigationLayerFocus(FocusableNavigationLayer toFocus, FocusableNavigationLayer toUnfocus) {
    toFocus.SetFocused(true);
    toFocus.SetLayerNavigatable(true);

    toUnfocus.SetFocused(false);
    toUnfocus.SetLayerNavigatable(false);

    if (toUnfocus == soulPreviewNavLayer) {
      DisableNavigation(soulSelectable1);
      DisableNavigation(soulSelectable2);
      DisableNavigation(soulSelectable3);
    }
    else if (toUnfocus == soulSelectionNavLayer) {
      EnableNavigation(soulSelectable1);
      EnableNavigation(soulSelectable2);
      EnableNavigation(soulSelectable3);
    }
  }

  /// <summary>
  /// Starts from GetCachedNavigation and changes only the mode, so explicit neighbours stay in the
  /// stored struct.
  /// </summary>
  private void DisableNavigation(GameUISelectableWithNavigation selectable) {
    var nav = selectable.GetCachedNavigation();
    nav.mode = Navigation.Mode.None;
    selectable.SetNavigation(nav);
  }

  /// <summary>
  /// Restores Automatic only when the mode is None, so any other mode from the cached navigation is
  /// kept.
  /// </summary>
  private void EnableNavigation(GameUISelectableWithNavigation selectable) {
    var nav = selectable.GetCachedNavigation();
    if (nav.mode == Navigation.Mode.None) {
      // set to default
      nav.mode = Navigation.Mode.Automatic;
    }
    selectable.SetNavigation(nav);
  }

  /// <summary>
  /// Two yields let the dialog and the layouts settle for two frames before selection moves; the
  /// intro message then runs in the same coroutine after the first soul is selected.
  /// </summary>
  private IEnumerator SelectFirstSoulAfterOpen() {
    // Wait a frame for UI to finish Opening
    yield return null;

    yield return null;

    // Select the first soul

    if (InputManager.Inst.currentInputModeUsesNavigation) {
      // Selection moves only when no parent UIScreen exists or that screen allows UI navigation.
      var screen = GetComponentInParent<UIScreen>();
      if (screen == null || screen.AllowUINavigation()) {
        // The unit tab can hold no souls, so the count check keeps an empty list from throwing.
        if (unitSoulItems.Count > 0) {
          InputManager.Inst.SelectGameUIComponent(unitSoulItems[0].Button, allowClearingSelection: true);
        }
      }
    }

    yield return TrySoulsMenuIntroCoroutine();
  }

  /// <summary>
  /// tabIndex is read after the wait, so the selection follows whichever tab is active two frames
  /// later.
  /// </summary>
  private IEnumerator SelectFirstSoulAfterTabChange() {
    // Wait a frame for UI to initialize
    yield return null;

    yield return null;

    // Select the first soul if in navigation mode
    if (InputManager.Inst.currentInputModeUsesNavigation) {
      var screen = GetComponentInParent<UIScreen>();
      if (screen == null || screen.AllowUINavigation()) {
        var soulItems = tabIndex switch {
          0 => unitSoulItems,
          1 => spellSoulItems,
          2 => artifactSoulItems,
          _ => new List<RunSetupSoulSelectionItemUI>()
        };

        if (soulItems.Count > 0) {
          InputManager.Inst.SelectGameUIComponent(soulItems[0].Button, allowClearingSelection: true);
        }
      }
    }
  }

  /// <summary>
  /// Exits at once without both managers or once the intro has been seen. Otherwise it waits until
  /// no blocking screen is active and shows the dialog inside an FTUE scope.
  /// </summary>
  public IEnumerator TrySoulsMenuIntroCoroutine() {
    if (saveManager == null) {
      yield break;
    }

    if (screenManager == null) {
      yield break;
    }

    if (saveManager.HasSeenOneTimeMessage(OneTimeMessage.SoulsMenuIntro)) {
      yield break;
    }

    yield return new WaitUntil(() => {
      return !screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue();
    });

    using (new GameStateManager.FtueSequenceActive().SetActive()) {
      yield return screenManager.WaitForDialog(new Dialog.Data { content = OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.SoulsMenuIntro), anchor = Dialog.Anchor.Center, sfxCueToPlayOnOpen = "FTUE_DialogOpen" });
      // Marked complete only after WaitForDialog returns, so a coroutine stopped mid-dialog shows
      // the intro again later.
      saveManager.MarkOneTimeMessageComplete(OneTimeMessage.SoulsMenuIntro);
    }
  }

  /// <summary>
  /// Wraps by one step in either direction. Example with three tabs: index 0 with -1 gives -1,
  /// which becomes 2; index 2 with +1 gives 3, which becomes 0.
  /// </summary>
  private void AdjustTab(int amount) {
    var newIndex = tabIndex + amount;
    if (newIndex < 0) {
      newIndex = tabs.Count - 1;
    }
    else if (newIndex >= tabs.Count) {
      newIndex = 0;
    }

    ActivateTab(tabs[newIndex]);
  }

  /// <summary>
  /// If activatedTab is not in tabs, every tab is deactivated and tabIndex keeps its old value.
  /// </summary>
  private void ActivateTab(SettingsTab activatedTab) {
    for (var i = 0; i < tabs.Count; i++) {
      var tab = tabs[i];
      var activated = tab == activatedTab;
      tab.SetActivated(activated);
      if (activated) {
        tabIndex = i;
      }
    }

    InputManager.Inst.ReselectSelectedUI();
  }

  private void DeactivateTabs() {
    foreach (var tab in tabs) {
      tab.SetActivated(false);
    }

    tabIndex = -1;
  }

  private List<SoulState> GetCurrentTabSoulStates() {
    return tabIndex switch {
      0 => unitSoulStates,
      1 => spellSoulStates,
      2 => artifactSoulStates,
      _ => new List<SoulState>()
    };
  }

  /// <summary>
  /// Zeroes each layout's anchored position so that a tab opens at its origin instead of the last
  /// offset.
  /// </summary>
  private void ResetLayoutPositions() {
    unitSoulLayout.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
    spellSoulLayout.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
    globalSoulLayout.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
  }

  private List<RunSetupSoulSelectionItemUI> GetCurrentTabSoulItems() {
    return tabIndex switch {
      0 => unitSoulItems,
      1 => spellSoulItems,
      2 => artifactSoulItems,
      _ => new List<RunSetupSoulSelectionItemUI>()
    };
  }

  /// <summary>
  /// Builds a new list on every call, in unit, spell, artifact order.
  /// </summary>
  private List<RunSetupSoulSelectionItemUI> GetAllSoulItems() {
    var allItems = new List<RunSetupSoulSelectionItemUI>();
    allItems.AddRange(unitSoulItems);
    allItems.AddRange(spellSoulItems);
    allItems.AddRange(artifactSoulItems);
    return allItems;
  }

  /// <summary>
  /// A locked tier-1 soul shows its own unlock objective; any other soul shows the next tier's
  /// objective if that tier has criteria, and the objective is hidden otherwise. A null soulData
  /// leaves the labels unchanged.
  /// </summary>
  private void RefreshSoulInfo(SoulData soulData, SaveManager saveManager) {
    if (soulData != null) {
      UnlockCriteria unlockCriteria = soulData.GetUnlockCriteria();
      var hasUnlockedSoul = SoulHelper.HasUnlockedSoul(soulData, saveManager);
      var soulName = soulData.GetName();
      var soulDescription = soulData.GetDescription();
      if (!hasUnlockedSoul && soulData.GetTierLevel() == 1) {
        progressionObjectiveUI.Set(unlockCriteria, saveManager);
        progressionObjectiveUI.gameObject.SetActive(true);
      }
      else {
        var nextTierSoul = soulData.GetNextTier();
        if (nextTierSoul != null) {
          var unlockCriteria1 = nextTierSoul.GetUnlockCriteria();
          if (unlockCriteria1 != null) {
            progressionObjectiveUI.Set(unlockCriteria1, saveManager);
            progressionObjectiveUI.gameObject.SetActive(true);
          }
          else {
            progressionObjectiveUI.gameObject.SetActive(false);
          }
        }
        else {
          progressionObjectiveUI.gameObject.SetActive(false);
        }
      }

      TextMeshProHelper.SetTextSafe(soulNameLabel, soulName);
      TextMeshProHelper.SetTextSafe(soulDescriptionLabel, soulDescription);
    }
  }

  private void ClearSoulInfo() {
    TextMeshProHelper.SetTextSafe(soulNameLabel, string.Empty);
    TextMeshProHelper.SetTextSafe(soulDescriptionLabel, string.Empty);
    progressionObjectiveUI.gameObject.SetActive(false);
  }

  /// <summary>
  /// Marks each grid item chosen or not, then rebuilds the three preview slots from chosenSouls in
  /// order.
  /// </summary>
  private void RefreshSoulUIs() {
    // Update Viewable Souls' state
    foreach (var soulItem in GetAllSoulItems()) {
      if (soulItem.SoulState == null) {
        continue;
      }

      var isChosen = chosenSouls.Contains(soulItem.SoulState.GetRelicDataID());
      soulItem.ToggleChosenState(isChosen);
    }

    // Update UI for the Previewed Souls

    List<RelicData> chosenSoulDatas = chosenSouls.Select(id => {
      RelicData soulData = allGameData.FindSoulData(id);
      return soulData;
    }).Where(d => d != null).ToList<RelicData>();

    // All icons are hidden first, and only slots with a chosen soul are shown again below.
    soulPreviewIcon1.gameObject.SetActive(false);
    soulPreviewIcon2.gameObject.SetActive(false);
    soulPreviewIcon3.gameObject.SetActive(false);

    // Disable the first button, the player cannot deselect it via mouse.
    soulSelectable1.interactable = false;
    soulPreviewTooltip1.ClearTooltips();

    // Update interactable buttons based on the User's progression 
    if (soulPreviewLockedRoot2.activeSelf) {
      soulSelectable2.interactable = true;
    }
    else {
      soulPreviewTooltip2.ClearTooltips();
      soulSelectable2.interactable = false;
    }

    if (soulPreviewLockedRoot3.activeSelf) {
      soulSelectable3.interactable = true;
    }
    else {
      soulSelectable3.interactable = false;
      soulPreviewTooltip3.ClearTooltips();
    }

    if (chosenSoulDatas.Count > 0) {
      for (var i = 0; i < chosenSoulDatas.Count; i++) {
        // A resolved entry that is not SoulData leaves its slot hidden but still uses up its
        // index. Indexes past 2 map to null and show nothing.
        if (chosenSoulDatas[i] is SoulData soulData) {
          GameUISelectableWithNavigation soulSelectable = i switch {
            0 => soulSelectable1,
            1 => soulSelectable2,
            2 => soulSelectable3,
            _ => null,

          };
          Image soulIcon = i switch {
            0 => soulPreviewIcon1,
            1 => soulPreviewIcon2,
            2 => soulPreviewIcon3,
            _ => null,
          };
          TooltipProviderComponent soulPreviewTooltip = i switch {
            0 => soulPreviewTooltip1,
            1 => soulPreviewTooltip2,
            2 => soulPreviewTooltip3,
            _ => null,
          };
          if (soulSelectable != null) {
            soulSelectable.interactable = true;
            soulSelectable.gameObject.SetActive(true);
          }

          if (soulIcon != null) {
            soulIcon.gameObject.SetActive(true);
            soulIcon.sprite = soulData.GetIcon();
          }

          if (soulPreviewTooltip != null) {
            soulPreviewTooltip.SetTooltipLocalized(soulData.GetName(), soulData.GetDescription());
          }
        }
      }
    }
  }

  /// <summary>
  /// Called on input-mode changes. Pointer mode only hides the preview button; navigation mode
  /// resets focus to the grid and reselects the first item of the current tab.
  /// </summary>
  public void OnInputModeChanged(bool isNavigation) {
    previewButton.gameObject.SetActive(isNavigation);

    if (isNavigation) {
      SetNavigationLayerFocus(soulSelectionNavLayer, soulPreviewNavLayer);

      // Set preview button text to 'Preview' when in navigation mode and focused on Soul Selection
      TextMeshProHelper.SetTextSafe(previewButtonLabel, previewButtonTextKey.Localize());

      // Refocus on the selected soul to ensure correct navigation even after entering navigation mode
      StartCoroutine(SelectFirstSoulAfterTabChange());
    }
  }

  /// <summary>
  /// Prefers the slot last selected in the preview layer if it can still be selected; otherwise
  /// takes the first preview slot that is both active and interactable.
  /// </summary>
  private IEnumerator SelectFirstSoulPreviewAfterFocus() {
    yield return null;

    yield return null;

    if (InputManager.Inst.currentInputModeUsesNavigation) {
      var screen = GetComponentInParent<UIScreen>();
      if (screen == null || screen.AllowUINavigation()) {
        if (soulPreviewNavLayer.PreviouslySelectedUI != null && soulPreviewNavLayer.PreviouslySelectedUI.CanBeSelected()) {
          InputManager.Inst.SelectGameUIComponent(soulPreviewNavLayer.PreviouslySelectedUI, allowClearingSelection: true);
        }
        else if (soulSelectable1.gameObject.activeSelf && soulSelectable1.interactable) {
          InputManager.Inst.SelectGameUIComponent(soulSelectable1, allowClearingSelection: true);
        }
        else if (soulSelectable2.gameObject.activeSelf && soulSelectable2.interactable) {
          InputManager.Inst.SelectGameUIComponent(soulSelectable2, allowClearingSelection: true);
        }
        else if (soulSelectable3.gameObject.activeSelf && soulSelectable3.interactable) {
          InputManager.Inst.SelectGameUIComponent(soulSelectable3, allowClearingSelection: true);
        }
      }
    }
  }

  /// <summary>
  /// Returns true when the input was handled; the first match below wins. Checks are ordered:
  /// footer buttons, close, tabs, items in the current tab, then tab and page controls, with the
  /// rest forwarded to the focused layer.
  /// </summary>
  public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI,
    InputManager.Controls triggeredMappingID) {
    if (!gameObject.activeSelf) {
      return false;
    }

    if (removeAllButton.TryTrigger(mapping, triggeredUI, triggeredMappingID)) {
      chosenSouls.Clear();
      RefreshSoulUIs();
      return true;
    }

    if (randomizeButton.TryTrigger(mapping, triggeredUI, triggeredMappingID)) {
      // Shuffles the unlocked souls by sorting on random keys and takes up to maxSouls; with fewer
      // unlocked souls than maxSouls it takes them all.
      var rand = new System.Random();
      var randomSouls = unlockedSoulStates
        .OrderBy(x => rand.Next())
        .Take(maxSouls)
        .ToList();

      // Replaces the chosenSouls object rather than editing it.
      chosenSouls = randomSouls
        .Select(ms => ms.GetRelicDataID())
        .ToList();

      RefreshSoulUIs();

      return true;
    }

    if (backButton.TryTrigger(mapping, triggeredUI, triggeredMappingID) ||
        InputHelper.IsCloseInput(triggeredMappingID)) {
      SoundManager.PlaySfxSignal.Dispatch("UI_Cancel");
      Close();
      return true;
    }

    if (dialogOverlayCloseButton.TryTrigger(mapping, triggeredUI, triggeredMappingID)) {
      SoundManager.PlaySfxSignal.Dispatch("UI_Cancel");
      Close();
      return true;
    }

    // A clicked tab resets the layouts and reselects that tab's first item after two frames.
    foreach (var tab in tabs) {
      if (tab.TryTrigger(mapping, triggeredUI, triggeredMappingID)) {
        ActivateTab(tab);
        ResetLayoutPositions();
        StartCoroutine(SelectFirstSoulAfterTabChange());
        return true;
      }
    }

    // Only the visible tab's items are tested. Example for a click with maxSouls 2 and chosen [A,
    // B]: adding C gives [A, B, C], and index 0 is dropped to leave [B, C]. Clicking B again
    // removes it.
    var currentSoulItems = GetCurrentTabSoulItems();
    foreach (var soulItem in currentSoulItems) {
      if (triggeredUI != null && triggeredUI.IsGameUIComponent(soulItem.Button) &&
          InputHelper.IsClickInput(triggeredMappingID, mapping)) {
        if (!soulItem.IsLocked && soulItem.SoulState != null) {
          var soulID = soulItem.SoulState.GetRelicDataID();
          if (chosenSouls.Contains(soulID)) {
            SoundManager.PlaySfxSignal.Dispatch("UI_Cancel");
            chosenSouls.Remove(soulID);
          }
          else {
            SoundManager.PlaySfxSignal.Dispatch("UI_Click");
            chosenSouls.Add(soulID);

            while (chosenSouls.Count > maxSouls) {
              chosenSouls.RemoveAt(0);
            }
          }
        }

        // Locked items do not change the selection, yet a click still shows their info and redraws
        // the slots.
        if (saveManager != null && soulItem.SoulData != null) {
          RefreshSoulInfo(soulItem.SoulData, saveManager);
        }

        RefreshSoulUIs();
        return true;
      }

      // Hover shows the soul's info and, in navigation mode, records the item as the grid layer's
      // default selectable.
      if (triggeredUI != null && triggeredUI.IsGameUIComponent(soulItem.Button) &&
          triggeredMappingID == InputManager.Controls.PointerEnter) {
        if (saveManager != null && soulItem.SoulData != null) {
          RefreshSoulInfo(soulItem.SoulData, saveManager);
        }

        if (InputManager.Inst.currentInputModeUsesNavigation) {
          soulSelectionNavLayer.SetDefaultGameSelectable(soulItem.Button);
        }

        return true;
      }

      if (triggeredUI != null && triggeredUI.IsGameUIComponent(soulItem.Button) &&
          triggeredMappingID == InputManager.Controls.PointerExit) {
        ClearSoulInfo();
        return true;
      }
    }

    // Tab controls also return focus to the grid. PreviousPage flips between the grid and the
    // preview layers and swaps the button label to match.
    switch (triggeredMappingID) {
      case InputManager.Controls.TabLeft:
        SoundManager.PlaySfxSignal.Dispatch("UI_Click");
        AdjustTab(-1);
        ResetLayoutPositions();
        SetNavigationLayerFocus(soulSelectionNavLayer, soulPreviewNavLayer);
        StartCoroutine(SelectFirstSoulAfterTabChange());
        return true;
      case InputManager.Controls.TabRight:
        SoundManager.PlaySfxSignal.Dispatch("UI_Click");
        AdjustTab(1);
        ResetLayoutPositions();
        SetNavigationLayerFocus(soulSelectionNavLayer, soulPreviewNavLayer);
        StartCoroutine(SelectFirstSoulAfterTabChange());
        return true;
      case InputManager.Controls.PreviousPage:
        // Preview/Select buttons in controller mode
        if (soulSelectionNavLayer.Focused) {
          // Focus into the soul previews
          SetNavigationLayerFocus(soulPreviewNavLayer, soulSelectionNavLayer);

          // Change button text to Select when focused on Preview Selection
          TextMeshProHelper.SetTextSafe(previewButtonLabel, selectButtonTextKey.Localize());

          StartCoroutine(SelectFirstSoulPreviewAfterFocus());
        }
        else if (soulPreviewNavLayer.Focused) {
          // Focus back into the soul selection
          SetNavigationLayerFocus(soulSelectionNavLayer, soulPreviewNavLayer);

          // Change button text to Preview when focused on Soul Selection
          TextMeshProHelper.SetTextSafe(previewButtonLabel, previewButtonTextKey.Localize());
        }

        return true;
      // Input goes to whichever layer has focus. Every branch here returns true, so the dialog
      // reports all remaining input as handled while it is active.
      default:
        if (soulSelectionNavLayer.Focused && soulSelectionNavLayer.ApplyScreenInput(triggeredMappingID)) {
          return true;
        }

        if (soulPreviewNavLayer.Focused) {
          soulPreviewNavLayer.ApplyScreenInput(triggeredMappingID);
          return true;
        }

        return true;
    }
  }
}
