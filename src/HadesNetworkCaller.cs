/*
 * Wraps the game's backend endpoints in static methods. Each method builds a
 * NetworkCaller.NetworkRequest with the endpoint, the API version, any body and optional cache
 * settings, then sends it with NetworkCaller.Get or Post. Success callbacks parse the JSON reply
 * with Unity's JsonUtility before calling the caller's handler. Replies that carry challenge data
 * also re-estimate ClockSkewSeconds from the server time. Replies that carry player names pass
 * through a display-name step when the platform supports it: current platform names replace stored
 * ones, and any name the platform reports as invalid is swapped for a substitute.
 */
using LansaLix;
using LansaLix.Analytics;
using LansaLix.Networking;
using System;
using System.Collections.Generic;
using System.Linq;
using SLog = LansaLix.Logging.Log;

public static class HadesNetworkCaller
{
    /// <summary>
    /// Seconds the local clock runs ahead of the server; a negative value means it runs behind. It
    /// starts at 0 and is only rewritten by UpdateClockSkew, which runs after challenge replies
    /// from GetDailyChallenge, GetChallenge and SaveShareCodeData. GetUtcNowWithSkew subtracts it.
    /// </summary>
    public static long ClockSkewSeconds { get; private set; }

    /// <summary>
    /// Selects the cacheId and the ttl and count entries for a request; every member needs an entry
    /// in both dictionaries below.
    /// </summary>
    public enum CachePolicyKey
    {
        GameRuns = 0,
        Challenges = 1,
        ChallengeShare = 2,
        DailyChallenge = 3,
        Leaderboard = 4,
    }

    public enum SortDirection
    {
        Asc = 0,
        Desc = 1,
    }

    public enum SortFieldName
    {
        SaveDate = 0,
        Score = 1,
    }

    /// <summary>
    /// Ttl handed to NetworkCaller per cache key. The indexer lookups in the request methods throw
    /// KeyNotFoundException for any CachePolicyKey member missing here.
    /// </summary>
    private static Dictionary<CachePolicyKey, int> cachePolicyTtl = new Dictionary<CachePolicyKey, int>
    {
        [CachePolicyKey.GameRuns] = int.MaxValue,
        [CachePolicyKey.Challenges] = 300,
        [CachePolicyKey.ChallengeShare] = int.MaxValue,
        [CachePolicyKey.DailyChallenge] = 60,
        [CachePolicyKey.Leaderboard] = 60,
    };

    /// <summary>
    /// Count handed to NetworkCaller per cache key, read alongside the ttl table; it also needs an
    /// entry for every key.
    /// </summary>
    private static Dictionary<CachePolicyKey, int> cachePolicyCount = new Dictionary<CachePolicyKey, int>
    {
        [CachePolicyKey.GameRuns] = 100,
        [CachePolicyKey.Challenges] = 1,
        [CachePolicyKey.ChallengeShare] = 20,
        [CachePolicyKey.DailyChallenge] = 2,
        [CachePolicyKey.Leaderboard] = 20,
    };

    /// <summary>
    /// Only forwards NetworkCaller's offline flag; this class keeps no offline state of its own.
    /// </summary>
    public static bool IsNetworkOffline() { return NetworkCaller.NetworkOffline; }

    /// <summary>
    /// Shape of the access/authenticate reply. GetAuthorizationToken reads the token, the optional
    /// analytics settings and the error-collection flag from it.
    /// </summary>
    private sealed class AuthorizationResponseWrapper
    {
        public AnalyticsConfiguration analyticsConfiguration;

        public string token = "";

        /// <summary>
        /// Defaults to true, so a reply that omits the field leaves error collection enabled when
        /// passed to AppManager.
        /// </summary>
        public bool isErrorCollectionEnabled = true;
    }

    /// <summary>
    /// Body for gameruns/save. SaveRun fills it from a RunAggregateData, and at most one of the two
    /// JSON string fields gets content.
    /// </summary>
    private sealed class SaveRunRequestData
    {
        public string platformUserId = "";
        public string platformUserDisplayName = "";

        public string id = "";

        public string runType = "";

        public string challengeId = "";

        public int numBattlesWon;

        public int score;

        public double runTime;
        public bool victory;

        public int numBattleRestarts;
        public int numUndos;

        public string runDataJson = "";

        public string statsDataJson = "";
    }

