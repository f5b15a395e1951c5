/*
 * Shows a paged leaderboard of friends' player stats for the focus chosen in the sort options UI.
 * Start connects the pagination and sort signals to ShowStatPage. While data is still loading,
 * Open also listens for the stats manager's download signal, and Close and OnDestroy remove that
 * listener. ShowStatPage filters the stats for the focus, works out the page count and the page
 * that holds the current player, and fills exactly PAGE_SIZE row views, padding with null rows. It
 * then refreshes navigation and, under navigation input, moves selection off a pagination end
 * button that can no longer be selected. Until the stats arrive, the rows are blank and a spinner
 * or an error text is shown.
 */
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

public class CompendiumStatsLeaderboardPage : CompendiumPage {
  [SerializeField]
  private StatsSortOptionsUI statsSortOptionsUI;
  [SerializeField]
  private TMPro.TMP_Text rowHeaderValueLabel;
  [SerializeField]
  private TMPro.TMP_Text additionalValueHeaderLabel;
  [SerializeField]
  private VerticalLayoutGroup rowsRoot;
  [SerializeField]
  private PaginationControls paginationControls;
  [SerializeField]
  private GameObject noFriendsMessage;
  [SerializeField]
  private TMPro.TMP_Text errorLabel;
  [SerializeField]
  private Spinner loadingSpinner;
  [SerializeField]
  private NavigationGroup statsLeaderboardPageNavGroup;
  [SerializeField]
  private NavigationGroup playersNavGroup;

  /// <summary>
  /// Number of pages for the last filtered list; it is 0 when that list is empty.
  /// </summary>
  private int _pageCount = 1;
  private List<PlayerStatRow> statRows = new List<PlayerStatRow>();
  /// <summary>
  /// Page value meaning "the page that contains the current player", resolved inside ShowStatPage.
  /// </summary>
  private const int FETCH_PLAYER_PAGE = -1;
  private const int INITIAL_PAGE = 1;
  private const int PAGE_SIZE = 10;

  private SaveManager saveManager;

  public override IGameUIComponent GetDefaultGameUISelectable() {
    return this.statsSortOptionsUI.GetDefaultGameUISelectable();
  }

  protected void Start() {
    this.paginationControls.pageRequestSignal.AddListener(this.HandlePageRequest);
    this.paginationControls.playerPageRequestSignal.AddListener(this.HandlePageRequestForPlayer);
    this.statsSortOptionsUI.SortOptionsChangedSignal.AddListener(this.HandleSortOptionsChanged);
  }

  protected void OnDestroy() {
    this.paginationControls?.pageRequestSignal.RemoveListener(this.HandlePageRequest);
    this.paginationControls?.playerPageRequestSignal.RemoveListener(this.HandlePageRequestForPlayer);
    this.statsSortOptionsUI?.SortOptionsChangedSignal.RemoveListener(this.HandleSortOptionsChanged);

    // Also removes the download listener in case the page is destroyed while still waiting.
    AppManager.PlayerStatsManager?.AllStatsDownloadedSignal.RemoveListener(this.HandleAllStatsDownloaded);
  }

  public void Initialize(SaveManager saveManager) {
    this.saveManager = saveManager;

    this.statsSortOptionsUI.Setup(saveManager.GetBalanceData().GetClassDatas(), saveManager);

    this.RefreshNavigation();
  }

  public override void Open() {
    base.Open();

    // Subscribes only while a download is pending and no error has occurred.
    // HandleAllStatsDownloaded then redraws from page 1.
    if (!AppManager.PlayerStatsManager.AllStatsDownloaded && !AppManager.PlayerStatsManager.ErrorRetrievingStats) {
      this.loadingSpinner.Toggle(show: true);

      AppManager.PlayerStatsManager.AllStatsDownloadedSignal.AddListener(this.HandleAllStatsDownloaded);
    }

    // Draws right away, which shows blank rows until the download finishes.
    this.ShowStatPage(INITIAL_PAGE);
  }

