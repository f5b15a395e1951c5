/*
 * Implements IMultiplayerActivity with an empty body in every member, so setting or clearing
 * activity, reporting recent players and all friend, picture and name queries have no effect.
 */
using System.Collections.Generic;
using LansaLix.Networking;

public class MultiplayerActivityStub : IMultiplayerActivity
{
	public void SetActivity(MultiplayerActivityData activityData)
	{
	}

	public void DeleteActivity()
	{
	}

	public void SetGameIntent(RunType runType, string sharecode)
	{
	}

	public void SetActiveRunType(RunType runType)
	{
	}

	public void ClearActiveRunType()
	{
	}

	public void ReportRecentPlayersSeen(List<string> recentPlayerPlatformIDs)
	{
	}

	/// <summary>
	/// None of the onComplete delegates in this class is ever invoked, so a caller waiting on one
	/// gets no result.
	/// </summary>
	public void GetOnlineFriends(List<string> platformIDs, System.Action<bool, string[]> onComplete)
	{
	}

	public void GetGamerpicUris(string[] platformIds, System.Action<bool, Dictionary<string, string>> onComplete)
	{
	}

	public void GetUserDisplayNames(string[] platformIds, System.Action<NetworkErrorInformation?, Dictionary<string, string>> onComplete)
	{
	}

	public void GetInvalidNames(Dictionary<string, string> namesToValidate, System.Action<NetworkErrorInformation?, string[]> onComplete)
	{
	}
}