    /// <summary>
    /// Posts a finished run. The run type decides whether player stats or the whole run is sent.
    /// Endless runs are dropped with a warning, and neither callback fires for them.
    /// </summary>
    public static void SaveRun(RunAggregateData data, Action<string> onSuccess = null, Action<NetworkErrorInformation> onFailure = null)
    {
        // The early return happens before any request is built, so a caller waiting on onSuccess
        // or onFailure for an endless run is never called back.
        if (data.IsEndless())
        {
            SLog.Warning(LansaLix.Logging.LogGroups.Network, "SaveRun: Should not be uploading a endless run " + data.GetRunType());
            return;
        }
        SaveRunRequestData toSend = new SaveRunRequestData
        {
            platformUserId = data.GetPlatformUserId(),
            platformUserDisplayName = data.GetPlatformUserDisplayName(),
            id = data.GetID(),
            runType = data.GetRunType(),
            challengeId = data.GetChallengeOrShareId(),
            numBattlesWon = data.GetNumBattlesWon(),
            score = data.GetScore(),
            runTime = data.GetRunTime().TotalSeconds,
            victory = data.GetVictory(),
            numBattleRestarts = data.GetNumRestartsUsedThisRun(),
            numUndos = data.GetNumUndosUsedThisRun(),
        };

        // Class runs send only the serialized player stats. Daily and Share runs send the whole
        // run object. Any other run type leaves both JSON fields as empty strings.
        var runType = data.GetRunTypeEnum();
        switch (runType)
        {
            case RunType.Class:
                toSend.statsDataJson = UnityEngine.JsonUtility.ToJson(data.GetPlayerStats());
                break;
            case RunType.Daily:
            case RunType.Share:
                // Stats are cleared on the caller's own RunAggregateData before it is serialized,
                // so they are kept out of runDataJson. The caller's object keeps no stats after
                // this call.
                data.ClearPlayerStats();
                toSend.runDataJson = UnityEngine.JsonUtility.ToJson(data);
                break;
        }

        // No cachePolicy is set, so this post carries no cache settings.
        NetworkCaller.NetworkRequest request = new NetworkCaller.NetworkRequest
        {
            endpoint = "gameruns/save",
            version = AppManager.EnvironmentConfig.ApiVersion,
            toSend = toSend,

            onSuccess = onSuccess,
            onFailure = onFailure
        };
        NetworkCaller.Post(request);
    }

    /// <summary>
    /// Fetches the daily challenge, or the previous one when yesterdaysChallenge is true. The
    /// server time in the reply updates the clock skew before onSuccess receives the ChallengeData.
    /// </summary>
    public static void GetDailyChallenge(Action<ChallengeData> onSuccess, Action<NetworkErrorInformation> onFailure = null, bool yesterdaysChallenge = false)
    {
        // Captured before sending so UpdateClockSkew can measure the round trip when the reply
        // arrives.
        long requestTimeInSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        Action<string> onChallengeGetSuccess = (json) =>
        {
            ChallengeDataWrapper wrapper = UnityEngine.JsonUtility.FromJson<ChallengeDataWrapper>(json);
            ChallengeData challengeData = wrapper.GetChallengeData();
            long serverTimeInSeconds = challengeData.GetServerTimeInSeconds();
            // Skew is updated before onSuccess runs, so the handler already sees the new
            // GetUtcNowWithSkew value.
            UpdateClockSkew(requestTimeInSeconds, serverTimeInSeconds);

            onSuccess?.Invoke(challengeData);
        };

        // With yesterdaysChallenge set the endpoint becomes "challenges/daily?offset=-1";
        // otherwise it is "challenges/daily". Both forms use the DailyChallenge cache key.
        string getParams = yesterdaysChallenge ? "?offset=-1" : string.Empty;
        NetworkCaller.NetworkRequest request = new NetworkCaller.NetworkRequest
        {
            endpoint = $"challenges/daily{getParams}",
            cachePolicy = new NetworkCaller.CachePolicy
            {
                cacheId = CachePolicyKey.DailyChallenge,
                ttl = cachePolicyTtl[CachePolicyKey.DailyChallenge],
                count = cachePolicyCount[CachePolicyKey.DailyChallenge],
            },
            version = AppManager.EnvironmentConfig.ApiVersion,
            onSuccess = onChallengeGetSuccess,
            onFailure = onFailure,
            wasExplicitUserAction = true,
        };

        NetworkCaller.Get(request);
    }

    /// <summary>
    /// Fetches a single challenge by run type and id. The enum name goes into the path, so
    /// RunType.Share with id "abc" requests "challenges/Share/abc". It updates clock skew, then
    /// resolves display names before calling onSuccess.
    /// </summary>
    public static void GetChallenge(RunType runType, string challengeId, Action<ChallengeData> onSuccess, Action<NetworkErrorInformation> onFailure)
    {
        long requestTimeInSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        NetworkCaller.Get(new NetworkCaller.NetworkRequest
        {
            endpoint = $"challenges/{runType}/{challengeId}",
            cachePolicy = new NetworkCaller.CachePolicy
            {
                cacheId = CachePolicyKey.ChallengeShare,
                ttl = cachePolicyTtl[CachePolicyKey.ChallengeShare],
                count = cachePolicyCount[CachePolicyKey.ChallengeShare],
            },
            version = AppManager.EnvironmentConfig.ApiVersion,
            onSuccess = (json) =>
             {
                 ChallengeDataWrapper wrapper = UnityEngine.JsonUtility.FromJson<ChallengeDataWrapper>(json);
                 UpdateClockSkew(requestTimeInSeconds, wrapper.GetChallengeData().GetServerTimeInSeconds());

                 // onSuccess is only reached through the display-name step, and a failure there
                 // goes to onFailure even though the HTTP request succeeded.
                 UpdateChallengeDataDisplayNameAuthority(wrapper.GetChallengeData(), onSuccess, onFailure);
             },
            onFailure = onFailure,
            wasExplicitUserAction = true,
        });
    }

    /// <summary>
    /// Body for errors/warnings, built by the caller and posted as-is by CollectWarnings.
    /// </summary>
    public sealed class WarningCollectionRequestData
    {
        public bool isDemo;

        public CollectedWarning[] warnings = Array.Empty<CollectedWarning>();
    }

    [Serializable]
    public class CollectedWarning
    {
        public int count;
        public string source = "";
        public string message = "";
    }

    /// <summary>
    /// Analytics settings that can arrive inside the authentication reply; GetAuthorizationToken
    /// passes them to AnalyticsHelper.Configure.
    /// </summary>
    [Serializable]
    public sealed class AnalyticsConfiguration
    {
        public bool isEnabled;
        public bool trackBootOnly;

