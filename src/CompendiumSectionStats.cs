/*
 * Switches between four stats pages inside one compendium section: friends leaderboard, lifetime
 * run stats, endless run stats and run types. InitializeImpl gives the three
 * CompendiumRunStatsPage instances distinct flag combinations, and OpenPage is the only place that
 * toggles page visibility and records currentPage. Input goes first to the four tab buttons, then
 * to the AccessHud control that cycles pages, and finally to the leaderboard page. The current
 * page's tab is disabled, and only the tab that AccessHud would open next shows its control hint.
 */
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

public sealed class CompendiumSectionStats : CompendiumSection {
  [SerializeField]
  [AssertNotNull]
  private CompendiumStatsLeaderboardPage statsLeaderboardPage;
  [SerializeField]
  [AssertNotNull]
  private CompendiumRunStatsPage runStatsPage;
  [SerializeField]
  [AssertNotNull]
  private CompendiumRunStatsPage endlessRunStatsPage;
  [SerializeField]
  [AssertNotNull]
  private CompendiumRunStatsPage runTypesPage;
  [SerializeField]
  [AssertNotNull]
  private GameUISelectableButton statsLeaderboardButton;
  [SerializeField]
  [AssertNotNull]
  private GameUISelectableButton runStatsButton;
  [SerializeField]
  [AssertNotNull]
  private GameUISelectableButton endlessRunStatsButton;
  [SerializeField]
  [AssertNotNull]
  private GameUISelectableButton runTypesButton;

  /// <summary>
  /// The page currently shown, or null while the section is closed.
  /// </summary>
  private CompendiumPage currentPage;

  protected override void InitializeImpl() {
    this.statsLeaderboardPage.Initialize(this.saveManager);
    this.runStatsPage.Initialize(this.saveManager, isEndlessStats: false, isRunTypesStats: false);
    this.endlessRunStatsPage.Initialize(this.saveManager, isEndlessStats: true, isRunTypesStats: false);
    this.runTypesPage.Initialize(this.saveManager, isEndlessStats: false, isRunTypesStats: true);
  }

  public override void Open(bool openedFromGameplay) {
    base.Open(openedFromGameplay);

    // Opening the section always starts on the lifetime run stats tab.
    this.OpenPage(this.runStatsPage);
  }

  public override void Close() {
    base.Close();

    // Passing null hides all four pages and leaves every tab interactable. Because GetNextPage
    // maps null to run stats, the hint then shows on the run stats tab.
    this.OpenPage(null);
  }

  public override bool ApplyScreenInput(CoreInputControlMapping mapping, LansaLix.IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID) {
    if (triggeredUI != null) {
      if (triggeredUI.IsGameUIComponent(this.statsLeaderboardButton) && this.statsLeaderboardButton.TryTrigger(mapping, triggeredUI, triggeredMappingID)) {
        this.ChangePage(this.statsLeaderboardPage);
        return true;
      }
      if (triggeredUI.IsGameUIComponent(this.runStatsButton) && this.runStatsButton.TryTrigger(mapping, triggeredUI, triggeredMappingID)) {
        this.ChangePage(this.runStatsPage);
        return true;
      }
      if (triggeredUI.IsGameUIComponent(this.endlessRunStatsButton) && this.endlessRunStatsButton.TryTrigger(mapping, triggeredUI, triggeredMappingID)) {
        this.ChangePage(this.endlessRunStatsPage);
        return true;
      }
      if (triggeredUI.IsGameUIComponent(this.runTypesButton) && this.runTypesButton.TryTrigger(mapping, triggeredUI, triggeredMappingID)) {
        this.ChangePage(this.runTypesPage);
        return true;
      }
    }

    // AccessHud cycles run stats → endless → run types → leaderboard → run stats.
    if (triggeredMappingID == InputManager.Controls.AccessHud) {
      this.ChangePage(this.GetNextPage());
      return true;
    }

    // Input not handled above goes to the leaderboard page whichever page is visible.
    return statsLeaderboardPage.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID);
  }

  // Private Methods //

  private void ChangePage(CompendiumPage page) {
    // Skips reopening the page already shown, so its toggles and button states are not applied
    // again.
    if (this.currentPage != page) {
      OpenPage(page);
    }
  }

  /// <summary>
  /// Any other value, including the leaderboard page and null, leads back to run stats.
  /// </summary>
  private CompendiumPage GetNextPage() {
    if (this.currentPage == this.runStatsPage) {
      return this.endlessRunStatsPage;
    }
    if (this.currentPage == this.endlessRunStatsPage) {
      return this.runTypesPage;
    }
    if (this.currentPage == this.runTypesPage) {
      return this.statsLeaderboardPage;
    }
    else {
      return this.runStatsPage;
    }
  }

  private void OpenPage(CompendiumPage page) {
    this.statsLeaderboardPage.Toggle(page == this.statsLeaderboardPage);
    this.runStatsPage.Toggle(page == this.runStatsPage);
    this.endlessRunStatsPage.Toggle(page == this.endlessRunStatsPage);
    this.runTypesPage.Toggle(page == this.runTypesPage);
    this.currentPage = page;

    // Computed after currentPage is assigned, so the hint follows the page that was just opened.
    CompendiumPage nextPage = GetNextPage();
    ToggleButton(this.statsLeaderboardButton, this.statsLeaderboardPage == nextPage, this.statsLeaderboardPage == this.currentPage);
    ToggleButton(this.runStatsButton, this.runStatsPage == nextPage, this.runStatsPage == this.currentPage);
    ToggleButton(this.endlessRunStatsButton, this.endlessRunStatsPage == nextPage, this.endlessRunStatsPage == this.currentPage);
    ToggleButton(this.runTypesButton, this.runTypesPage == nextPage, this.runTypesPage == this.currentPage);
  }

  private void ToggleButton(GameUISelectableButton button, bool isNextPage, bool isCurrentPage) {
    // The current page's tab cannot be pressed. Its control-mapping child, if it has one, is shown
    // only on the tab that AccessHud will open next.
    button.interactable = !isCurrentPage;
    GameUIControlMapping controlMapping = button.GetComponentInChildren<GameUIControlMapping>(includeInactive: true);
    if (controlMapping != null) {
      controlMapping.SetActive(isNextPage);
    }
  }
}
