/*
 * A coroutine yield that never finishes, since keepWaiting always returns true. It logs the given
 * error once if more than five seconds of Time.time pass after construction.
 */
using LansaLix.Logging;
using UnityEngine;

public class WaitForeverExpectingToBeUnloaded : CustomYieldInstruction
{
	private string _errorMsg;

	private float _timeBegun;

	private bool _hasShownError;

	private const float MaxTimeItShouldTakeToUnloadSceneSecs = 5f;

	public override bool keepWaiting
	{
		get
		{
			Update();
			return true;
		}
	}

	public WaitForeverExpectingToBeUnloaded(string errorMsg)
	{
		_errorMsg = errorMsg;
		_timeBegun = Time.time;
	}

	private void Update()
	{
		if (!_hasShownError && Time.time - _timeBegun > MaxTimeItShouldTakeToUnloadSceneSecs)
		{
			Log.Error(LogGroups.Engine, $"{"WaitForeverExpectingToBeUnloaded"}: {_errorMsg}");
			_hasShownError = true;
		}
	}
}