        public string accessKey = "";
        public string secretKey = "";
        public string sessionToken = "";
        public string streamName = "";
    }

    /// <summary>
    /// Posts feedback as a form with file attachments and hands the raw reply string to onSuccess.
    /// </summary>
    public static void SaveFeedback(FeedbackData data, List<FormDataFile> formDataFiles, Action<string> onSuccess = null, Action<NetworkErrorInformation> onFailure = null)
    {
        NetworkCaller.NetworkRequest request = new NetworkCaller.NetworkRequest
        {
            endpoint = "feedback",
            version = AppManager.EnvironmentConfig.ApiVersion,
            toSend = data,

            onSuccess = onSuccess,
            onFailure = onFailure,

            formDataFiles = formDataFiles,
            wasExplicitUserAction = true,
        };

        NetworkCaller.Post(request);
    }

    /// <summary>
    /// Shape of the errors reply; only hashText is read.
    /// </summary>
    private sealed class ErrorCollectionResponseWrapper
    {
        public string hashText = "";
    }

    /// <summary>
    /// Posts an error report with attachments. Unlike the other posts, onSuccess receives the
    /// hashText field parsed from the reply, not the raw JSON.
    /// </summary>
    public static void SaveErrorTracking(ErrorTrackingData data, List<FormDataFile> formDataFiles, Action<string> onSuccess = null, Action<NetworkErrorInformation> onFailure = null)
    {
        NetworkCaller.NetworkRequest request = new NetworkCaller.NetworkRequest
        {
            endpoint = "errors",
            version = AppManager.EnvironmentConfig.ApiVersion,
            toSend = data,

            onSuccess = (json) =>
            {
                var response = UnityEngine.JsonUtility.FromJson<ErrorCollectionResponseWrapper>(json);
                onSuccess?.Invoke(response.hashText);
            },

            onFailure = onFailure,

            formDataFiles = formDataFiles,
        };

        NetworkCaller.Post(request);
    }

    /// <summary>
    /// Posts collected warnings; the reply string goes to onSuccess unparsed.
    /// </summary>
    public static void CollectWarnings(WarningCollectionRequestData data, Action<string> onSuccess = null, Action<NetworkErrorInformation> onFailure = null)
    {
        NetworkCaller.NetworkRequest request = new NetworkCaller.NetworkRequest
        {
            endpoint = "errors/warnings",
            version = AppManager.EnvironmentConfig.ApiVersion,
            toSend = data,

            onSuccess = onSuccess,
            onFailure = onFailure,
        };

        NetworkCaller.Post(request);
    }



    /// <summary>
    /// Body for challenges/share. The starting conditions are always set; the run fields are set
    /// only when a run is supplied.
    /// </summary>
    private sealed class SaveShareCodeRequestData
    {
        public string platformUserId = "";
        public string platformUserDisplayName = "";

        public string id = "";

        public int numBattlesWon;

        public int score;

        public double runTime;
        public bool victory;

        public int numBattleRestarts;
        public int numUndos;

        public StartingConditions startingConditions;

        public string runDataJson = "";

    }

    /// <summary>
    /// Creates a share challenge from starting conditions, optionally with the run that was played
    /// on them. The reply's server time updates the clock skew, then onSuccess receives the
    /// returned ChallengeData.
    /// </summary>
    public static void SaveShareCodeData(ShareCodeData data, RunAggregateData runData = null, Action<ChallengeData> onSuccess = null, Action<NetworkErrorInformation> onFailure = null)
    {
        long requestTimeInSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        SaveShareCodeRequestData toSend = new SaveShareCodeRequestData
        {
            platformUserId = data.GetPlatformUserId(),
            platformUserDisplayName = data.GetPlatformUserDisplayName(),
            startingConditions = data.GetStartingConditionsCopy(),

        };
        // Without runData, id stays "", numbers stay 0, victory stays false and runDataJson stays
        // "".
        if (runData != null)
        {
            toSend.id = runData.GetID();
            toSend.score = runData.GetScore();
            toSend.numBattlesWon = runData.GetNumBattlesWon();
            toSend.runTime = runData.GetRunTime().TotalSeconds;
            toSend.victory = runData.GetVictory();
            // Unlike SaveRun, player stats are not cleared here, so the whole run object is
            // serialized as it is.
            toSend.runDataJson = UnityEngine.JsonUtility.ToJson(runData);
            toSend.numBattleRestarts = runData.GetNumRestartsUsedThisRun();
            toSend.numUndos = runData.GetNumUndosUsedThisRun();
        }

        NetworkCaller.NetworkRequest request = new NetworkCaller.NetworkRequest
        {
            endpoint = "challenges/share",
            version = AppManager.EnvironmentConfig.ApiVersion,
            toSend = toSend,

            onSuccess = (json) =>
            {
                ChallengeDataWrapper wrapper = UnityEngine.JsonUtility.FromJson<ChallengeDataWrapper>(json);
                UpdateClockSkew(requestTimeInSeconds, wrapper.GetChallengeData().GetServerTimeInSeconds());

                onSuccess?.Invoke(wrapper.GetChallengeData());
            },
            onFailure = onFailure,
            wasExplicitUserAction = true,
        };
        NetworkCaller.Post(request);
    }

