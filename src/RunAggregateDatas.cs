/*
 * One page of runs: the serialized raw JSON strings with the total page count and current page
 * index. It also holds an unserialized array of parsed RunAggregateData that stays null until
 * SetRuns supplies it.
 */
using System;
using UnityEngine;
using LansaLix;

[Serializable]
public sealed class RunAggregateDatas {
    [SerializeField]
    private string[] gameRuns;

    [SerializeField]
    private int pageCount;

    [SerializeField]
    private int currentPage;

    /// <summary>
    /// Not serialized, so GetRuns returns null until SetRuns is called.
    /// </summary>
    private RunAggregateData[] runAggregateRuns;

    public string[] GetRunsAsStrings() {
        return gameRuns;
    }

    public RunAggregateData[] GetRuns() {
        return runAggregateRuns;
    }

    public int GetTotalPageCount() {
        return pageCount;
    }

    public int GetCurrentPage() {
        return currentPage;
    }

    public RunAggregateDatas(string[] gameRuns, int pageCount, int currentPage) {
        this.gameRuns = gameRuns;
        this.pageCount = pageCount;
        this.currentPage = currentPage;
    }

    public void SetRuns(RunAggregateData[] runAggregateRuns) {
        this.runAggregateRuns = runAggregateRuns;
    }
}
