// Stand-in for the game's own server (the backend at the apiRoot of EnvironmentConfig.json): a plain HTTP server on this machine that keeps what the game sends and answers from what it keeps, in the JSON forms that the game's request and response classes read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;

namespace Backend
{
    /// <summary>
    /// The game's server. Any player authenticates and gets a token; every other call must carry a
    /// token it handed out. Its folder keeps, a JSON line each, what the game sends (runs.jsonl,
    /// shares.jsonl, feedback.jsonl, errors.jsonl, warnings.jsonl; feedback's attachments under
    /// feedback/), and holds what it is given to serve: challenges.json (the daily challenges, one a
    /// day in turn, and the featured ones; the shipped file if the folder has none) and replies.json
    /// (replies to players' feedback: PlatformUserId, Message, and the ThreadReference of the
    /// feedback that they answer).
    /// </summary>
    public sealed class BackendServer : IDisposable
    {
        /// <summary>The delivery stream that the game's analytics are told to send to.</summary>
        public const string AnalyticsStream = "game-events";

        /// <summary>The hour (UTC) at which one day's daily challenge gives way to the next.</summary>
        const int DailyStartHour = 17;

        static readonly string[] Kinds = { "runs", "shares", "feedback", "errors", "warnings" };

        readonly HttpListener listener = new HttpListener();
        readonly string rootPath;
        readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        readonly Dictionary<string, List<JsonObject>> kept = new Dictionary<string, List<JsonObject>>();
        readonly HashSet<string> repliesSent = new HashSet<string>();

        public BackendServer(string url, string folder)
        {
            Url = url.TrimEnd('/');
            Folder = folder;
            Directory.CreateDirectory(folder);
            string shipped = Path.Combine(AppContext.BaseDirectory, "backend", "challenges.json");
            if (!File.Exists(Path.Combine(folder, "challenges.json")) && File.Exists(shipped))
                File.Copy(shipped, Path.Combine(folder, "challenges.json"));
            foreach (string kind in Kinds)
            {
                string file = Path.Combine(folder, kind + ".jsonl");
                kept[kind] = File.Exists(file)
                    ? File.ReadLines(file).Where(line => line.Length > 0).Select(line => JsonNode.Parse(line).AsObject()).ToList()
                    : new List<JsonObject>();
            }
            rootPath = new Uri(Url + "/").AbsolutePath;
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "Backend" }.Start();
        }

        public string Url { get; }

        public string Folder { get; }