    /// <summary>
    /// Posts the given ids to players/stats. The reply is parsed into a PlayerStatsArray, which
    /// then runs its own DeserializeDetails step before onSuccess sees it.
    /// </summary>
    public static void GetPlayerStats(string[] friendIds, Action<PlayerStatsArray> onSuccess, Action<NetworkErrorInformation> onFailure = null, bool wasExplicitUserAction = false)
    {
        NetworkCaller.Post(new NetworkCaller.NetworkRequest
        {
            endpoint = "players/stats",
            version = AppManager.EnvironmentConfig.ApiVersion,
            toSend = new FriendIdsWrapper(friendIds),
            onSuccess = (json) =>
            {
                PlayerStatsArray stats = UnityEngine.JsonUtility.FromJson<PlayerStatsArray>(json);
                // Runs before the callback, so handlers receive the array after this second
                // deserialization step.
                stats.DeserializeDetails();
                onSuccess?.Invoke(stats);
            },
            onFailure = onFailure,
            wasExplicitUserAction = wasExplicitUserAction,
        });
    }

    /// <summary>
    /// Posts ids to players/friendruns and returns the reply parsed back into the same
    /// FriendIdsWrapper type that was sent.
    /// </summary>
    public static void GetPlayersWithStats(string[] friendIds, Action<FriendIdsWrapper> onSuccess, Action<NetworkErrorInformation> onFailure = null, bool wasExplicitUserAction = false)
    {
        NetworkCaller.Post(new NetworkCaller.NetworkRequest
        {
            endpoint = "players/friendruns",
            version = AppManager.EnvironmentConfig.ApiVersion,
            toSend = new FriendIdsWrapper(friendIds),
            onSuccess = (json) =>
            {
                FriendIdsWrapper players = UnityEngine.JsonUtility.FromJson<FriendIdsWrapper>(json);
                onSuccess?.Invoke(players);
            },
            onFailure = onFailure,
            wasExplicitUserAction = wasExplicitUserAction,
        });
    }

    private sealed class GetCollectedChallengesRequestData
    {
        public string[] additionalShareCodes = Array.Empty<string>();
    }
    /// <summary>
    /// Posts for the featured challenges plus any extra share codes. Names are resolved for the
    /// challenge initiators before onSuccess.
    /// </summary>
    public static void GetFeaturedChallenges(IReadOnlyList<string> additionalSharecodes, Action<ChallengeDataArray> onSuccess, Action<NetworkErrorInformation> onFailure)
    {
        // The codes are also part of the cache key, so different code lists are cached apart. For
        // example, ["a","b"] gives "additionalShareCodes=a,b", and an empty list gives
        // "additionalShareCodes=".
        string additionalShareCodeStr = $"additionalShareCodes={string.Join(",", additionalSharecodes)}";
        NetworkCaller.Post(new NetworkCaller.NetworkRequest
        {
            endpoint = "challenges/featured",
            cachePolicy = new NetworkCaller.CachePolicy
            {
                cacheId = CachePolicyKey.Challenges,
                ttl = cachePolicyTtl[CachePolicyKey.Challenges],
                count = cachePolicyCount[CachePolicyKey.Challenges],
                customKey = additionalShareCodeStr,
            },
            version = AppManager.EnvironmentConfig.ApiVersion,
            toSend = new GetCollectedChallengesRequestData
            {
                additionalShareCodes = additionalSharecodes.ToArray(),
            },

            onSuccess = (json) =>
            {
                // The parsed array goes straight into the display-name step, which is the only
                // path to onSuccess.
                ChallengeDataArray challengeDatas = UnityEngine.JsonUtility.FromJson<ChallengeDataArray>(json);
                
                UpdateChallengeDatasDisplayNameAuthority(challengeDatas, onSuccess, onFailure);
            },

            onFailure = onFailure,
            wasExplicitUserAction = true,
        });
    }

    private sealed class GetChallengeLeaderboardRequestData
    {
        public bool isClean;

        public string[] friendIds = Array.Empty<string>();
    }

    /// <summary>
    /// Requests a page of a challenge leaderboard. The page number and limit go in the query, and
    /// the friend ids and clean flag go in the body. Display names are resolved before onSuccess.
    /// </summary>
    public static void GetChallengeLeaderboard(RunType type, string typeId, string playerId, string[] friendIds, bool isClean, int page, int limit, Action<ChallengeLeaderboardData> onSuccess, Action<NetworkErrorInformation> onFailure, bool skipCache = false)
    {
        // A negative page is clamped, so page -2 requests page 0; limit is passed through
        // unchecked.
        page = UnityEngine.Mathf.Max(page, 0);
        string queryString = $"?page={page}&limit={limit}";

        // Only the presence of playerId is sent, as isfocusplayer=true; the id value itself
        // appears nowhere in the request.
        if (!string.IsNullOrEmpty(playerId))
        {
            queryString += $"&isfocusplayer=true";
        }

        NetworkCaller.NetworkRequest request = new NetworkCaller.NetworkRequest
        {
            endpoint = $"challenges/leaderboard/{type}/{typeId}{queryString}",
            version = AppManager.EnvironmentConfig.ApiVersion,
            toSend = new GetChallengeLeaderboardRequestData
            {
                friendIds = friendIds,
                isClean = isClean,
            },
            onSuccess = (json) =>
            {
                ChallengeLeaderboardDataWrapper data = UnityEngine.JsonUtility.FromJson<ChallengeLeaderboardDataWrapper>(json);
                UpdateChallengeLeaderboardDisplayNameAuthority(data, onSuccess, onFailure);
            },
            onFailure = onFailure,
            wasExplicitUserAction = true,
        };

        // With skipCache the request carries no cachePolicy at all.
        if (!skipCache)
        {
            // The cache key holds only the clean flag and whether the friends list is non-empty.
            // Page and limit are in the endpoint, and two different non-empty friend lists share
            // the same key text, for example "isClean=True&isFriendsRequest=True".
            bool isFriendsRequest = friendIds != null && friendIds.Length > 0;
            request.cachePolicy = new NetworkCaller.CachePolicy
            {
                cacheId = CachePolicyKey.Leaderboard,
                ttl = cachePolicyTtl[CachePolicyKey.Leaderboard],
                count = cachePolicyCount[CachePolicyKey.Leaderboard],
                customKey = $"isClean={isClean}&isFriendsRequest={isFriendsRequest}",
            };
        }

        NetworkCaller.Post(request);
    }

