/*
 * Sends backend GET and POST calls through UnityWebRequest and passes the reply text or an error
 * to callbacks. Get and Post resolve the route and answer from an in-memory cache when the policy
 * has a positive TTL and a live entry exists. Otherwise CallNetwork crafts the payload, checks
 * network availability on the asynchronous path and fetches a token unless auth is skipped.
 * CreateWebRequest attaches headers and body, and AfterRequestHandler updates player messages,
 * caches, logs failures and disposes the request. HandleFailure retries once with a refetched
 * token on auth errors and marks the network offline on connectivity errors.
 */
using Assets.Scripts.Networking;
using LansaLix.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace LansaLix.Networking
{
    /// <summary>
    /// Module containing public functions to make network calls.
    /// </summary>
    public static class NetworkCaller
    {
        /// <summary>
        /// Shared buffer for GetApiRoute. It is cleared at the start of each call, and only the
        /// string it returns is kept.
        /// </summary>
        private static StringBuilder stringBuilder = new StringBuilder();
        private const string BuildNumberRequestHeader = "LansaLix-BuildNumber";
        private const string EnvironmentAuthorizationRequestHeader = "LansaLix-Environment-AuthKey";
        private const string PlatformAuthorizationRequestHeader = "LansaLix-Platform-AuthKey";
        private const string InstalledDlcsRequestHeader = "LansaLix-Installed-DLCs";
        private const string AuthorizationRequestHeader = "Authorization";
        private const string AuthorizationRequestBearerPrefix = "Bearer";
        /// <summary>
        /// Cached reply text, grouped first by the policy's cache id and then by the lower-cased
        /// address plus the policy's custom key.
        /// </summary>
        private static readonly Dictionary<HadesNetworkCaller.CachePolicyKey, Dictionary<string, ResponseCache>> responseCache 
                = new Dictionary<HadesNetworkCaller.CachePolicyKey, Dictionary<string, ResponseCache>>();
        /// <summary>
        /// Replaced whenever a successful reply parses as a player-messages response. It starts as
        /// an empty array, so HasNewPlayerMessage can scan it without a null check.
        /// </summary>
        public static PlayerMessage[] PlayerMessages { get; private set; } = new PlayerMessage[0];
        /// <summary>
        /// The asynchronous path sets this from the platform availability result, and HandleFailure
        /// forces it true on service-unavailable, timeout or no-connectivity errors. Only a later
        /// Online availability result sets it back to false.
        /// </summary>
        public static bool NetworkOffline { get; private set; } = false; // default network to online
        /// <summary>
        /// UnityWebRequest.timeout is measured in seconds.
        /// </summary>
        private const int MAX_TIMEOUT = 30; // 30 seconds

        public static bool HasNewPlayerMessage()
        {
            foreach (var message in PlayerMessages)
            {
                if (message.IsNew)
                {
                    return true;
                }
            }

            return false;
        }

        private class ResponseCache
        {
            public string ResponseText { get; set; } = "";
            /// <summary>
            /// Compared against DateTime.UtcNow. Stale entries are removed only when looked up, or
            /// evicted when their cache id reaches its entry limit.
            /// </summary>
            public DateTime Expiration { get; set; }
        }

        /// <summary>
        /// Caching is on only when ttl, in seconds, is above zero. count caps the entries held per
        /// cacheId, and zero or less means no cap. customKey is appended to the address so one
        /// endpoint can hold several entries.
        /// </summary>
        public struct CachePolicy
        {
            public HadesNetworkCaller.CachePolicyKey cacheId;
            public int ttl;
            public int count;
            public string customKey;
        }

        /// <summary>
        /// The internal form of a request once route and method are resolved. Its onFailure is the
        /// HandleFailure wrapper built in Get or Post, not the caller's own callback.
        /// </summary>
        private struct CallNetworkParams
        {
            public string endpoint;
            public object toSend;
            public string requestMethod;
            public string authorizationToken;
            public Action<string> onSuccess;
            public Action<NetworkErrorInformation> onFailure;
            public List<FormDataFile> formDataFiles;
            public CachePolicy cachePolicy;
            public bool wasExplicitUserAction;
        }

        public struct NetworkRequest
        {
            public string endpoint;
            public string apiKey;
            public string authorizationToken;
            /// <summary>
            /// Set before the single token-refresh retry, so a second auth failure is reported
            /// instead of retried again.
            /// </summary>
            public bool didAuthorizationTokenRefresh;

            public object toSend;


            // +++ optional params below

            public string version;

            public Action<string> onSuccess ;
            public Action<NetworkErrorInformation> onFailure ;

            public List<FormDataFile> formDataFiles;
            public CachePolicy cachePolicy;
            public bool wasExplicitUserAction;
        }

        /// <summary>
        /// Check that a given UnityWebRequest is a successful request based its response code and result
        /// </summary>
        /// <param name="request">Request that's already complete (does not check that)</param>
        /// <returns>True if the request was successful</returns>
        private static bool IsRequestSuccessful(this UnityWebRequest request) {
            // A protocol or connection error result fails outright. Otherwise only 2xx codes
            // count: 204 passes, while 304 fails.
            if (request.result == UnityWebRequest.Result.ProtocolError || request.result == UnityWebRequest.Result.ConnectionError)
            {
                return false;
            }

            long responseCode = request.responseCode;
            return responseCode >= 200 && responseCode < 300;
        }

        /// <summary>
        /// Creates the request that will later be sent and crafts all the headers, downloaders, and uploaders necessary to call
        /// the network for the given params
        /// </summary>
        /// <param name="endpoint">The endpoint we will hit</param>
        /// <param name="payload">The payload to send, as a string</param>
        /// <param name="requestMethod">The HTTP method we're interested in (GET, POST, PUT, etc)</param>
        /// <param name="authorizationToken"></param>
        /// <returns></returns>
        private static UnityWebRequest CreateWebRequest(string endpoint, string payload, string requestMethod, MimeType mimeType, string authorizationToken = "", List<FormDataFile> formDataFiles = null) {
            // Buffers the whole reply so AfterRequestHandler can read it as text.
            var downloadHandler = new DownloadHandlerBuffer();

            UnityWebRequest webRequest = null;
            //Form data body requires special request creation
            if (mimeType == MimeType.FormData && formDataFiles != null)
            {
                // The payload travels as the Content section, followed by one file section for
                // each form file.
                List<IMultipartFormSection> multipartForms = new List<IMultipartFormSection>() { new MultipartFormDataSection(MultipartFormDataKey.Content.GetName(), payload) };
                foreach (var file in formDataFiles)
                {
                    // Files without bytes are skipped rather than sent as empty sections.
                    if (file.Bytes != null)
                    {
                        // The key gives both the form field name and the file's content type.
                        var formDataFileKeyString = file.Key.GetName();
                        var contentType = file.Key.GetContentType();
                        var uploadData = new MultipartFormFileSection(formDataFileKeyString, file.Bytes, file.FileName, contentType);
                        if (file.Key == MultipartFormDataKey.Screenshot)
                        {
                            Log.Info(LogGroups.Network, $"Screenshot size in BackendNetworkCaller.CreateWebRequest: {uploadData.sectionData.Length}");
                        }
                        multipartForms.Add(uploadData);
                    }
                }

                // Every multipart request is built with UnityWebRequest.Post, so requestMethod is
                // not applied on this path.
                webRequest = UnityWebRequest.Post(endpoint, multipartForms);
            }
            else
            {
                webRequest = new UnityWebRequest(endpoint, requestMethod);
            }


            webRequest.downloadHandler = downloadHandler;
            // The request owns its handlers, so disposing it in AfterRequestHandler also releases
            // the buffers.
            webRequest.disposeDownloadHandlerOnDispose = true;
            webRequest.disposeUploadHandlerOnDispose = true;
            webRequest.timeout = MAX_TIMEOUT;

            webRequest.SetRequestHeader(BuildNumberRequestHeader, AppManager.BuildNumber);
            // With an empty token this still sends the bearer prefix followed by a space.
            webRequest.SetRequestHeader(AuthorizationRequestHeader, $"{AuthorizationRequestBearerPrefix} {authorizationToken}");
            // A null environment key is sent as an empty header value.
            webRequest.SetRequestHeader(EnvironmentAuthorizationRequestHeader, AppManager.EnvironmentConfig.EnvironmentAuthenticationKey ?? string.Empty);

            if (AppManager.PlatformServices != null)
            {
                // The pooled list goes back to the pool when the using scope ends. Here it
                // collects the names of installed DLCs.
                using var _listPooledObject = GenericPools.GetList(out List<string> list);

                var playerSecret = AppManager.PlatformServices.GetAuthenticationToken();
                // The platform token is sent on every request whenever platform services exist.
                webRequest.SetRequestHeader(PlatformAuthorizationRequestHeader, playerSecret);

                if (AppManager.PlatformServices.IsDlcInstalled(DLC.Railforged))
                {
                    list.Add(DLC.Railforged.ToString());
                }
                // Names are joined with commas, and with none installed the header value is empty.
                webRequest.SetRequestHeader(InstalledDlcsRequestHeader, string.Join(",", list));
            }

            // A raw body is attached only when there is a payload and no form file list, since a
            // multipart request already carries the payload as a section. GET calls have no
            // payload and so send no body.
            if (!string.IsNullOrEmpty(payload) && formDataFiles == null)
            {
                var uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(payload));
                // The content type follows the mime type chosen in CraftPayload.
                uploadHandler.contentType = mimeType.Evaluate();
                webRequest.uploadHandler = uploadHandler;
            }
            
            return webRequest;
        }

        private static void AfterRequestHandler(UnityWebRequest request, Action<string> onSuccess = null, Action<NetworkErrorInformation> onFailure = null, CachePolicy cachePolicy = default)
        {
            if (IsRequestSuccessful(request))
            {
                try
                {
                    // Every successful reply is checked for player messages. JsonUtility throws
                    // ArgumentException on text that is not a JSON object, and the catch below
                    // absorbs that.
                    var playerMessages = JsonUtility.FromJson<PlayerMessagesWrapper>(request.downloadHandler.text);
                    if (playerMessages != null && playerMessages.IsPlayerMessagesResponse)
                    {
                        PlayerMessages = playerMessages.PlayerMessages;
                    }
                }
                catch (ArgumentException)
                {
                    // Replies that are not a JSON object are not player messages.
                }

                // Callbacks get only the text, because the request is disposed at the end of this
                // method.
                onSuccess?.Invoke(request.downloadHandler.text);
                // Caching runs after onSuccess, and only for a positive TTL.
                if (cachePolicy.ttl > 0)
                {
                    CacheResponse(request, cachePolicy);
                }
            }
            else
            {
                // The error object goes to the caller, while the log line combines method, error,
                // address, status code and body.
                var networkErrorInformation = new NetworkErrorInformation(request);
                var completeMessage = $"[{request.method}] '{request.error}' response from '{request.uri}' (code: {request.responseCode}, text: '{request.downloadHandler?.text}')";

                // Failures judged routine, such as token refreshes, rate limits and known
                // not-found routes, are logged at info level instead of as errors.
                if (ShouldLogErrorOnFailedRequest(request, networkErrorInformation))
                {
                    Log.Error(LogGroups.Network, completeMessage);
                }
                else
                {
                    Log.Info(LogGroups.Network, completeMessage);
                    Debug.LogError($"{completeMessage}");
                }

                // This is the wrapper from Get or Post, so every failure goes through
                // HandleFailure.
                onFailure?.Invoke(networkErrorInformation);
            }

            request.Dispose();
        }

        private static void CacheResponse(UnityWebRequest request, CachePolicy cachePolicy)
        {
            // A cache id's dictionary is created on first use.
            if (!responseCache.ContainsKey(cachePolicy.cacheId))
            {
                responseCache.Add(cachePolicy.cacheId, new Dictionary<string, ResponseCache>());
            }

            var endpointCache = responseCache[cachePolicy.cacheId];
            var cacheKey = request.uri.ToString().ToLowerInvariant() + cachePolicy.customKey;
            // An existing entry for the key is left as it is, keeping its original expiry.
            if (!endpointCache.ContainsKey(cacheKey))
            {
                // A full capped cache evicts the entry with the earliest expiry first. For
                // example, with count 2 and entries expiring in 10 s and 50 s, the 10 s entry is
                // removed to make room.
                if (cachePolicy.count > 0 && endpointCache.Count >= cachePolicy.count)
                {
                    var oldest = endpointCache.OrderBy(c => c.Value.Expiration).First();
                    endpointCache.Remove(oldest.Key);
                }

                endpointCache.Add(cacheKey, new ResponseCache {
                    ResponseText = request.downloadHandler.text,
                    Expiration = DateTime.UtcNow.AddSeconds(cachePolicy.ttl) // utc is important, otherwise the check against it never expires
                });
            }
        }

        /// <summary>
        /// Returns null on a miss. An expired entry is deleted and also treated as a miss.
        /// </summary>
        private static string CheckResponseCache(string endpoint, CachePolicy cachePolicy)
        {
            string cachedResponseText = null;
            if (responseCache.ContainsKey(cachePolicy.cacheId))
            {
                var endpointCache = responseCache[cachePolicy.cacheId];
                var cacheKey = endpoint.ToLowerInvariant() + cachePolicy.customKey;
                if (endpointCache.ContainsKey(cacheKey))
                {
                    // Expiry is inclusive: an entry whose expiration equals now is already stale.
                    if (endpointCache[cacheKey].Expiration <= DateTime.UtcNow)
                    {
                        endpointCache.Remove(cacheKey);
                    }
                    else
                    {
                        cachedResponseText = endpointCache[cacheKey].ResponseText;
                    }
                }
            }

            return cachedResponseText;
        }

        private static void CallNetworkAsynchronous(CallNetworkParams callNetworkParams, string jsonData, MimeType mimeType) {
            var webRequest = CreateWebRequest(callNetworkParams.endpoint, jsonData, callNetworkParams.requestMethod, mimeType, callNetworkParams.authorizationToken, callNetworkParams.formDataFiles);
            var async =  webRequest.SendWebRequest();
            // AfterRequestHandler runs when the operation completes, and it also disposes the
            // request.
            async.completed += (async) => AfterRequestHandler(webRequest, callNetworkParams.onSuccess, callNetworkParams.onFailure, callNetworkParams.cachePolicy);
        }

        private static void CallNetworkSynchronous(CallNetworkParams callNetworkParams, string jsonData, MimeType mimeType) {
            var webRequest = CreateWebRequest(callNetworkParams.endpoint, jsonData, callNetworkParams.requestMethod, mimeType, callNetworkParams.authorizationToken, callNetworkParams.formDataFiles);
            webRequest.SendWebRequest();
            // Blocks the calling thread in a busy loop until the request finishes, then handles
            // the result inline.
            do {
                // spin here until the network call finishes
            } while (!webRequest.isDone);
            AfterRequestHandler(webRequest, callNetworkParams.onSuccess, callNetworkParams.onFailure, callNetworkParams.cachePolicy);
        }

        // in cases where there is a string as the payload, it is assumed to be a json directly and not as a parseable object
        private static string CraftPayload(out MimeType mimeType, object toSend = null, List<FormDataFile> formDataFiles = null) {
            // A string payload is sent as it is with MimeType.TextPlain, not serialized again.
            if (toSend != null && toSend is string) {
                mimeType = MimeType.TextPlain;
                return toSend as string;
            }
            else if (toSend != null) {

                // Objects are serialized with JsonUtility. Attaching form files makes the request
                // multipart form data, with the JSON as its Content section.
                mimeType = formDataFiles != null ? MimeType.FormData : MimeType.ApplicationJson;
                return JsonUtility.ToJson(toSend);
            }
            
            // No payload gives an empty string, which CreateWebRequest treats as no body.
            mimeType = MimeType.TextPlain;
            return string.Empty;
        }

        private static void CallNetwork(CallNetworkParams callNetworkParams, bool isSynchronous, bool skipAuth){
            // The payload is crafted once, before any token fetch, and the callbacks below reuse
            // it.
            string payload = CraftPayload(out var mimeType, callNetworkParams.toSend, callNetworkParams.formDataFiles);
            
            // The synchronous path skips the availability check and leaves NetworkOffline
            // unchanged.
            if (isSynchronous)
            { 
                if (skipAuth)
                {
                    CallNetworkSynchronous(callNetworkParams, payload, mimeType);
                }
                else
                {
                    // The token lookup receives onFailure, so a token failure goes through
                    // HandleFailure just like a failed call.
                    TitanAuthorization.GetAuthorizationToken(callNetworkParams.wasExplicitUserAction, (token) =>
                    {
                        callNetworkParams.authorizationToken = token;
                        CallNetworkSynchronous(callNetworkParams, payload, mimeType);
                    }, callNetworkParams.onFailure);
                }
            }
            else
            {
                // Asynchronous calls first ask the platform whether the network is usable, and
                // that answer also updates NetworkOffline.
                AppManager.PlatformServices.GetNetworkAvailability(callNetworkParams.wasExplicitUserAction, (networkAvailability) =>
                {
                    NetworkOffline = networkAvailability != NetworkAvailabilityResponse.Online;
                    switch(networkAvailability)
                    {
                        case NetworkAvailabilityResponse.Online:
                            if (skipAuth)
                            {
                                CallNetworkAsynchronous(callNetworkParams, payload, mimeType);
                            }
                            else
                            {
                                TitanAuthorization.GetAuthorizationToken(callNetworkParams.wasExplicitUserAction, (token) =>
                                {
                                    callNetworkParams.authorizationToken = token;
                                    CallNetworkAsynchronous(callNetworkParams, payload, mimeType);
                                }, callNetworkParams.onFailure);
                            }
                            break;
                       case NetworkAvailabilityResponse.RequireOnlineAccount:
                            // No request is made; the failure callback gets a no-account error.
                            callNetworkParams.onFailure?.Invoke(NetworkErrorInformation.CreateForNoNetworkAccount());
                            break;
                       case NetworkAvailabilityResponse.Offline:
                            // No request is made; the error is built without a request.
                            callNetworkParams.onFailure?.Invoke(new NetworkErrorInformation(null));
                            break;
                    }
                });
            }
        }

        private static void HandleFailure(NetworkErrorInformation errorInformation, NetworkRequest input, string apiRootOverride, bool isSynchronous, bool skipAuth, Action<NetworkRequest, string, bool, bool> onRetry)
        {
            // Auth failures get one retry: the token is force-refetched and the same input is
            // rerun through onRetry, which is Get or Post.
            if(errorInformation.IsAuthenticationTokenExpired() ||
                errorInformation.IsAuthorizationHeaderError() ||
                errorInformation.IsAuthenticationTokenInvalid()){
                // Skipped when auth is off or this input has already retried, so a second auth
                // failure falls through to the normal failure path.
                if (!skipAuth && !input.didAuthorizationTokenRefresh)
                {
                    input.didAuthorizationTokenRefresh = true;
                    TitanAuthorization.ForceRefetchAuthorizationToken(input.wasExplicitUserAction, (token) =>
                        {
                            input.authorizationToken = token;
                            onRetry?.Invoke(input, apiRootOverride, isSynchronous, skipAuth);
                        }, (_) => input.onFailure?.Invoke(errorInformation));

                    // onFailure is not called here, because the retry reports its own result.
                    return;
                }
            }
            if (errorInformation.IsServiceUnavailable() || errorInformation.IsTimeout() || errorInformation.IsNoNetworkConnectivity())
            {
                // The flag stays set until a later asynchronous availability check returns Online.
                NetworkOffline = true;
            }

            // Reached for every failure that is not retried, including auth errors once the single
            // retry has been used.
            input.onFailure?.Invoke(errorInformation);
        }

        private static bool ShouldLogErrorOnFailedRequest(UnityWebRequest request, NetworkErrorInformation networkErrorInformation)
        {
            // The body is checked first. Only when the body is empty is the error string checked
            // for an unknown error.
            if (!string.IsNullOrEmpty(request.downloadHandler?.text))
            {
                var requestText = request.downloadHandler.text;
                // Matching is case-insensitive, since both sides are lower-cased.
                if (requestText.ToLowerInvariant().Contains("token expired".ToLowerInvariant()) ||
                    requestText.ToLowerInvariant().Contains("policy failure".ToLowerInvariant()))
                {
                    // Token expired often is just a normal step of getting a new token, so don't log these as error
                    return false;
                }
            }
            // Unknown error seems to also be bogus, returned a lot for errors from unity trying to parse bad payloads back from the server
            // that are mostly caused by bad routes (caught in other checks).  Let's be wary of any "Unknown error" in response returns and disregard
            // logging them
            else if (request.error.Contains("unknown error", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Any address that contains "errors" or "warnings", in any case, matches here, so
            // other routes with those words are excluded too.
            if (request.url.Contains("errors", StringComparison.OrdinalIgnoreCase) ||
                request.url.Contains("warnings", StringComparison.OrdinalIgnoreCase))
            {
                // Avoid logging error when the error route itself fails
                return false;
            }

            // A not-found on challenges/share for any method, or on gameruns for GET only, counts
            // as routine, as do connectivity, timeout and rate-limit errors.
            if (request.url.Contains("challenges/share", StringComparison.OrdinalIgnoreCase) && networkErrorInformation.IsDataNotFound() ||
                (request.method == UnityWebRequest.kHttpVerbGET && // Only treat this case as a non-error for GET requests, POST can expect to 404
                 request.url.Contains("gameruns", StringComparison.OrdinalIgnoreCase) && networkErrorInformation.IsDataNotFound()) ||
                networkErrorInformation.IsNoNetworkConnectivity() || networkErrorInformation.IsTimeout() || networkErrorInformation.IsRateLimited())
            {
                // Some errors accompany normal game operation and are not error level concerns
                return false;
            }

            return true;
        }

        /// <summary>
        /// Get passes itself as the retry target, so an auth retry reruns the whole method, cache
        /// check included, with the refreshed token.
        /// </summary>
        public static void Get(NetworkRequest input, string apiRootOverride = "", bool isSynchronous = false, bool skipAuth = false) {
            var endpoint = GetApiRoute(input.endpoint, input.version, apiRootOverride);
            
            string cacheResponse = null;
            if (input.cachePolicy.ttl > 0)
            {
                // This is a requested GET request, so check if we have a cached response for this endpoint
                cacheResponse = CheckResponseCache(endpoint, input.cachePolicy);
            }

            // A cache hit calls onSuccess at once on the caller's thread, with no request and no
            // player-message update. An empty cached text counts as a miss.
            if (!string.IsNullOrEmpty(cacheResponse))
            {
                input.onSuccess?.Invoke(cacheResponse);
            }
            else
            {
                // GET carries no payload or form files, so CraftPayload yields an empty body.
                var callNetworkParams = new CallNetworkParams
                {
                    endpoint = endpoint,
                    requestMethod = UnityWebRequest.kHttpVerbGET,
                    authorizationToken = input.authorizationToken,
                    onSuccess = input.onSuccess,
                    onFailure = (errorInformation) => HandleFailure(errorInformation, input, apiRootOverride, isSynchronous, skipAuth, Get),
                    cachePolicy = input.cachePolicy,
                    wasExplicitUserAction = input.wasExplicitUserAction
                    
                };
                CallNetwork(callNetworkParams, isSynchronous, skipAuth);
            }
        }

        /// <summary>
        /// Same flow as Get, but the payload and form files are passed on and Post is the retry
        /// target.
        /// </summary>
        public static void Post(NetworkRequest input, string apiRootOverride = "", bool isSynchronous = false, bool skipAuth = false)
        {
            string endpoint = GetApiRoute(input.endpoint, input.version, apiRootOverride);

            string cachedResponse = null;
            if (input.cachePolicy.ttl > 0)
            {
                // This is a requested POST request, so check if we have a cached response for this endpoint
                cachedResponse = CheckResponseCache(endpoint, input.cachePolicy);
            }

            if(!string.IsNullOrEmpty(cachedResponse))
            {
                // A cache hit returns the stored reply without sending this payload at all.
                input.onSuccess?.Invoke(cachedResponse);
            }
            else
            {
                var callNetworkParams = new CallNetworkParams
                {
                    endpoint = endpoint,
                    toSend = input.toSend,
                    requestMethod = UnityWebRequest.kHttpVerbPOST,
                    authorizationToken = input.authorizationToken,
                    onSuccess = input.onSuccess,
                    onFailure = (errorInformation) => HandleFailure(errorInformation, input, apiRootOverride, isSynchronous, skipAuth, Post),
                    formDataFiles = input.formDataFiles,
                    cachePolicy = input.cachePolicy,
                    wasExplicitUserAction = input.wasExplicitUserAction
                };

                CallNetwork(callNetworkParams, isSynchronous, skipAuth);
            }
        }

        /// <summary>
        /// Returns a route to the endpoint. You probably wanna call this!
        /// </summary>
        /// <param name="endpoint">The target endpoint to route to</param>
        /// <returns>The fully resolved routed based upon configuration and parameters provided</returns>
        private static string GetApiRoute(string endpoint, string version = "", string apiRootOverride = "") {
            // Clearing first matters because every call shares the builder.
            stringBuilder.Clear();
            // A blank or whitespace override falls back to the configured API root.
            stringBuilder.Append(!string.IsNullOrWhiteSpace(apiRootOverride) ? apiRootOverride : AppManager.EnvironmentConfig.ApiRoot);

            // With no endpoint only the root is returned and the version is ignored. For example,
            // root R, version v2 and endpoint runs give R/v2/runs, and an empty version gives
            // R/runs.
            if (!string.IsNullOrEmpty(endpoint))
            {
                if (!string.IsNullOrEmpty(version))
                {
                    stringBuilder.Append("/");
                    stringBuilder.Append(version);
                }

                stringBuilder.Append("/");
                stringBuilder.Append(endpoint);
            }

            return stringBuilder.ToString();
        }
    }
}