        public void Dispose() => listener.Close();

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                (int status, JsonNode body) reply;
                try
                {
                    reply = Handle(context.Request);
                }
                catch (System.Text.Json.JsonException e)
                {
                    reply = (400, Message("The body is not the JSON expected: " + e.Message));
                }
                catch (Exception e)
                {
                    reply = (500, Message(e.Message));
                }
                Console.WriteLine($"[backend] {context.Request.HttpMethod} {context.Request.Url.PathAndQuery} {reply.status}");
                byte[] bytes = Encoding.UTF8.GetBytes(reply.body.ToJsonString());
                context.Response.StatusCode = reply.status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        (int, JsonNode) Handle(HttpListenerRequest request)
        {
            // The config's apiVersion, if any, comes first in the path.
            var parts = request.Url.AbsolutePath.Substring(rootPath.Length).Trim('/').Split('/').ToList();
            if (parts.Count > 1 && Regex.IsMatch(parts[0], "^v[0-9]+$"))
                parts.RemoveAt(0);
            string route = string.Join("/", parts);
            var files = new Dictionary<string, (string fileName, byte[] data)>();
            JsonObject body = Body(request, files);

            if (route == "access/authenticate")
                return Authenticate(body);
            string authorization = request.Headers["Authorization"] ?? "";
            if (!tokens.TryGetValue(authorization.StartsWith("Bearer ") ? authorization.Substring(7) : "", out string player))
                return (401, Message("A valid authentication token is required"));

            switch (route)
            {
                case "gameruns/save":
                    body["saveDate"] = DateTime.UtcNow.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss'.'ffffff");
                    Keep("runs", body, files);
                    return (200, new JsonObject { ["id"] = Str(body, "id") });
                case "players/friendruns":
                    return (200, new JsonObject { ["friendIds"] = Array(Ids(body).Where(id => Runs().Any(run => Str(run, "platformUserId") == id)).Select(id => (JsonNode)id)) });
                case "players/stats":
                    return (200, new JsonObject
                    {
                        ["playerStatsJson"] = Array(Ids(body)
                            .Select(id => Runs().LastOrDefault(run => Str(run, "platformUserId") == id && Str(run, "statsDataJson").Length > 0))
                            .Where(run => run != null).Select(run => (JsonNode)Str(run, "statsDataJson"))),
                    });
                case "errors":
                    body["hashText"] = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Str(body, "errorText")))).Substring(0, 12).ToLowerInvariant();
                    Keep("errors", body, files);
                    return (200, new JsonObject { ["hashText"] = Str(body, "hashText") });
                case "errors/warnings":
                    Keep("warnings", body, files);
                    return (200, new JsonObject());
                case "feedback":
                    body["threadReference"] = Guid.NewGuid().ToString("N").Substring(0, 10);
                    body["createdUtc"] = DateTime.UtcNow.ToString("s");
                    Keep("feedback", body, files);
                    return (200, new JsonObject { ["threadReference"] = Str(body, "threadReference") });
                case "challenges/daily":
                    DateTime day = DateTime.UtcNow.AddHours(-DailyStartHour).Date.AddDays(int.TryParse(request.QueryString["offset"], out int offset) ? offset : 0);
                    return (200, new JsonObject { ["challengeData"] = Daily(day, player) });
                case "challenges/featured":
                    var featured = ((JsonArray)Challenges()["featured"]).Select(each => (JsonObject)each.DeepClone()).ToList();
                    var recent = (body["additionalShareCodes"] as JsonArray ?? new JsonArray()).Select(code => Share((string)code)).Where(share => share != null).ToList();
                    return (200, new JsonObject
                    {
                        ["shareCodeRuns"] = Array(featured.Select((each, i) => Challenge(each, "Share", player, "Featured", i))
                            .Concat(recent.Select((each, i) => Challenge(each, "Share", player, "Recent", i)))),
                    });
                case "challenges/share":
                    return (200, new JsonObject { ["challengeData"] = Challenge(SaveShare(body, files), "Share", player, "Recent", 0) });
            }
            if (parts.Count == 3 && route.StartsWith("gameruns/summary/"))
            {
                JsonObject run = Runs().LastOrDefault(each => Str(each, "id") == parts[2]);
                if (run == null)
                    return (404, Message("No run " + parts[2]));
                JsonObject summary = RunData(run);
                summary.Remove("replayData");
                return (200, summary);
            }
            if (parts.Count == 2 && parts[0] == "gameruns")
            {
                JsonObject run = Runs().LastOrDefault(each => Str(each, "id") == parts[1]);
                return run == null ? (404, Message("No run " + parts[1])) : (200, RunData(run));
            }
            if (parts.Count == 4 && parts[0] == "challenges" && parts[1] == "leaderboard")
                return (200, new JsonObject { ["challengeLeaderboardData"] = Leaderboard(parts[2], parts[3], body, request, player) });
            if (parts.Count == 4 && parts[0] == "challenges" && parts[1] == "results")
                return (200, new JsonObject { ["challengeResults"] = Results(parts[2], parts[3], Ids(body)) });
            if (parts.Count == 3 && parts[0] == "challenges")
            {
                JsonObject challenge = null;
                if (parts[1] == "Daily" && DateTime.TryParseExact(parts[2], "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out DateTime date))
                    challenge = Daily(date, player);
                else if (parts[1] == "Share" && Share(parts[2]) is JsonObject share)
                    challenge = Challenge(share, "Share", player, "Recent", 0);
                return challenge == null ? (404, Message($"No {parts[1]} challenge {parts[2]}")) : (200, new JsonObject { ["challengeData"] = challenge });
            }
            return (404, Message("No route " + route));
        }

        /// <summary>A token for the player, with the settings that the game reads at its start and the replies to the player's feedback.</summary>
        (int, JsonNode) Authenticate(JsonObject body)
        {
            string player = Str(body, "platformUserId");
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = player;
            return (200, new JsonObject
            {
                ["token"] = token,
                ["isErrorCollectionEnabled"] = true,
                ["isMultiplayerAllowed"] = true,
                ["analyticsConfiguration"] = new JsonObject { ["isEnabled"] = true, ["trackBootOnly"] = false, ["streamName"] = AnalyticsStream },
                ["PlayerMessages"] = Replies(player),
            });
        }

        /// <summary>The replies kept for the player; each is new the first time that it is handed out.</summary>
        JsonArray Replies(string player)
        {
            string file = Path.Combine(Folder, "replies.json");
            var replies = new JsonArray();
            if (!File.Exists(file))
                return replies;
            foreach (JsonObject reply in ((JsonArray)JsonNode.Parse(File.ReadAllText(file))).Cast<JsonObject>().Where(each => Str(each, "PlatformUserId") == player))
            {
                var message = (JsonObject)reply.DeepClone();
                JsonObject feedback = kept["feedback"].LastOrDefault(each => Str(each, "threadReference") == Str(reply, "ThreadReference"));
                message["OriginalFeedbackMessage"] ??= feedback == null ? "" : Str(feedback, "text");
                message["OriginalFeedbackCreatedUtc"] ??= feedback == null ? "" : Str(feedback, "createdUtc");
                message["CreatedUtc"] ??= DateTime.UtcNow.ToString("s");
                message["IsNew"] = repliesSent.Add(player + "\n" + Str(reply, "ThreadReference") + "\n" + Str(reply, "Message"));
                replies.Add(message);
            }
            return replies;
        }

        /// <summary>A shared challenge under a new code; the run it was shared from, if any, counts on its leaderboard.</summary>
        JsonObject SaveShare(JsonObject body, Dictionary<string, (string, byte[])> files)
        {
            const string Letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            string code;
            do
                code = new string(Enumerable.Range(0, 6).Select(_ => Letters[RandomNumberGenerator.GetInt32(Letters.Length)]).ToArray());
            while (Share(code) != null);
            var share = new JsonObject
            {
                ["initiatorData"] = new JsonObject { ["shareCode"] = code, ["platformUserId"] = Str(body, "platformUserId"), ["platformUserDisplayName"] = Str(body, "platformUserDisplayName") },
                ["startingConditions"] = body["startingConditions"]?.DeepClone(),
            };
            Keep("shares", share, files);
            if (Str(body, "id").Length > 0)
            {
                var run = (JsonObject)body.DeepClone();
                run.Remove("startingConditions");
                run["runType"] = "Share";
                run["challengeId"] = code;
                run["saveDate"] = DateTime.UtcNow.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss'.'ffffff");
                Keep("runs", run, new Dictionary<string, (string, byte[])>());
            }
            return share;
        }

        /// <summary>The daily challenge that starts on the day at the daily hour (UTC): the file's dailies in turn, a day each.</summary>
        JsonObject Daily(DateTime day, string player)
        {
            var dailies = (JsonArray)Challenges()["daily"];
            var daily = (JsonObject)dailies[(int)((day - DateTime.UnixEpoch).TotalDays % dailies.Count)].DeepClone();
            daily["id"] = day.ToString("yyyyMMdd");
            daily["startTime"] = day.AddHours(DailyStartHour).ToString("s");
            daily["endTime"] = day.AddDays(1).AddHours(DailyStartHour).ToString("s");
            return Challenge(daily, "Daily", player, "", 0);
        }

        /// <summary>A challenge as the game reads it, with the server's time and its leaderboard's count and the player's rank.</summary>
        JsonObject Challenge(JsonObject challenge, string runType, string player, string category, int index)
        {
            challenge = (JsonObject)challenge.DeepClone();
            string code = challenge["initiatorData"] is JsonObject initiator ? Str(initiator, "shareCode") : "";
            if (code.Length > 0)
                challenge["id"] = code;
            List<JsonObject> ranked = Ranked(runType, Str(challenge, "id"), false, null);
            challenge["serverTimeInSeconds"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            challenge["category"] = category;
            challenge["categoryIndex"] = index;
            challenge["leaderboardEntryCount"] = ranked.Count;
            challenge["targetPlayerRank"] = ranked.FindIndex(run => Str(run, "platformUserId") == player) + 1;
            return challenge;
        }

        /// <summary>A page of the challenge's leaderboard: each player's best run, by score; the player's own page when asked.</summary>
        JsonObject Leaderboard(string runType, string id, JsonObject body, HttpListenerRequest request, string player)
        {
            List<JsonObject> ranked = Ranked(runType, id, body["isClean"]?.GetValue<bool>() == true, Ids(body));
            int limit = int.TryParse(request.QueryString["limit"], out int asked) && asked > 0 ? asked : 10;
            int pages = Math.Max(1, (ranked.Count + limit - 1) / limit);
            int mine = ranked.FindIndex(run => Str(run, "platformUserId") == player);
            int page = request.QueryString["isfocusplayer"] == "true" && mine >= 0
                ? mine / limit + 1
                : Math.Clamp(int.TryParse(request.QueryString["page"], out int number) ? number : 1, 1, pages);
            return new JsonObject
            {
                ["challengeId"] = id,
                ["leaderboard"] = Array(ranked.Skip((page - 1) * limit).Take(limit).Select((run, i) => (JsonNode)new JsonObject
                {
                    ["playerId"] = Str(run, "platformUserId"),
                    ["friendlyName"] = Str(run, "platformUserDisplayName"),
                    ["runId"] = Str(run, "id"),
                    ["victory"] = run["victory"]?.DeepClone(),
                    ["rank"] = (page - 1) * limit + i + 1,
                    ["score"] = Int(run, "score"),
                    ["runTime"] = run["runTime"]?.DeepClone(),
                    ["numBattleRestarts"] = Int(run, "numBattleRestarts"),
                    ["numUndos"] = Int(run, "numUndos"),
                })),
                ["pageCount"] = pages,
                ["currentPage"] = page,
                ["targetPlayer"] = new JsonObject { ["page"] = mine < 0 ? 0 : mine / limit + 1, ["rank"] = mine < 0 ? -1 : mine + 1, ["score"] = mine < 0 ? 0 : Int(ranked[mine], "score") },
            };
        }

        /// <summary>How many of the challenge's runs ended at each battle, and which of the friends' runs did.</summary>
        JsonObject Results(string runType, string id, string[] friendIds)
        {
            var runs = Runs().Where(run => Str(run, "runType") == runType && Str(run, "challengeId") == id).ToList();
            return new JsonObject
            {
                ["challengeId"] = id,
                ["shareCode"] = runType == "Share" ? id : "",
                ["battleEndCount"] = Array(runs.GroupBy(run => Int(run, "numBattlesWon")).OrderBy(group => group.Key)
                    .Select(group => (JsonNode)new JsonObject { ["count"] = group.Count(), ["battleIndex"] = group.Key })),
                ["battleEndList"] = Array(runs.Where(run => friendIds.Contains(Str(run, "platformUserId"))).GroupBy(run => Int(run, "numBattlesWon")).OrderBy(group => group.Key)
                    .Select(group => (JsonNode)new JsonObject
                    {
                        ["players"] = Array(group.GroupBy(run => Str(run, "platformUserId")).Select(runsOfOne => (JsonNode)new JsonObject
                        {
                            ["platformUserId"] = runsOfOne.Key,
                            ["platformUserDisplayName"] = Str(runsOfOne.Last(), "platformUserDisplayName"),
                        })),
                        ["battleIndex"] = group.Key,
                    })),
            };
        }

        /// <summary>Each player's best run of a challenge (clean runs only, or the friends' only, when asked), best score first.</summary>
        List<JsonObject> Ranked(string runType, string id, bool cleanOnly, string[] friendIds) =>
            Runs().Where(run => Str(run, "runType") == runType && Str(run, "challengeId") == id
                    && (!cleanOnly || Int(run, "numBattleRestarts") == 0 && Int(run, "numUndos") == 0)
                    && (friendIds == null || friendIds.Length == 0 || friendIds.Contains(Str(run, "platformUserId"))))
                .GroupBy(run => Str(run, "platformUserId"))
                .Select(runsOfOne => runsOfOne.OrderByDescending(run => Int(run, "score")).First())
                .OrderByDescending(run => Int(run, "score")).ToList();

        /// <summary>The runs kept, the last upload of each.</summary>
        IEnumerable<JsonObject> Runs() => kept["runs"].GroupBy(run => Str(run, "id")).Select(uploads => uploads.Last());

        /// <summary>A run as the game reads it back: the whole run where it was sent, else what its upload said of it.</summary>
        static JsonObject RunData(JsonObject run)
        {
            string sent = Str(run, "runDataJson");
            JsonObject data = sent.Length > 0 ? JsonNode.Parse(sent).AsObject() : new JsonObject();
            foreach (string field in new[] { "id", "platformUserId", "platformUserDisplayName", "runType", "challengeId", "score", "numBattlesWon", "runTime", "victory" })
                data[field] = run[field]?.DeepClone();
            data["numRestartsUsedThisRun"] = Int(run, "numBattleRestarts");
            data["numUndosUsedThisRun"] = Int(run, "numUndos");
            if (Str(data, "saveDate").Length == 0)
                data["saveDate"] = Str(run, "saveDate");
            return data;
        }

        /// <summary>A shared challenge by its code: one shared here, or a featured one.</summary>
        JsonObject Share(string code) =>
            kept["shares"].Concat(((JsonArray)Challenges()["featured"]).Cast<JsonObject>())
                .LastOrDefault(share => share["initiatorData"] is JsonObject initiator && Str(initiator, "shareCode") == code);

        JsonObject Challenges()
        {
            string file = Path.Combine(Folder, "challenges.json");
            return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)).AsObject() : new JsonObject { ["daily"] = new JsonArray(), ["featured"] = new JsonArray() };
        }

        /// <summary>Keeps what the game sent, with its attachments in a folder of their own.</summary>
        void Keep(string kind, JsonObject body, Dictionary<string, (string fileName, byte[] data)> files)
        {
            if (files.Count > 0)
            {
                string attachments = Path.Combine(Folder, kind, kept[kind].Count.ToString());
                Directory.CreateDirectory(attachments);
                foreach (var (name, file) in files)
                    File.WriteAllBytes(Path.Combine(attachments, Path.GetFileName(file.fileName.Length > 0 ? file.fileName : name)), file.data);
                body["attachments"] = Array(files.Keys.Select(name => (JsonNode)name));
            }
            kept[kind].Add(body);
            File.AppendAllText(Path.Combine(Folder, kind + ".jsonl"), body.ToJsonString() + "\n");
        }

        /// <summary>The JSON that the game sent: the body, or a multipart form's "content" section (its other sections are files).</summary>
        static JsonObject Body(HttpListenerRequest request, Dictionary<string, (string fileName, byte[] data)> files)
        {
            var stream = new MemoryStream();
            request.InputStream.CopyTo(stream);
            byte[] bytes = stream.ToArray();
            string contentType = request.ContentType ?? "";
            if (contentType.StartsWith("multipart/form-data"))
            {
                string boundary = "--" + contentType.Substring(contentType.IndexOf("boundary=") + 9).Trim('"');
                // Latin-1 keeps every byte as one character, so sections cut from the text are the bytes sent.
                foreach (string section in Encoding.Latin1.GetString(bytes).Split(boundary).Skip(1))
                {
                    int split = section.IndexOf("\r\n\r\n");
                    if (split < 0)
                        continue;
                    string head = section.Substring(0, split);
                    files[Regex.Match(head, "(?<!file)name=\"([^\"]*)\"").Groups[1].Value] =
                        (Regex.Match(head, "filename=\"([^\"]*)\"").Groups[1].Value, Encoding.Latin1.GetBytes(section.Substring(split + 4, section.Length - split - 6)));
                }
                bytes = files.Remove("content", out var content) ? content.data : new byte[0];
            }
            string json = Encoding.UTF8.GetString(bytes);
            return string.IsNullOrWhiteSpace(json) ? new JsonObject() : JsonNode.Parse(json).AsObject();
        }

        static string[] Ids(JsonObject body) => (body["friendIds"] as JsonArray ?? new JsonArray()).Select(id => (string)id).ToArray();

        static JsonArray Array(IEnumerable<JsonNode> items) => new JsonArray(items.ToArray());

        static string Str(JsonObject json, string key) => json[key] is JsonValue value && value.TryGetValue(out string text) ? text : "";

        static int Int(JsonObject json, string key) => json[key] is JsonValue value && value.TryGetValue(out int number) ? number : 0;

        static JsonObject Message(string message) => new JsonObject { ["message"] = message };
    }
}