    /// <summary>
    /// Fetches a full game run by id. With disableCaching, ttl and count are sent as 0 while the
    /// GameRuns cacheId is still set.
    /// </summary>
    public static void GetGameRun(string runId, Action<RunAggregateData> onSuccess, Action<NetworkErrorInformation> onFailure, bool disableCaching = false)
    {
        NetworkCaller.Get(new NetworkCaller.NetworkRequest
        {
            endpoint = "gameruns/" + runId,
            cachePolicy = new NetworkCaller.CachePolicy
            {
                cacheId = CachePolicyKey.GameRuns,
                ttl = disableCaching ? 0 : cachePolicyTtl[CachePolicyKey.GameRuns],
                count = disableCaching ? 0 : cachePolicyCount[CachePolicyKey.GameRuns],
            },
            version = AppManager.EnvironmentConfig.ApiVersion,
            onSuccess = (json) =>
             {
                RunAggregateData data = new RunAggregateData();
                // JsonUtility fills a fresh object in place instead of constructing one, so fields
                // missing from the reply keep RunAggregateData's defaults.
                UnityEngine.JsonUtility.FromJsonOverwrite(json, data);
                // Marks the run as full; GetGameRunSummary parses the same type from a summary
                // endpoint without this call.
                data.SetFull(true);

                UpdateGameRunDisplayNameAuthority(data, onSuccess, onFailure);
             },
            onFailure = onFailure,
            wasExplicitUserAction = true,
        });
    }

    /// <summary>
    /// Fetches a run summary with no cache settings and resolves the owner's display name before
    /// onSuccess.
    /// </summary>
    public static void GetGameRunSummary(string runId, Action<RunAggregateData> onSuccess, Action<NetworkErrorInformation> onFailure)
    {
        NetworkCaller.Get(new NetworkCaller.NetworkRequest
        {
            endpoint = "gameruns/summary/" + runId,
            version = AppManager.EnvironmentConfig.ApiVersion,
            onSuccess = (json) =>
             {
                RunAggregateData data = new RunAggregateData();
                UnityEngine.JsonUtility.FromJsonOverwrite(json, data);
                 
                UpdateGameRunDisplayNameAuthority(data, onSuccess, onFailure);
             },
            onFailure = onFailure,
            wasExplicitUserAction = true,
        });
    }



    /// <summary>
    /// Posts friend ids for challenge results and unwraps the challengeResults field of the reply.
    /// It is the only challenge request here sent with wasExplicitUserAction false.
    /// </summary>
    public static void GetChallengeResults(RunType type, string typeId, string[] friendIds, Action<ChallengeResultsData> onSuccess, Action<NetworkErrorInformation> onFailure)
    {
        NetworkCaller.Post(new NetworkCaller.NetworkRequest
        {
            endpoint = $"challenges/results/{type}/{typeId}",
            version = AppManager.EnvironmentConfig.ApiVersion,
            toSend = new FriendIdsWrapper(friendIds),
            onSuccess = (json) =>
            {
                ChallengeResultsData data = UnityEngine.JsonUtility.FromJson<ChallengeResultsWrapper>(json).challengeResults;
                UpdateChallengeResultsDisplayNameAuthority(data, onSuccess, onFailure);
            },
            onFailure = onFailure,
            wasExplicitUserAction = false,
        });
    }

    /// <summary>
    /// Authenticates with the backend. The reply configures analytics and error collection, hands
    /// the token to onSuccess and then stores the same JSON as startup data.
    /// </summary>
    public static void GetAuthorizationToken(ApiAuthorizationData authorizationData, Action<string> onSuccess, Action<NetworkErrorInformation> onFailure = null, bool wasExplicitUserAction = false, bool isSynchronous = false)
    {
        NetworkCaller.Post(new NetworkCaller.NetworkRequest
        {
            endpoint = "access/authenticate",
            version = AppManager.EnvironmentConfig.ApiVersion,
            toSend = authorizationData,
            onSuccess = (json) =>
            {
                AuthorizationResponseWrapper wrapper = UnityEngine.JsonUtility.FromJson<AuthorizationResponseWrapper>(json);

                // Analytics is configured only when the reply includes its settings and the
                // Analytics system is not in its None state.
                if (wrapper.analyticsConfiguration != null && !LansaLix.Analytics.Analytics.IsNone())
                {
                    AnalyticsHelper.Configure(wrapper.analyticsConfiguration);
                }

                AppManager.EnableErrorCollection(wrapper.isErrorCollectionEnabled);
                // onSuccess runs before SetStartupData, so a handler that reads startup data
                // during this callback sees the values from before this reply.
                onSuccess?.Invoke(wrapper.token);

                // The same JSON is parsed a second time as StartUpData, which reads other fields
                // of the reply.
                StartUpData startupData = UnityEngine.JsonUtility.FromJson<StartUpData>(json);
                AppManager.SetStartupData(startupData);
            },
            onFailure = (NetworkErrorInformation networkErrorInformation) =>
            {
                onFailure?.Invoke(networkErrorInformation);
            },
            wasExplicitUserAction = wasExplicitUserAction,
        }, "", isSynchronous, true); // the check to see if encryption is enabled needs an authorization token so any calls to get authorization should not be automatically encrypted.
    }

