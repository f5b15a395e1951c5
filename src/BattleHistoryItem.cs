/*
 * Fills one row of a battle history list from a completed battle record, or hides it. Set looks up
 * the scenario through the run's distance data and writes the battle name. It fills a layout with
 * the enemy relics plus any trial sin, passes the record to the score view, and turns the dividers
 * on. SetLine and Clear adjust the row afterwards.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class BattleHistoryItem : MonoBehaviour, IDataView<CompletedBattleRecord, RunData>, IDataViewBase
{
    public enum Order
    {
        First,
        Middle,
        Last
    }

    [SerializeField]
    private AllGameData allGameData;

    [SerializeField]
    private TMP_Text battleNameLabel;

    [SerializeField]
    private List<GameObject> lineDividers;

    [SerializeField]
    private LayoutGroup battleSinLayout;

    [SerializeField]
    private BattleScoreUI scoreEventUI;

    private CompletedBattleRecord battleRecord;

    public BattleScoreUI ScoreEventUI => scoreEventUI;

    /// <summary>
    /// A null record leaves the row active with an empty name and hidden relics, and the score view
    /// gets null. A record whose scenario can't be found hides the row instead and skips the score
    /// view and the dividers.
    /// </summary>
    public void Set(CompletedBattleRecord data, RunData runData, int index)
    {
        base.gameObject.SetActive(value: true);
        battleRecord = data;
        if (data == null)
        {
            TextMeshProHelper.SetTextSafe(battleNameLabel, "");
            battleSinLayout.gameObject.SetActive(value: false);
        }
        else
        {
            ScenarioData scenarioData = runData.GetDistanceData(data.battleIndex)?.GetScenarioData(data.scenarioIndex);
            if (scenarioData == null)
            {
                data = null;
                Clear();
                return;
            }
            TextMeshProHelper.SetTextSafe(battleNameLabel, scenarioData.GetBattleName());
            // A new list is built so that adding the trial sin changes only this list and not the
            // scenario's own collection.
            List<RelicData> list = new List<RelicData>(scenarioData.GetEnemyRelicData(data.WasTitanTrialEnabled()));
            if (data.WasTrialEnabled())
            {
                TrialData trialData = allGameData.FindTrialData(data.trialID);
                if (trialData?.Sin != null)
                {
                    list.Add(trialData.Sin);
                }
            }
            battleSinLayout.gameObject.SetActive(value: true);
            battleSinLayout.PopulateViewList<RelicData, RelicIconUI>(list);
        }
        scoreEventUI.Set(data, runData);
        // Both First and Middle show the dividers, so index 0 gets them too. Only
        // SetLine(Order.Last) hides them, and it has to come after Set, because a later Set shows
        // them again.
        SetLine((index == 0) ? Order.First : Order.Middle);
    }

    public void SetLine(Order order)
    {
        if (order == Order.Last)
        {
            foreach (GameObject lineDivider in lineDividers)
            {
                lineDivider.SetActive(value: false);
            }
            return;
        }
        foreach (GameObject lineDivider in lineDividers)
        {
            lineDivider.SetActive(value: true);
        }
    }

    public void Clear()
    {
        base.gameObject.SetActive(value: false);
    }
}
