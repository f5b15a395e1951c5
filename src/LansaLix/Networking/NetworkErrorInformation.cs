/*
 * Captures the outcome of a failed UnityWebRequest in an immutable value and classifies it. The
 * constructor copies the status code, the result kind and the error string, and tries to parse the
 * response body as ApiErrorData. The predicates then test either the status code or lowercase
 * substrings of the parsed message. GetResponseLocalizationKey picks a user-facing message key
 * from those predicates in a fixed priority order.
 */
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.Networking;

// ReSharper disable once CheckNamespace
namespace LansaLix.Networking
{
  public struct NetworkErrorInformation
  {
    /// <summary>
    /// These constants are lowercase because the predicates lowercase the server message before
    /// searching, which makes the match case-insensitive.
    /// </summary>
    public const string TokenExpiredErrorMessage = "token expired";
    public const string TokenInvalidErrorMessage = "valid authentication token";
    public const string PolicyFailureErrorMessage = "policy failure";
    const string TokenSteamAuthenticationErrorMessage = "steam authentication";
    public const string InvalidGameVersionErrorMessage = "game version";

    /// <summary>
    /// Matched against the error key, not the message, and without lowercasing, so the key must
    /// appear in exactly this case.
    /// </summary>
    const string ErrorResponseKeyDlcRequiredKey = "DLC_REQUIRED";
    const string ChallengeStartTimePassed = "start time has passed";
    const string AuthorizationHeaderErrorMessage = "authorization header";

    // We're appending our own codes to server error codes, which start in the 400-500 ranges.
    // We don't want to invade that space as we might accidently start conflicting.
    const int RESPONSE_CODE_NO_NETWORK = -1;
    const int RESPONSE_CODE_NO_NETWORK_ACCOUNT = -2;

    // Public Data Members

    public readonly long responseCode;
    public readonly bool isHttpError;
    public readonly bool isNetworkError;
    public readonly string response;
    public readonly ApiErrorData apiErrorData;

    // Creation

    public NetworkErrorInformation(UnityWebRequest request)
    {
      // A null request is treated as no network: the code becomes -1 and both result flags stay
      // false.
      responseCode = request?.responseCode ?? RESPONSE_CODE_NO_NETWORK;
      isHttpError = request != null && request.result == UnityWebRequest.Result.ProtocolError;
      isNetworkError = request != null && request.result == UnityWebRequest.Result.ConnectionError;
      response = request?.error != null ? string.Copy(request.error) : string.Empty;
      apiErrorData = null;

      try
      {
        if (request != null)
        {
          // A body that fails to parse leaves apiErrorData null, so every message and key
          // predicate then returns false instead of throwing.
          apiErrorData = JsonUtility.FromJson<ApiErrorData>(request.downloadHandler.text);
        }
      }
      catch (System.Exception e)
      {
        Log.Warning(LogGroups.Network, "Could not parse API error response data: " + request.downloadHandler?.text + "\n\n" + e, LogOptions.None);
      }
    }

    // Creation

    private NetworkErrorInformation(long responseCode) : this(default(UnityWebRequest))
    {
      // Runs after the null-request constructor has set the code to -1, and replaces it with the
      // given code.
      this.responseCode = responseCode;
    }

    // Creation

    public static NetworkErrorInformation CreateForNoNetworkAccount()
    {
      return new NetworkErrorInformation(RESPONSE_CODE_NO_NETWORK_ACCOUNT);
    }

    // Public Functions

    public bool IsNoNetworkConnectivity()
    {
      // A -2 code from CreateForNoNetworkAccount does not count here, since its result flags are
      // false and its code is not -1.
      return responseCode == RESPONSE_CODE_NO_NETWORK || isNetworkError;
    }

    public bool IsNoNetworkAccount()
    {
      return responseCode == RESPONSE_CODE_NO_NETWORK_ACCOUNT;
    }

    public bool IsAuthenticationTokenExpired()
    {
      return apiErrorData?.GetMessage()?.ToLowerInvariant().Contains(TokenExpiredErrorMessage) == true;
    }

    public bool IsAuthenticationTokenInvalid()
    {
      return apiErrorData?.GetMessage()?.ToLowerInvariant().Contains(TokenInvalidErrorMessage) == true;
    }

    public bool IsSteamAuthenticationFailure()
    {
      return apiErrorData?.GetMessage()?.ToLowerInvariant().Contains(TokenSteamAuthenticationErrorMessage) == true;
    }
    public bool HasChallengeStartTimePassed()
    {
      return apiErrorData?.GetMessage()?.ToLowerInvariant().Contains(ChallengeStartTimePassed) == true;
    }

    public bool IsAuthorizationHeaderError()
    {
      return apiErrorData?.GetMessage()?.ToLowerInvariant().Contains(AuthorizationHeaderErrorMessage) == true;
    }

    public bool IsInvalidGameVersionError()
    {
      return apiErrorData?.GetMessage()?.ToLowerInvariant().Contains(InvalidGameVersionErrorMessage) == true;
    }

    public bool IsDlcRequiredError()
    {
      return apiErrorData?.GetKey()?.Contains(ErrorResponseKeyDlcRequiredKey) == true;
    }

    public bool IsDataNotFound()
    {
      return responseCode == 404;
    }

    public bool IsServiceUnavailable()
    {
      return responseCode == 503;
    }

    public bool IsTimeout()
    {
      // Example: a 504 counts, and so does any status whose error text contains the timeout
      // phrase. The phrase match is case-sensitive.
      return responseCode == 504 || (response != null && response.Contains("Request timeout"));
    }

    public bool IsRateLimited()
    {
      return responseCode == 429;
    }

    public bool AllowSaveRetry()
    {
      // Every code except 400 and 500 permits a retry, including the negative no-network codes.
      return responseCode != 400 && responseCode != 500;
    }

    public string GetResponseLocalizationKey(string defaultFallbackKey = null)
    {
      // The checks run in priority order. A 500 whose message mentions the game version yields
      // Message_UpdateRequired, and a 504 yields the connection-check key before the server-error
      // check is reached. When nothing matches, the method returns defaultFallbackKey, which may
      // be null.
      if (IsInvalidGameVersionError())
      {
        return "Message_UpdateRequired";
      }
      else if (IsNoNetworkAccount())
      {
        return "Message_Network_AccountRequired".GetLocKeyForPlatform();
      }
      else if (IsTimeout() || IsNoNetworkConnectivity())
      {
        return "Message_Network_ConnectionCheck";
      }
      else if (IsServiceUnavailable() || responseCode == 500)
      {
        return "Message_Network_ServerError";
      }
      else if (IsDlcRequiredError())
      {
        return "Message_DLC_Railforged_Required";
      }
      else
      {
        return defaultFallbackKey;
      }
    }
  }
}