    //Get utc time with the skew accounted for
    public static DateTime GetUtcNowWithSkew()
    {
        // With ClockSkewSeconds at 7, a local time of 12:00:07 becomes 12:00:00.
        return LocalizationUtil.GetUtcFromCultureCalendar().AddSeconds(-ClockSkewSeconds);
    }

    /// <summary>
    /// Estimates the clock offset from one request. Half the round trip is assumed to have passed
    /// since the server stamped its time.
    /// </summary>
    private static void UpdateClockSkew(long requestTimeInSeconds, long serverTimeInSeconds)
    {
        //responses are cached and server was reporting the wrong time when it returned a cached response, this fix aims to get a more accurate result
        long responseTimeInSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Whole seconds only. A reply that arrives within the same second gives 0, and odd round
        // trips lose a second in the integer halving below.
        long roundTripTimeInSeconds = responseTimeInSeconds - requestTimeInSeconds;
        long estimatedServerTimeAtResponse = serverTimeInSeconds + (roundTripTimeInSeconds / 2);
        // Example: request at 1000, reply at 1004, server time 995. Round trip 4, estimated server
        // time 995 + 2 = 997, skew 1004 − 997 = 7, so the local clock is 7 seconds ahead.
        ClockSkewSeconds = responseTimeInSeconds - estimatedServerTimeAtResponse;
        SLog.Info(LansaLix.Logging.LogGroups.Network, $"Updated clock skew to {ClockSkewSeconds} seconds");
    }

    /// <summary>
    /// Refreshes leaderboard player names from the platform. Stored names are replaced by current
    /// ones, then names the platform rejects are replaced by each entry's GetPlayerName(true)
    /// value. The data is returned untouched when there are no entries or the feature is
    /// unsupported.
    /// </summary>
    private static void UpdateChallengeLeaderboardDisplayNameAuthority(ChallengeLeaderboardDataWrapper leaderboardData, Action<ChallengeLeaderboardData> onSuccess, Action<NetworkErrorInformation> onFailure)
    {
        // When leaderboardData or its inner data is null, this path calls onSuccess with null
        // instead of failing.
        if (leaderboardData?.GetChallengeLeaderboardData()?.GetLeaderboardEntries() == null || leaderboardData.GetChallengeLeaderboardData().GetLeaderboardEntries().Length == 0 || !AppManager.PlatformServices.SupportsFeature(PlatformFeature.DisplayNameAuthority))
        {
            onSuccess?.Invoke(leaderboardData?.GetChallengeLeaderboardData());
            return;
        }

        // Ids are added once per entry, so a player with two entries appears twice in the id list.
        // The name map keeps only the first name seen for each id.
        List<string> platformIds = new List<string>();
        Dictionary<string, string> platformNames = new Dictionary<string, string>();
        foreach (var entry in leaderboardData.GetChallengeLeaderboardData().GetLeaderboardEntries())
        {
            platformIds.Add(entry.GetPlayerId());
            if (!platformNames.ContainsKey(entry.GetPlayerId()))
            {
                platformNames.Add(entry.GetPlayerId(), entry.GetPlayerName(false));
            }
        }

        // Any error from either platform call goes to onFailure, and the partial name results are
        // discarded.
        GetPlatformDisplayNameAuthorityData(platformIds, platformNames, (networkError, currentDisplayNameLookup, invalidNames) => 
        {
            if(networkError != null)
            {
                onFailure?.Invoke(networkError.Value);
                return;
            }

            // Current names are applied before the invalid-name check. The check then compares
            // against the refreshed names, not the ones the server stored.
            if(currentDisplayNameLookup != null)
            {
                foreach (var entry in leaderboardData.GetChallengeLeaderboardData().GetLeaderboardEntries())
                {
                    if (currentDisplayNameLookup.ContainsKey(entry.GetPlayerId()))
                    {
                        entry.SetPlayerName(currentDisplayNameLookup[entry.GetPlayerId()]);
                    }
                }
            }

            if(invalidNames != null && invalidNames.Length > 0)
            {
                foreach (var entry in leaderboardData.GetChallengeLeaderboardData().GetLeaderboardEntries())
                {
                    // Match is by exact string equality against GetPlayerName(false), which
                    // compares the name and not the id.
                    if (Array.Exists(invalidNames, n => n == entry.GetPlayerName(false)))
                    {
                        entry.SetPlayerName(entry.GetPlayerName(true));
                    }
                }
            }

            // Entries are changed in place, so the returned data object is the same one that was
            // parsed.
            onSuccess?.Invoke(leaderboardData.GetChallengeLeaderboardData());
        });
    }

