/*
 * Caches one authorization token from HadesNetworkCaller and coalesces concurrent requests. A
 * request reuses the cached token only while AnalyticsManager.ApiAuthorizationData equals the
 * value sent with the last fetch; otherwise it fetches. While a fetch is in flight, further
 * callers are queued, and on completion every queued success or failure callback gets the same
 * result, each in its own try block so one throw cannot stop the rest.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using LansaLix.Networking;

public static class TitanAuthorization
{
	private static string cachedAuthorizationToken;

	private static bool isRequestInFlight;

	/// <summary>
	/// Auth data sent with the last fetch; any change in AnalyticsManager's data makes
	/// GetAuthorizationToken bypass the cached token.
	/// </summary>
	private static ApiAuthorizationData previousApiAuthData;

	private static List<(Action<string> onSuccess, Action<NetworkErrorInformation> onFailure)> queuedRequests = new List<(Action<string> onSuccess, Action<NetworkErrorInformation> onFailure)>();

	/// <summary>
	/// True with no cached token or while a fetch is in flight, even if an older token is cached.
	/// </summary>
	public static bool IsAuthorizationTokenPending
	{
		get
		{
			if (string.IsNullOrEmpty(cachedAuthorizationToken))
			{
				return true;
			}
			if (isRequestInFlight)
			{
				return true;
			}
			return false;
		}
	}

	public static void GetAuthorizationToken(bool wasExplicitUserAction, Action<string> onSuccess, Action<NetworkErrorInformation> onFailure = null)
	{
		if (!string.IsNullOrEmpty(cachedAuthorizationToken) && previousApiAuthData == AnalyticsManager.ApiAuthorizationData)
		{
			onSuccess(cachedAuthorizationToken);
		}
		else
		{
			FetchAuthorizationToken(wasExplicitUserAction, onSuccess, onFailure);
		}
	}

	/// <summary>
	/// Skips the cache check; if a fetch is already in flight, the callbacks join its queue instead
	/// of starting another.
	/// </summary>
	public static void ForceRefetchAuthorizationToken(bool wasExplicitUserAction, Action<string> onSuccess, Action<NetworkErrorInformation> onFailure)
	{
		FetchAuthorizationToken(wasExplicitUserAction, onSuccess, onFailure);
	}

	private static void FetchAuthorizationToken(bool wasExplicitUserAction, Action<string> onSuccess, Action<NetworkErrorInformation> onFailure)
	{
		if (isRequestInFlight)
		{
			// Queued callers keep only their callbacks; their wasExplicitUserAction value is not
			// passed on.
			queuedRequests.Add((onSuccess, onFailure));
			return;
		}
		isRequestInFlight = true;
		// previousApiAuthData is recorded when the request starts, so a data change during the
		// fetch still causes a refetch on the next call.
		HadesNetworkCaller.GetAuthorizationToken(previousApiAuthData = AnalyticsManager.ApiAuthorizationData, delegate(string token)
		{
			Log.Debug(LogGroups.Network, "FetchAuthorizationToken finished successfully");
			cachedAuthorizationToken = token;
			using (GenericPools.GetList<Exception>(out var exceptions))
			{
				// The queue is cleared and the flag reset before dispatch. A callback that
				// requests a token during dispatch starts a fresh fetch rather than being queued
				// and lost.
				var pendingRequests = queuedRequests.ToArray();
				queuedRequests.Clear();
				isRequestInFlight = false;
				try
				{
					onSuccess(token);
				}
				catch (Exception exception)
				{
					exceptions.Add(exception);
				}
				foreach (var queuedRequest in pendingRequests)
				{
					try
					{
						queuedRequest.onSuccess(token);
					}
					catch (Exception exception)
					{
						exceptions.Add(exception);
					}
				}
				// Two or more exceptions are logged as one AggregateException, a single one is
				// logged directly, and none logs nothing; none is rethrown.
				switch (exceptions.Count)
				{
				default:
					Log.Error(LogGroups.Network, "Exceptions caught in FetchAuthorizationToken: " + new AggregateException("Exceptions from FetchAuthorizationToken", exceptions));
					break;
				case 1:
					Log.Error(LogGroups.Network, "Exception caught in FetchAuthorizationToken: " + exceptions[0]);
					break;
				case 0:
					break;
				}
			}
		}, delegate(NetworkErrorInformation error)
		{
			Log.Debug(LogGroups.Network, $"FetchAuthorizationToken failed: {error}");
			using (GenericPools.GetList<Exception>(out var exceptions))
			{
				var pendingRequests = queuedRequests.ToArray();
				queuedRequests.Clear();
				isRequestInFlight = false;
				try
				{
					// Failure callbacks are optional, so null ones are skipped, and the cached
					// token is left unchanged.
					onFailure?.Invoke(error);
				}
				catch (Exception exception)
				{
					exceptions.Add(exception);
				}
				foreach (var queuedRequest in pendingRequests)
				{
					try
					{
						queuedRequest.onFailure?.Invoke(error);
					}
					catch (Exception exception)
					{
						exceptions.Add(exception);
					}
				}
				switch (exceptions.Count)
				{
				default:
					Log.Error(LogGroups.Network, "Exceptions caught in FetchAuthorizationToken: " + new AggregateException("Exceptions from FetchAuthorizationToken", exceptions));
					break;
				case 1:
					Log.Error(LogGroups.Network, "Exception caught in FetchAuthorizationToken: " + exceptions[0]);
					break;
				case 0:
					break;
				}
			}
		}, wasExplicitUserAction);
	}
}
