/*
 * Declares local run-history storage: async user setup or a no-user state, adding runs with a bool
 * result, paged and sorted listing, full lookup by run id, backup and per-run starring.
 */
using System.Threading.Tasks;

public interface IRunHistoryData
{
    bool HasData();
    Task InitUserAsync();
    void SetToNoUser();
    bool AddRun(RunAggregateData run);
    RunAggregateDatas GetGameRunsLocal(int page, int numPerPage, HadesNetworkCaller.SortFieldName sortFieldName, HadesNetworkCaller.SortDirection sortDirection);
    RunAggregateData GetFullRunLocal(string runId);
    void Backup();
    bool IsStarred(string runId);
    void SetStarred(string runId, bool starred);
}