    /// <summary>
    /// Refreshes the run owner's display name and substitutes a stream-safe name derived from the
    /// user id when the platform marks the name invalid. Runs with no user id, or platforms without
    /// the feature, pass through unchanged.
    /// </summary>
    private static void UpdateGameRunDisplayNameAuthority(RunAggregateData data, Action<RunAggregateData> onSuccess, Action<NetworkErrorInformation> onFailure)
    {
        if (string.IsNullOrEmpty(data.GetPlatformUserId()) || !AppManager.PlatformServices.SupportsFeature(PlatformFeature.DisplayNameAuthority))
        {
            onSuccess?.Invoke(data);
            return;
        }

        List<string> platformIds = new List<string>();
        Dictionary<string, string> platformNames = new Dictionary<string, string>();
        platformIds.Add(data.GetPlatformUserId());
        // A single-entry lookup, so Add cannot hit a duplicate key here.
        platformNames.Add(data.GetPlatformUserId(), data.GetPlatformUserDisplayName());

        GetPlatformDisplayNameAuthorityData(platformIds, platformNames, (networkError, currentDisplayNameLookup, invalidNames) =>
        {
            if(networkError != null)
            {
                onFailure?.Invoke(networkError.Value);
                return;
            }

            if(currentDisplayNameLookup != null)
            {
                if (currentDisplayNameLookup.ContainsKey(data.GetPlatformUserId()))
                {
                    data.SetPlatformUserDisplayName(currentDisplayNameLookup[data.GetPlatformUserId()]);
                }
            }

            if(invalidNames != null && invalidNames.Length > 0)
            {
                // Checked after the current-name update above, so a freshly fetched name can still
                // be replaced.
                if (Array.Exists(invalidNames, n => n == data.GetPlatformUserDisplayName()))
                {
                    data.SetPlatformUserDisplayName(StreamSafeIdUtility.GetStreamSafeName(data.GetPlatformUserId()));
                }
            }

            onSuccess?.Invoke(data);
        });
    }

    /// <summary>
    /// Resolves initiator names for every challenge in the array, with one platform request for all
    /// of them. The array is passed on unchanged when the feature is unsupported.
    /// </summary>
    private static void UpdateChallengeDatasDisplayNameAuthority(ChallengeDataArray challengeDatas, Action<ChallengeDataArray> onSuccess, Action<NetworkErrorInformation> onFailure)
    {
        if(!AppManager.PlatformServices.SupportsFeature(PlatformFeature.DisplayNameAuthority))
        {
            onSuccess?.Invoke(challengeDatas);
            return;
        }

        List<string> platformIds = new List<string>();
        Dictionary<string, string> platformNames = new Dictionary<string, string>();
        // Challenges with an empty initiator id add nothing. If none have one, the platform calls
        // receive empty collections.
        foreach (var challengeData in challengeDatas.GetChallengeDatas())
        {
            CollectPlatformIdsAndNamesFromChallenge(challengeData, platformIds, platformNames);
        }

        GetPlatformDisplayNameAuthorityData(platformIds, platformNames, (networkError, currentDisplayNameLookup, invalidNames) =>
        {
            if(networkError != null)
            {
                onFailure?.Invoke(networkError.Value);
                return;
            }

            if(currentDisplayNameLookup != null)
            {
                foreach(var challengeData in challengeDatas.GetChallengeDatas())
                {
                    UpdateChallengeDataDisplayName(challengeData, currentDisplayNameLookup);
                }
            }

            if (invalidNames != null && invalidNames.Length > 0)
            {
                foreach (var challengeData in challengeDatas.GetChallengeDatas())
                {
                    UpdateChallengeDataWithSafeName(challengeData, invalidNames);
                }
            }

            onSuccess?.Invoke(challengeDatas);
        });
    }

    /// <summary>
    /// Single-challenge form of the array method above. It uses the same collect, refresh and then
    /// safe-name order on one initiator.
    /// </summary>
    private static void UpdateChallengeDataDisplayNameAuthority(ChallengeData challengeData, Action<ChallengeData> onSuccess, Action<NetworkErrorInformation> onFailure)
    {
        if (!AppManager.PlatformServices.SupportsFeature(PlatformFeature.DisplayNameAuthority))
        {
            onSuccess?.Invoke(challengeData);
            return;
        }

        List<string> platformIds = new List<string>();
        Dictionary<string, string> platformNames = new Dictionary<string, string>();

        CollectPlatformIdsAndNamesFromChallenge(challengeData, platformIds, platformNames);

        GetPlatformDisplayNameAuthorityData(platformIds, platformNames, (networkError, currentDisplayNameLookup, invalidNames) =>
        {
            if (networkError != null)
            {
                onFailure?.Invoke(networkError.Value);
                return;
            }

            if (currentDisplayNameLookup != null)
            {
                UpdateChallengeDataDisplayName(challengeData, currentDisplayNameLookup);
            }

            if (invalidNames != null && invalidNames.Length > 0)
            {
                UpdateChallengeDataWithSafeName(challengeData, invalidNames);
            }

            onSuccess?.Invoke(challengeData);
        });
    }

