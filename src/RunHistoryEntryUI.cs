/*
 * Draws one row of the run history list from a saved run: save date, both clans, difficulty or
 * covenant with distance, score, victory and clean-run marks, a run-type label and a star color.
 * The list owner passes an InitData per row, keeps the rows, and asks each row whether its info or
 * star button took an input. The row remembers its run so the owner can read it back through
 * GetRunData. A row whose run or clans can't be resolved hides itself and forgets its run.
 */
using DG.Tweening;
using LansaLix;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class RunHistoryEntryUI : MonoBehaviour, IDataView<RunHistoryEntryUI.InitData>, IDataViewBase
{
    [SerializeField]
    private AllGameData allGameData;
    [SerializeField]
    private ColorSwapper overlay;
    [SerializeField]
    private TextMeshProUGUI dateLabel;
    [SerializeField]
    private TextMeshProUGUI runTypeLabel;
    [SerializeField]
    private ClassIconUI mainClanUI;
    [SerializeField]
    private ClassIconUI subClanUI;
    [SerializeField]
    private ChallengeCovenantUI covenantUI;
    [SerializeField]
    private RunDistanceDisplay distanceUI;
    [SerializeField]
    private DifficultyTierUI difficultyTierUI;
    [SerializeField]
    private TextMeshProUGUI scoreLabel;
    [SerializeField]
    private Image victoryIcon;
    [SerializeField]
    private Image cleanRunIcon;
    [SerializeField]
    private GameUISelectableButton infoButton;
    [SerializeField]
    private GameUISelectableButton starButton;
    [SerializeField]
    private ColorSwapper starColorSwapper;

    /// <summary>
    /// Localized labels for the run-type column; the class key is the fallback for run types
    /// without their own case.
    /// </summary>
    [Space]
    [SerializeField]
    [LocalizedTextKey]
    private string rowRunTypeClassKey;
    [SerializeField]
    [LocalizedTextKey]
    private string rowRunTypeCustomKey;
    [SerializeField]
    [LocalizedTextKey]
    private string rowRunTypeDailyKey;
    [SerializeField]
    [LocalizedTextKey]
    private string rowRunTypeSpChallengeKey;
    [SerializeField]
    [LocalizedTextKey]
    private string rowRunTypeEndlessKey;
    [SerializeField]
    [LocalizedTextKey]
    private string rowRunTypeSoulSaviorKey;

    /// <summary>
    /// Null while the row is cleared, so callers check it before opening a summary or toggling a
    /// star.
    /// </summary>
    private RunAggregateData runData;

    public RunAggregateData GetRunData()
    {
        return runData;
    }

    public GameUISelectableButton Button
    {
        get
        {
            return infoButton;
        }
    }

    public void Clear()
    {
        gameObject.SetActive(false);
        runData = null;
    }

    public void Set(InitData initData, int index)
    {
        // Lookups use an empty ID when there is no run; the check below then clears the row if the
        // run or either clan is missing.
        ClassData mainClass = allGameData.FindClassData(initData.data != null ? initData.data.GetMainClassID() : string.Empty);
        ClassData subClass = allGameData.FindClassData(initData.data != null ? initData.data.GetSubClassID() : string.Empty);
        if (initData.data == null || mainClass == null || subClass == null)
        {
            Clear();
            return;
        }

        gameObject.SetActive(true);
        runData = initData.data;

        // Alternates the overlay color by row: indexes 0, 2, 4 get color 0 and 1, 3, 5 get color
        // 1.
        overlay.SetColor(index % 2);

        DateTime creationDateTime = LocalizationUtil.GetDateTimeFromCultureCalendar(initData.data.GetSaveDate()).ToLocalTime();
        // Colons are escaped so .NET writes a literal ':' rather than the culture's time
        // separator.
        TextMeshProHelper.SetTextSafe(dateLabel, creationDateTime.ToString("yyyy-MM-dd HH\\:mm\\:ss"));

        mainClanUI.SetWithoutLevel(mainClass);
        subClanUI.SetWithoutLevel(subClass);

        // Region runs show a difficulty tier alone; other runs show covenant level plus distance.
        if (initData.data.GetRunTypeEnum() == RunType.RegionRun)
        {
            difficultyTierUI.SetLevel(initData.data.GetStartingConditions().GetRegionRunDifficultyTier());
            difficultyTierUI.gameObject.SetActive(true);
            covenantUI.gameObject.SetActive(false);
            distanceUI.gameObject.SetActive(false);
        }
        else
        {
            int ascensionLevel = initData.data.GetAscensionLevel();
            covenantUI.gameObject.SetActive(true);
            covenantUI.SetLevel(ascensionLevel, initData.data.GetStartingConditions().GetEnabledDlcs());
            difficultyTierUI.gameObject.SetActive(false);
            distanceUI.gameObject.SetActive(true);
            // Distance is one past the battles won, e.g. 3 wins passes 4.
            int scenarioIndex = initData.data.GetNumBattlesWon() + 1;
            distanceUI.Set(scenarioIndex, false);
        }
        TextMeshProHelper.SetTextSafe(scoreLabel, LocalizationUtil.FormatNumber(initData.data.GetScore()));
        victoryIcon.gameObject.SetActive(initData.data.GetVictory());

        cleanRunIcon.gameObject.SetActive(initData.data.IsClean());

        string runTypeText = "";
        // Endless takes precedence over the run type, so an endless daily or share run still reads
        // as endless.
        if (initData.data.IsEndless())
        {
            runTypeText = rowRunTypeEndlessKey.Localize();
        }
        else
        {
            switch (initData.data.GetRunTypeEnum())
            {
                case RunType.Share:
                    {
                        // Share runs show their raw share code rather than a localized label.
                        runTypeText = initData.data.GetInitiatorData().ShareCode;
                        break;
                    }
                case RunType.Daily:
                    {
                        runTypeText = rowRunTypeDailyKey.Localize();
                        break;
                    }
                case RunType.Custom:
                    {
                        runTypeText = rowRunTypeCustomKey.Localize();
                        break;
                    }
                case RunType.MalickaChallenge:
                    {
                        runTypeText = rowRunTypeSpChallengeKey.Localize();
                        break;
                    }
                case RunType.RegionRun:
                    {
                        runTypeText = rowRunTypeSoulSaviorKey.Localize();
                        break;
                    }
                default:
                    {
                        runTypeText = rowRunTypeClassKey.Localize();
                        break;
                    }
            }
        }
        TextMeshProHelper.SetTextSafe(runTypeLabel, runTypeText);

        starColorSwapper.SetAlternativeColor(initData.isStarred);
    }

    /// <summary>
    /// True when this input activated the row's info button, which the owning list answers by
    /// opening the run summary.
    /// </summary>
    public bool WasRunSummaryButtonTriggered(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        return infoButton.TryTrigger(mapping, triggeredUI, triggeredMappingID);
    }

    public bool WasStarButtonTriggered(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        // Special case handler if using keyboard/gamepad navigation should autotrigger the star button if we're focused on the info button when triggering it
        if (InputManager.Inst.currentInputModeUsesNavigation &&
             infoButton.IsGameUIComponent(InputManager.Inst.GetSelectedGameUIComponent()))
        {
            // Here only the context action counts as a star press; the star button itself is not
            // asked.
            return triggeredMappingID == InputManager.Controls.ContextAction;
        }

        return starButton.TryTrigger(mapping, triggeredUI, triggeredMappingID);
    }

    /// <summary>
    /// Recolors the star only, letting the owner flip a star without rebuilding the row.
    /// </summary>
    public void SetStarred(bool starred)
    {
        starColorSwapper.SetAlternativeColor(starred);
    }

    /// <summary>
    /// Per-row input: the run and whether it was starred when the page was built.
    /// </summary>
    public struct InitData
    {
        public RunAggregateData data;
        public bool isStarred;

        public InitData(RunAggregateData setData, bool setIsStarred)
        {
            data = setData;
            isStarred = setIsStarred;
        }
    }
}
