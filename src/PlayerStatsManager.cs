/*
 * Downloads and caches stats for the current player's friends, and picks one comparison to
 * highlight after a run. RefreshFriendStats clears the caches and starts the DownloadFriendStats
 * coroutine. That coroutine waits for the platform, asks it for friend IDs, narrows them to
 * players the server has stats for, requests their avatars, then fetches stats page by page into
 * _friendStatsById. Avatars and stat pages arrive through callbacks in either order, and
 * HandleAvatarFound and GetPlayerStats meet through _avatarLookup so each avatar lands on its
 * player. Initialize must run before any other call, because the methods read the SaveManager or
 * platform services it stores.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using LansaLix.Logging;
using LansaLix.Networking;
using UnityEngine;
using UnityEngine.Networking;

public class PlayerStatsManager
{
    private LansaLix.IPlatformServices _platformServices = default;
    public LansaLix.Signal AllStatsDownloadedSignal { get; } = new ();
    public Signal<PlayerStats> AvatarDownloaded { get; } = new ();

    /// <summary>
    /// Number of IDs sent per stats request, so a list of 60 filtered IDs goes out as requests of
    /// 25, 25 and 10.
    /// </summary>
    private int _pageSize = 25;
    private string[] _friendIds;
    /// <summary>
    /// Page counter for the download loop; RefreshFriendStats resets it to 0 and the loop advances
    /// it once per page.
    /// </summary>
    private int _takeIndex;
    /// <summary>
    /// Set by the GetPlayerStats success callback; the download loop waits on it after each
    /// request.
    /// </summary>
    private bool pageDownloaded;
    private SaveManager _saveManager;
    public bool AllStatsDownloaded { get; private set; }
    public bool ErrorRetrievingStats { get; private set; }
    
    public string ErrorLocalizationKey { get; private set; }
    /// <summary>
    /// Friend IDs the server reported as having stats; the download loop runs until
    /// _friendStatsById holds this many entries.
    /// </summary>
    private List<string> _filteredPlayerList = new List<string>();
    private Dictionary<string, PlayerStats> _friendStatsById = new Dictionary<string, PlayerStats>();
    /// <summary>
    /// Avatars that arrived before their player's stats, held until GetPlayerStats stores that
    /// player.
    /// </summary>
    private Dictionary<string, Texture2D> _avatarLookup = new Dictionary<string, Texture2D>();
    
    public Texture2D cachedPlayerAvatar { get; private set; }

    public void Initialize(SaveManager saveManager, LansaLix.IPlatformServices platformServices)
    {
        _saveManager = saveManager;
        _platformServices = platformServices;

        // Removing before adding keeps a repeated Initialize from registering the handler twice.
        _platformServices.AvatarImageFound -= HandleAvatarFound;
        _platformServices.AvatarImageFound += HandleAvatarFound;
    }

    /// <summary>
    /// Without a focus the stats come back in dictionary order with their Rank untouched.
    /// </summary>
    public List<PlayerStats> GetFriendsPlayerStats(PlayerStatFocus playerStatFocus = null)
    {
        IEnumerable<PlayerStats> playerStatsEnumerable = _friendStatsById.Values;
        
        string playerId = _saveManager.GetPlatformUserId();
        
        if (playerStatFocus != null)
        {
            // Highest focus value comes first; on ties the current player sorts ahead, because
            // false orders before true in ThenBy.
            playerStatsEnumerable = playerStatsEnumerable
                .OrderByDescending((s) => s.GetPlayerStatFocusValue(playerStatFocus))
                .ThenBy(s => s.PlayerId != playerId);

            // Ranks are written onto the cached PlayerStats objects and start at 1. For example,
            // values 300, 200 and 200, where the current player is in the tie, give ranks 1, 2 and
            // 3 with the current player taking 2.
            var rank = 1;
            playerStatsEnumerable.ToList().ForEach(s => s.Rank = rank++);
        }
        
        return playerStatsEnumerable.ToList();
    }

    public void RefreshFriendStats(bool shouldBypassNetworkOfflineIndicator = false)
    {
        // Every cache is cleared before the coroutine starts, so readers see an empty list and
        // AllStatsDownloaded false until the new download finishes.
        AllStatsDownloaded = false;
        _takeIndex = 0;
        _filteredPlayerList.Clear();
        _friendStatsById.Clear();
        _avatarLookup.Clear();

        // The coroutine runs on the SaveManager because this plain class cannot start one itself.
        _saveManager.StartCoroutine(DownloadFriendStats(true, shouldBypassNetworkOfflineIndicator));
    }

    public bool TryGetStatHighlight(RunAggregateData currentRunData, List<IStatComparisonResult> localStatComparisons,
        out IStatComparisonResult statComparisonResult)
    {
        statComparisonResult = null;
        
        MetagameSaveData.LastStatHighlight lastStatHighlight = _saveManager.GetLastStatHighlight();
        // The previous highlight decides which source is tried first, so consecutive runs tend to
        // alternate between friend and local comparisons; with nothing saved both values are None
        // and friends are tried first.
        StatComparisonType lastType = lastStatHighlight?.comparisonType ?? StatComparisonType.None;
        StatResultType lastFriendResult = lastStatHighlight?.friendResultType ?? StatResultType.None;

        // Compare against friends
        if (lastType == StatComparisonType.Local || lastType == StatComparisonType.None)
        {
            List<IStatComparisonResult> friendStats = GetFriendStatComparisons(currentRunData);

            // After a friend comparison the player won, this looks for a close loss instead: a
            // Worse result within 0.1 variation, taking the smallest gap. For example, 90 against
            // a friend's 100 gives 0.1 and qualifies.
            if (lastFriendResult == StatResultType.Better)
            {
                IEnumerable<IStatComparisonResult> filteredFriendStats = friendStats.Where((s) =>
                    s.GetResultType() == StatResultType.Worse && s.GetVariationPercent() <= 0.1);
                if (filteredFriendStats.Count() > 0)
                {
                    statComparisonResult = filteredFriendStats.OrderBy(s => s.GetVariationPercent()).First();
                }
            }

            // Otherwise, or when no close loss exists, a random friend comparison the player won
            // is picked.
            if (lastFriendResult == StatResultType.Worse || lastFriendResult == StatResultType.None ||
                statComparisonResult == null)
            {
                IEnumerable<IStatComparisonResult> filteredFriendStats =
                    friendStats.Where((s) => s.GetResultType() == StatResultType.Better);
                if (filteredFriendStats.Count() > 0)
                {
                    statComparisonResult = filteredFriendStats.RandomElement(RngId.NonDeterministic);
                }
            }
        }
        
        // Compare against local history
        if (lastType == StatComparisonType.Friend || statComparisonResult == null)
        {
            // Local history is used when the last highlight was a friend one or the friend pass
            // found nothing; this pass also requires a positive previous value.
            IEnumerable<IStatComparisonResult> filteredLocalStats =
                        localStatComparisons.Where((s) => s.GetResultType() == StatResultType.Better && s.GetCompareValue() > 0);
            if (filteredLocalStats.Count() > 0)
            {
                statComparisonResult = filteredLocalStats.RandomElement(RngId.NonDeterministic);
            }
        }
        
        // Any better local comparison
        if (statComparisonResult == null)
        {
            // The last fallback drops the positive-value requirement, so a Better result against a
            // zero or negative previous value can still be picked.
            IEnumerable<IStatComparisonResult> filteredLocalStats =
                localStatComparisons.Where((s) => s.GetResultType() == StatResultType.Better);
            if (filteredLocalStats.Count() > 0)
            {
                statComparisonResult = filteredLocalStats.RandomElement(RngId.NonDeterministic);
            }
        }
            
        if (statComparisonResult != null)
        {
            Log.Info(LogGroups.Stats, $"Stat highlight - Comparison type:{statComparisonResult.GetComparisonType()}, " +
                                      $"Result type: {statComparisonResult.GetResultType()}, Current value: {statComparisonResult.GetCurrentValue()}, " +
                                      $"Compare value: {statComparisonResult.GetCompareValue()}, Variation percent: {statComparisonResult.GetVariationPercent()}");
            var lastStatHighlighUpdate = new MetagameSaveData.LastStatHighlight
            {
                comparisonType = statComparisonResult.GetComparisonType(),
            };
            
            // Only friend highlights record their result type, which the next call reads to choose
            // between a close loss and a win; a local highlight leaves it unset.
            if(statComparisonResult.GetComparisonType() == StatComparisonType.Friend)
            {
                lastStatHighlighUpdate.friendResultType = statComparisonResult.GetResultType();
            }
            
            _saveManager.SetLastStatHighlight(lastStatHighlighUpdate);
        }

        return statComparisonResult != null;
    }

    public void RefreshCurrentPlayerStats(RunAggregateData currentRun)
    {
        // Only the cached entry for the run's own user and main class is updated, so
        // GetFriendsPlayerStats reflects the run without a new download; a player not yet
        // downloaded is left alone.
        if (_friendStatsById.ContainsKey(currentRun.GetPlatformUserId()))
        {
            var currentPlayer = _friendStatsById[currentRun.GetPlatformUserId()];
            var playerClassStats = currentPlayer?.ClassStats?.SingleOrDefault(c => c.classId == currentRun.GetMainClassID());
            playerClassStats?.UpdateFromCurrentRun(currentRun);
        }
    }
    
    IEnumerator DownloadFriendStats(bool wasExplicitUserAction, bool shouldBypassNetworkOfflineIndicator)
    {
        ErrorLocalizationKey = string.Empty;
        // Waits for the platform and for any pending authorization token, but stops waiting once
        // the network is offline or requests are disallowed, so that case reaches the error check
        // below instead of waiting on the token.
        yield return new WaitUntil(() => _platformServices.PlatformIsInitialized()
            && (!TitanAuthorization.IsAuthorizationTokenPending || HadesNetworkCaller.IsNetworkOffline() || !AppManager.PlatformServices.IsOkToMakeNetworkRequests()));

        // && binds tighter than ||, so the bypass flag only suppresses the offline check; a
        // refusal from IsOkToMakeNetworkRequests sets the error either way.
        ErrorRetrievingStats = !shouldBypassNetworkOfflineIndicator && HadesNetworkCaller.IsNetworkOffline() || !AppManager.PlatformServices.IsOkToMakeNetworkRequests();
        if (ErrorRetrievingStats)
        {
            ErrorLocalizationKey = "Message_Network_ConnectionCheck";
            AllStatsDownloadedSignal.Dispatch();
            yield break;
        }
        
        var getFriendsTask = AppManager.PlatformServices.GetFriendPlatformIDs(true);
        // The task is polled each frame by WaitUntil rather than awaited, keeping the coroutine on
        // Unity's frame loop.
        yield return new WaitUntil(() => getFriendsTask.IsCompleted);
        _friendIds = getFriendsTask.Result;

        // With no friend IDs the download ends here, with AllStatsDownloaded set and no server
        // request made.
        if (_friendIds == null || _friendIds.Length == 0)
        {
            Log.Warning(LogGroups.Stats, "Friends list is empty - this should always include at least the current player");
            AllStatsDownloaded = true;
            yield break;
        }

        Log.Info(LogGroups.Stats, "Filtering friend list to those with submitted runs");
        var filteredListRetrieved = false;
        // Asks the server which friend IDs have stats. The success callback fills
        // _filteredPlayerList and the failure callback sets ErrorRetrievingStats; either one
        // releases the wait below.
        HadesNetworkCaller.GetPlayersWithStats(_friendIds,
            (filteredPlayers) =>
            {
                Log.Info(LogGroups.Stats, "Found friends with submitted runs: " + (filteredPlayers?.FriendIds?.Count().ToString() ?? "0"));
                if (filteredPlayers?.FriendIds != null)
                {
                    _filteredPlayerList.AddRange(filteredPlayers.FriendIds);
                }
                filteredListRetrieved = true;
            },
            (error) =>
            {
                Log.Warning(LogGroups.Stats, "Failed getting players with runs: " + error.response);
                ErrorLocalizationKey = error.GetResponseLocalizationKey();
                ErrorRetrievingStats = true;
            }, wasExplicitUserAction);

        yield return new WaitUntil(() => filteredListRetrieved || ErrorRetrievingStats);
        
        Log.Info(LogGroups.Stats, $"Begin retrieving player stats - page size: {_pageSize}");
        //Only use filtered friend list
        var _filteredFriendIds = _filteredPlayerList.ToArray();

        // Avatars for all filtered IDs are requested once, up front; they come back through
        // HandleAvatarFound while the stat pages are still loading.
        GetAvatarImages(_filteredFriendIds);

        // Each pass sends one page and waits for its callback. With 60 IDs and a page size of 25
        // the skips are 0, 25 and 50; a fourth pass gets an empty page and breaks, which ends the
        // loop when fewer stats come back than IDs were sent.
        while (_filteredPlayerList.Count != _friendStatsById.Count)
        {
            pageDownloaded = false;
            //build page
            var playerPage = _filteredPlayerList.Skip(_takeIndex++ * _pageSize).Take(_pageSize).ToArray();

            // Get stats for players
            if (playerPage.Length > 0)
            {
                GetPlayerStats(playerPage, wasExplicitUserAction);
                yield return new WaitUntil(() => pageDownloaded || ErrorRetrievingStats);
            }
            else
            {
                break;
            }
        }

        // The signal is dispatched whether or not an error occurred; listeners tell the cases
        // apart through AllStatsDownloaded and ErrorRetrievingStats.
        if (!ErrorRetrievingStats)
        {
            Log.Info(LogGroups.Stats, $"All stats set as downloaded");
            AllStatsDownloaded = true;
        }

        AllStatsDownloadedSignal.Dispatch();
    }

    void GetPlayerStats(string[] friendIds, bool wasExplicitUserAction)
    {
        Log.Info(LogGroups.Stats, $"Getting player stats - friend count: {friendIds?.Length ?? 0}");
        HadesNetworkCaller.GetPlayerStats(friendIds, (playerStatsArray) => 
        {
            // Stats are keyed by PlayerId, so a player returned twice keeps the later entry.
            foreach (PlayerStats playerStat in playerStatsArray.GetPlayerStats())
            {
                Log.Info(LogGroups.Stats, "Retrieved player stats for: " + playerStat.PlayerId);
                playerStat.SetFriendlyName(_platformServices?.GetDisplayNameFromFriendPlatformID(playerStat.PlayerId));
                _friendStatsById[playerStat.PlayerId] = playerStat;
                
                // HandleAvatarFound cached any avatar that arrived before these stats; applying it
                // here attaches the texture and dispatches AvatarDownloaded.
                if (_avatarLookup.ContainsKey(playerStat.PlayerId))
                {
                    HandleAvatarFound(playerStat.PlayerId, _avatarLookup[playerStat.PlayerId]);
                }
            }
            
            pageDownloaded = true;
        }, (error) =>
        {
            ErrorLocalizationKey = error.GetResponseLocalizationKey();
            ErrorRetrievingStats = true;
        }, wasExplicitUserAction: wasExplicitUserAction);
    }

    void GetAvatarImages(string[] playerIds)
    {
        _platformServices?.RequestAvatarImageForUsers(playerIds, PlatformAvatarImageSize.Large);
    }

    void HandleAvatarFound(string playerId, Texture2D avatarImage)
    {
        // Avatars can arrive before their stats page, so unknown IDs are cached for GetPlayerStats
        // to apply later.
        if (!_friendStatsById.ContainsKey(playerId))
        {
            Log.Info(LogGroups.Stats, "Avatar found but playerID " + playerId + " does not exist in our list - caching");
            _avatarLookup[playerId] = avatarImage;
            return;
        }

        Log.Debug(LogGroups.Stats, "Avatar found - setting " + playerId + " avatar texture");
        var playerStats = _friendStatsById[playerId];
        playerStats.AvatarTexture = avatarImage;
        AvatarDownloaded.Dispatch(playerStats);
        
        // RefreshFriendStats does not clear cachedPlayerAvatar, so the current player's avatar
        // stays available after the stats caches are cleared.
        if (playerId == _saveManager.GetPlatformUserId())
        {
            cachedPlayerAvatar = avatarImage;
        }
    }

    /// <summary>
    /// Builds friend comparisons for the run by comparing each friend's stats against the current
    /// player's own downloaded stats. It returns an empty list when the cache is empty or lacks the
    /// current player, and it skips the entry whose ID matches the run's user.
    /// </summary>
    List<IStatComparisonResult> GetFriendStatComparisons(RunAggregateData currentRunData)
    {
        List<IStatComparisonResult> playerStatResults = new List<IStatComparisonResult>();
        
        if (_friendStatsById != null && _friendStatsById.Count > 0)
        {
            var playerStats = _friendStatsById.GetValueOrDefault(_saveManager.GetPlatformUserId());
            if (playerStats != null)
            {
                foreach (var playerStatsResult in _friendStatsById.Values)
                {
                    //don't compare against self
                    if (playerStatsResult.PlayerId != currentRunData.GetPlatformUserId())
                    {
                        playerStatResults.AddRange(playerStatsResult.GetPlayerStatComparisons(playerStats, currentRunData));
                    }
                }
            }
        }
        
        return playerStatResults;
    }
}