  public override void Close() {
    base.Close();

    AppManager.PlayerStatsManager?.AllStatsDownloadedSignal.RemoveListener(this.HandleAllStatsDownloaded);
  }

  public bool ApplyScreenInput(CoreInputControlMapping mapping, LansaLix.IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID) {
    // Pagination gets the input first, then the sort options, then the rows; the first handler
    // that accepts it ends the chain.
    if (this.paginationControls.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID)) {
      return true;
    }
    if (this.statsSortOptionsUI.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID)) {
      return true;
    }

    // Only a row that holds stats can trigger, and it opens that player's platform user info.
    foreach (PlayerStatRow statRow in this.statRows) {
      if (statRow.TryTrigger(mapping, triggeredUI, triggeredMappingID )) {
        AppManager.PlatformServices.OpenUserInfo(statRow.playerStats?.PlayerId);
        return true;
      }
    }

    return false;
  }

  // Private Methods //

  private void HandlePageRequest(int page) {
    this.ShowStatPage(page);
  }

  private void HandlePageRequestForPlayer() {
    this.ShowStatPage(FETCH_PLAYER_PAGE);
  }

  private void HandleSortOptionsChanged() {
    this.ShowStatPage(INITIAL_PAGE);
  }

  private void ShowStatPage(int page) {
    this.rowHeaderValueLabel.SetTextSafe(this.GetLeaderboardValueHeaderTitle());
    this.additionalValueHeaderLabel.enabled = this.ShouldShowAdditionalValue();

    if (AppManager.PlayerStatsManager.AllStatsDownloaded) {
      this.loadingSpinner.Toggle(show: false);

      List<PlayerStats> filteredStats = AppManager.PlayerStatsManager.GetFriendsPlayerStats(this.statsSortOptionsUI.PlayerStatFocus);
      // Ceiling division: 23 entries with PAGE_SIZE 10 give (23 + 9) / 10 = 3 pages.
      this._pageCount = (filteredStats.Count + PAGE_SIZE - 1 /* round-up */) / PAGE_SIZE;

      int playerPage = FETCH_PLAYER_PAGE;
      // SingleOrDefault expects at most one entry with the current player's id.
      PlayerStats currentPlayerStats = filteredStats.SingleOrDefault(s => s.PlayerId == this.saveManager.GetPlatformUserId());
      if (currentPlayerStats != null) {
        // Counts only entries with a strictly lower rank. With 14 entries ranked ahead, 14 / 10 +
        // 1 = page 2.
        playerPage = (filteredStats.Where(s => s.Rank < currentPlayerStats.Rank).Count() / PAGE_SIZE) + 1;
      }

      // If the player is not in the list, page stays -1. Skip with a negative count skips nothing,
      // so the first ten entries are shown.
      if (page == FETCH_PLAYER_PAGE) {
        page = playerPage;
      }

      List<PlayerStats> playerStatList = filteredStats
        .Skip((page - 1) * PAGE_SIZE)
        .Take(PAGE_SIZE)
        .ToList();

      // A short last page still yields PAGE_SIZE row views. Null entries become blank rows whose
      // button is not interactable.
      while (playerStatList.Count < PAGE_SIZE) {
        playerStatList.Add(null); // Pad list length
      }

      this.statRows = GameObjectUtil.PopulateViewList<PlayerStats, PlayerStatRow, PlayerStatFocus>(this.rowsRoot, playerStatList, this.statsSortOptionsUI.PlayerStatFocus);

      foreach (PlayerStatRow row in this.statRows) {
        // Must follow PopulateViewList, because Set resets the row background that this highlight
        // replaces.
        row.RefreshForPlayer(this.saveManager.GetPlatformUserId());
      }

      this.paginationControls.OrNull()?.SetPage(page, this._pageCount, playerPage);

      this.noFriendsMessage.SetActive(filteredStats.Count <= 1); // Current user always exists in the stats list
      this.errorLabel.enabled = false;
    } else {
      // Before data arrives, PAGE_SIZE null entries keep the table filled with blank rows.
      List<PlayerStats> emptyStats = Enumerable.Repeat<PlayerStats>(null, PAGE_SIZE).ToList();
      this.statRows = GameObjectUtil.PopulateViewList<PlayerStats, PlayerStatRow, PlayerStatFocus>(this.rowsRoot, emptyStats, this.statsSortOptionsUI.PlayerStatFocus);

      this.paginationControls.OrNull()?.SetPage(FETCH_PLAYER_PAGE, -1, -1);

      this.noFriendsMessage.SetActive(false);
      this.errorLabel.enabled = AppManager.PlayerStatsManager.ErrorRetrievingStats;
      if (AppManager.PlayerStatsManager.ErrorRetrievingStats) {
        // Uses the manager's own localization key when it has one and falls back to a generic
        // load-failure key.
        string errorLocalization = AppManager.PlayerStatsManager.ErrorLocalizationKey != null
          ? AppManager.PlayerStatsManager.ErrorLocalizationKey : "ScreenStatsLeaderboard_LoadFailed";

          this.errorLabel.SetTextSafe(errorLocalization.Localize());
        // The spinner is hidden here only on error; otherwise it stays until the download signal
        // redraws the page.
        this.loadingSpinner.Toggle(show: false);
      }
    }

    this.RefreshNavigation();
    this.RefreshPaginationButtons();
  }

  private string GetLeaderboardValueHeaderTitle() {
    string headerTitle = string.Empty;
    // The header label follows the focused stat type; types not listed use the generic score
    // label.
    switch (this.statsSortOptionsUI.PlayerStatFocus.StatType)
    {
      case PlayerStatFocus.PlayerStatType.AscensionLevel:
        headerTitle = "ChallengeCovenant_Name".Localize();
        break;

      case PlayerStatFocus.PlayerStatType.WinCount:
        headerTitle = "ScreenClassSelection_WinsLabel".Localize();
        break;

      case PlayerStatFocus.PlayerStatType.WinStreak:
        headerTitle = "ScreenStatsLeaderboard_WinStreak".Localize();
        break;

      default:
        headerTitle = "Leaderboard_Score".Localize();
        break;
    }

    return headerTitle;
  }

  /// <summary>
  /// Returns false in every case, so each redraw disables the additional-value header.
  /// </summary>
  private bool ShouldShowAdditionalValue() {
    return false;
  }

  private void HandleAllStatsDownloaded() {
    this.ShowStatPage(INITIAL_PAGE);
  }

  private void RefreshNavigation() {
    // Row views can be replaced on each redraw, so the player rows' navigation links are rebuilt
    // before the page group is refreshed.
    this.playersNavGroup.ResetNavChildren(recursively: false);
    this.statsLeaderboardPageNavGroup.RefreshNavigation();
  }

  private void RefreshPaginationButtons() {
    if (InputManager.Inst.currentInputModeUsesNavigation) {
      Selectable first = this.paginationControls.GetButtons().Where(b => b != null).FirstOrDefault();
      Selectable last = this.paginationControls.GetButtons().Where(b => b != null).LastOrDefault();
      IGameUIComponent cur = InputManager.Inst.GetSelectedGameUIComponent();
      // If the selected item is the first or last pagination button and can no longer be selected,
      // selection moves to the navigation target below the player rows. When there is none, it
      // moves to the sort options' default.
      if (cur == first || cur == last) {
        if (!cur.CanBeSelected()) {
          IGameUIComponent target = (this.playersNavGroup.GetNavigationTarget(NavigationGroup.Direction.Down) as IGameUIComponent) ?? this.GetDefaultGameUISelectable();
          if (target != null && target.CanBeSelected()) {
            InputManager.Inst.SelectGameUIComponent(target);
          }
        }
      }
    }
  }
}
