/// <summary>
/// Classifies RngId values with plain equality tests, each extension checking a fixed set of ids.
/// </summary>
public static class RngIdExtensions
{
	public static bool IsAdvanceNode(this RngId rngId)
	{
		// Excludes zero, NonDeterministic and SetupRun. Every other id is an advance node.
		if (rngId != 0 && rngId != RngId.NonDeterministic)
		{
			return rngId != RngId.SetupRun;
		}
		return false;
	}

	public static bool IsReserved(this RngId rngId)
	{
		return rngId == RngId.Master;
	}

	public static bool IsResetable(this RngId rngId)
	{
		// True only for Rewards, Spawning and StoryEvents.
		if (rngId != RngId.Rewards && rngId != RngId.Spawning)
		{
			return rngId == RngId.StoryEvents;
		}
		return true;
	}

	public static bool IsDebugLog(this RngId rngId)
	{
		switch (rngId)
		{
		case RngId.NonDeterministic:
		case RngId.Chatter:
			return false;
		default:
			return rngId != RngId.BattleTest;
		}
	}

	public static bool IsDeterministic(this RngId rngId)
	{
		// False only for NonDeterministic and BattleTest.
		if (rngId != RngId.NonDeterministic)
		{
			return rngId != RngId.BattleTest;
		}
		return false;
	}
}
