/*
 * Platform-facing multiplayer presence: set or delete activity, record run intent and type, report
 * recent players, and query friends, gamerpics, display names and invalid names. Queries answer
 * through onComplete callbacks instead of return values; the display-name and name-check callbacks
 * get a nullable NetworkErrorInformation alongside their results.
 */
using System;
using System.Collections.Generic;
using LansaLix.Networking;

public interface IMultiplayerActivity
{
	void SetActivity(MultiplayerActivityData activityData);

	void DeleteActivity();

	void SetGameIntent(RunType runType, string sharecode);

	void SetActiveRunType(RunType runType);

	void ClearActiveRunType();

	void ReportRecentPlayersSeen(List<string> recentPlayerPlatformIDs);

	void GetOnlineFriends(List<string> platformIDs, Action<bool, string[]> onComplete);

	void GetGamerpicUris(string[] platformIds, Action<bool, Dictionary<string, string>> onComplete);

	void GetUserDisplayNames(string[] platformIds, Action<NetworkErrorInformation?, Dictionary<string, string>> onComplete);

	void GetInvalidNames(Dictionary<string, string> namesToValidate, Action<NetworkErrorInformation?, string[]> onComplete);
}
