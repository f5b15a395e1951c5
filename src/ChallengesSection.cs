/*
 * Shows the challenge rows for one category, together with a spinner and an empty-list label. The
 * rows are linked for explicit up/down navigation, and a pressed row's challenge goes to
 * OnChallengeEntrySelected. SetChallenges filters a full array by category and rebuilds the rows.
 * Set, the IDataView path, rebuilds them from a Data object capped at numRows. ApplyScreenInput
 * works on the entries list that those two methods fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class ChallengesSection : MonoBehaviour, IDataView<ChallengesSection.Data, SaveManager> {
    public sealed class Data {
        public List<ChallengeData> challenges = new();
    }

    [SerializeField] private LayoutGroup layout;
    [SerializeField, Range(0, 20)] private int numRows = 10;
    [SerializeField] private Spinner spinner;
    [SerializeField] private TextMeshProUGUI noChallengeLabel;
    [SerializeField, LocalizedTextKey] private string noChallengeLocKey = string.Empty;

    public Action<ChallengeData> OnChallengeEntrySelected;

    private List<ChallengeEntryUI> challengeEntries = new();
    private SaveManager saveManager;
    private ScreenManager screenManager;

    /// <summary>
    /// Returns the first row's button as the default selection, or null when no entry is returned.
    /// </summary>
    public IGameUIComponent GetDefaultGameUISelectable() {
        IGameUIComponent defaultComponent = null;
        var validChallengeEntry = challengeEntries.GetValueOrDefault(0);
        if (validChallengeEntry != null) {
            defaultComponent = validChallengeEntry.Button;
        }
        return defaultComponent;
    }

    public void SetChallenges(ChallengeData.Category targetCategory, ChallengeData[] challengeDatas, SaveManager setSaveManager, ScreenManager setScreenManager) {
        saveManager = setSaveManager;
        screenManager = setScreenManager;
        // Old rows are removed and the spinner is shown before the guards below, so an early
        // return leaves an empty list.
        spinner.Toggle(true);
        TextMeshProHelper.SetTextSafe(noChallengeLabel, noChallengeLocKey.Localize());
        noChallengeLabel.gameObject.SetActive(false);
        GameObjectUtil.ClearViewList<ChallengeEntryUI>(layout);
        challengeEntries.Clear();
        if (screenManager == null || saveManager == null) {
            return;
        }
        if (!screenManager.GetScreenActive(ScreenName.ChallengeOverview)) {
            // screen is no longer active
            return;
        }
        
        // The empty label appears only for an empty input array. Categories are matched by parsing
        // the string case-insensitively, so "featured" matches Featured, and strings that don't
        // parse are dropped.
        if (challengeDatas.Length >= 1) {
            var filteredChallenges = challengeDatas.Where(c =>
                    Enum.TryParse(c.GetCategory(), true, out ChallengeData.Category categoryEnum)
                    && categoryEnum == targetCategory)
                .ToList();
            challengeEntries = GameObjectUtil.PopulateViewList<ChallengeData, ChallengeEntryUI, SaveManager>(layout, filteredChallenges, saveManager);
            UpdateNavigationForEntries();
        } else {
            noChallengeLabel.gameObject.SetActive(true);
        }
        screenManager.SelectDefaultGameObject(false);
        spinner.Toggle(false);
    }

    // this an IDataView, called automatically when cell is created/updated
    public void Set(Data data, SaveManager saveManager, int index) {
        gameObject.SetActive(true);

        // Only the first numRows challenges are shown; with the default of 10 and 14 challenges
        // given, 4 are dropped.
        var challengeDatas = data.challenges.Take(numRows);

        challengeEntries = GameObjectUtil.PopulateViewList<ChallengeData, ChallengeEntryUI, SaveManager>(
            layout,
            challengeDatas.ToList(),
            saveManager);
        UpdateNavigationForEntries();
    }

    public void Clear() {
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Each row points up to the previous row and down to the next. The first row has no up link
    /// and the last no down link; with 3 rows, the middle one links to rows 0 and 2.
    /// </summary>
    private void UpdateNavigationForEntries() {
        for (int i = 0; i < challengeEntries.Count; i++) {
            var current = challengeEntries[i];
            var trigger = i - 1 >= 0 ? challengeEntries[i - 1] : null;
            var destination = i + 1 < challengeEntries.Count ? challengeEntries[i + 1] : null;
            current.Button.SetNavigation(new UnityEngine.UI.Navigation {
                selectOnUp = trigger != null ? trigger.Button : null,
                selectOnDown = destination != null ? destination.Button : null,
                mode = UnityEngine.UI.Navigation.Mode.Explicit });
        }
    }

    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI,
        InputManager.Controls triggeredMappingID) {
        // Rows without data are skipped. The first row whose button takes the input fires the
        // callback and consumes the input.
        foreach (var challengeEntry in challengeEntries) {
            if (challengeEntry.ChallengeData == null) {
                continue;
            }
            if (challengeEntry.Button.TryTrigger(mapping, triggeredUI, triggeredMappingID)) {
                OnChallengeEntrySelected?.Invoke(challengeEntry.ChallengeData);
                return true;
            }
        }
        return false;
    }
}