    /// <summary>
    /// Resolves names for every player listed in each battle-end entry of the results. Updates go
    /// through the battle-end object's setter, keyed by user id.
    /// </summary>
    private static void UpdateChallengeResultsDisplayNameAuthority(ChallengeResultsData challengeResultsData, Action<ChallengeResultsData> onSuccess, Action<NetworkErrorInformation> onFailure)
    {
        if (!AppManager.PlatformServices.SupportsFeature(PlatformFeature.DisplayNameAuthority))
        {
            onSuccess?.Invoke(challengeResultsData);
            return;
        }

        List<string> platformIds = new List<string>();
        Dictionary<string, string> platformNames = new Dictionary<string, string>();

        // Like the leaderboard, ids repeat once per appearance while the name map keeps the first
        // name for each id.
        foreach(var battleEndNames in challengeResultsData.GetBattleEndNames())
        {
            foreach(var player in battleEndNames.GetPlayers())
            {
                platformIds.Add(player.platformUserId);
                if (!platformNames.ContainsKey(player.platformUserId))
                {
                    platformNames.Add(player.platformUserId, player.platformUserDisplayName);
                }
            }
        }

        GetPlatformDisplayNameAuthorityData(platformIds, platformNames, (networkError, currentDisplayNameLookup, invalidNames) =>
        {
            if (networkError != null)
            {
                onFailure?.Invoke(networkError.Value);
                return;
            }

            if (currentDisplayNameLookup != null)
            {
                foreach (var battleEndNames in challengeResultsData.GetBattleEndNames())
                {
                    foreach (var player in battleEndNames.GetPlayers())
                    {
                        if (currentDisplayNameLookup.ContainsKey(player.platformUserId))
                        {
                            // The setter is handed the id rather than the player object, so every
                            // matching player in that battle-end entry is updated by id.
                            battleEndNames.SetPlatformUserDisplayName(player.platformUserId, currentDisplayNameLookup[player.platformUserId]);
                        }
                    }
                }
            }

            if (invalidNames != null && invalidNames.Length > 0)
            {
                foreach (var battleEndNames in challengeResultsData.GetBattleEndNames())
                {
                    foreach (var player in battleEndNames.GetPlayers())
                    {
                        // The invalid-name test uses player.platformUserDisplayName as read from
                        // the player object during this loop.
                        if (Array.Exists(invalidNames, n => n == player.platformUserDisplayName))
                        {
                            battleEndNames.SetPlatformUserDisplayName(player.platformUserId, StreamSafeIdUtility.GetStreamSafeName(player.platformUserId));
                        }
                    }
                }
            }

            onSuccess?.Invoke(challengeResultsData);
        });
    }

    /// <summary>
    /// Chains two platform calls. It fetches current display names for the ids and then, only if
    /// that succeeds, asks which of the given names are invalid. It reports one error or both
    /// results through onComplete.
    /// </summary>
    private static void GetPlatformDisplayNameAuthorityData(List<string> platformIds, Dictionary<string, string> platformNames, Action<NetworkErrorInformation?, Dictionary<string, string>, string[]> onComplete)
    {
        AppManager.PlatformServices.GetDisplayNamesFromPlatformIDs(platformIds.ToArray(), (displayNameNetworkError, currentDisplayNameLookup) =>
        {
            if (displayNameNetworkError == null)
            {
                // The invalid-name check is sent the names from the server data, not the current
                // ones just fetched. Its error, if any, is passed along together with the fetched
                // lookup.
                AppManager.PlatformServices.MultiplayerActivity.GetInvalidNames(platformNames, (invalidNamesNetworkError, invalidNames) =>
                {
                    onComplete?.Invoke(invalidNamesNetworkError, currentDisplayNameLookup, invalidNames);
                });
            }
            else
            {
                // The second call is skipped, so both the lookup and the invalid-name list are
                // null on this path.
                onComplete?.Invoke(displayNameNetworkError, null, null);
            }
        });
    }

    /// <summary>
    /// Adds the challenge initiator's id and name to the shared collections, skipping empty ids and
    /// any id already present. The collections stay duplicate-free across a whole array of
    /// challenges.
    /// </summary>
    private static void CollectPlatformIdsAndNamesFromChallenge(ChallengeData challengeData, List<string> platformIds, Dictionary<string, string> platformNames)
    {
        if (!string.IsNullOrEmpty(challengeData.GetInitiatorData().GetPlatformUserId()))
        {
            if (!platformIds.Contains(challengeData.GetInitiatorData().GetPlatformUserId()))
            {
                platformIds.Add(challengeData.GetInitiatorData().GetPlatformUserId());
            }
            if (!platformNames.ContainsKey(challengeData.GetInitiatorData().GetPlatformUserId()))
            {
                platformNames.Add(challengeData.GetInitiatorData().GetPlatformUserId(), challengeData.GetInitiatorData().GetPlatformUserDisplayName());
            }
        }
    }

    /// <summary>
    /// Writes the platform's current name onto the challenge when its initiator id has an entry in
    /// the lookup; an empty id is skipped.
    /// </summary>
    private static void UpdateChallengeDataDisplayName(ChallengeData challengeData, Dictionary<string, string> currentDisplayNameLookup)
    {
        if (!string.IsNullOrEmpty(challengeData.GetInitiatorData().GetPlatformUserId()))
        {
            if (currentDisplayNameLookup.ContainsKey(challengeData.GetInitiatorData().GetPlatformUserId()))
            {
                challengeData.SetPlatformUserDisplayName(currentDisplayNameLookup[challengeData.GetInitiatorData().GetPlatformUserId()]);
            }
        }
    }

    /// <summary>
    /// Replaces the initiator name with the stream-safe form of the initiator id when the current
    /// name appears in the invalid list. There is no empty-id guard here, unlike the method above.
    /// </summary>
    private static void UpdateChallengeDataWithSafeName(ChallengeData challengeData, string[] invalidNames)
    {
        if (Array.Exists(invalidNames, n => n == challengeData.GetInitiatorData().GetPlatformUserDisplayName()))
        {
            challengeData.SetPlatformUserDisplayName(StreamSafeIdUtility.GetStreamSafeName(challengeData.GetInitiatorData().GetPlatformUserId()));
        }
    }
}
