/*
 * Combines time scale requests from several sources into Time.timeScale. Each TimeScaleType slot
 * holds an optional value, and setting or clearing one recomputes the global scale at once. The
 * manager registers with DepInjector on Start and removes itself on destroy.
 */
using UnityEngine;

public sealed class TimeScaleManager : MonoBehaviour, IProvider
{
	private readonly float?[] timeScaleValues;

	public TimeScaleManager()
	{
		// Slots are indexed by (int)type, so every TimeScaleType value must be below the number of
		// values.
		int length = System.Enum.GetValues(typeof(TimeScaleType)).Length;
		timeScaleValues = new float?[length];
	}

	private void Start()
	{
		DepInjector.AddProvider(this);
	}

	private void OnDestroy()
	{
		DepInjector.Remove(this);
	}

	public void ClearTimeScale(TimeScaleType type)
	{
		timeScaleValues[(int)type] = null;
		RefreshTimeScale();
	}

	public void SetTimeScale(TimeScaleType type, float value)
	{
		timeScaleValues[(int)type] = value;
		RefreshTimeScale();
	}

	public bool HasTimeScale(TimeScaleType type)
	{
		return timeScaleValues[(int)type].HasValue;
	}

	public float GetTimeScale(TimeScaleType type)
	{
		float? num = timeScaleValues[(int)type];
		if (!num.HasValue)
		{
			return 1f;
		}
		return num.Value;
	}

	public void RefreshTimeScale()
	{
		Time.timeScale = GetDesiredTimeScale();
	}

	private float GetDesiredTimeScale()
	{
		// ContinueUndo, StoppingCombat and Replay override in that order. Otherwise Cheat and
		// KillCam are multiplied, with unset ones counting as 1. For example, Cheat 2 and KillCam
		// 0.25 give 0.5.
		if (HasTimeScale(TimeScaleType.ContinueUndo))
		{
			return GetTimeScale(TimeScaleType.ContinueUndo);
		}
		if (HasTimeScale(TimeScaleType.StoppingCombat))
		{
			return GetTimeScale(TimeScaleType.StoppingCombat);
		}
		if (HasTimeScale(TimeScaleType.Replay))
		{
			return GetTimeScale(TimeScaleType.Replay);
		}
		float cheatTimeScale = GetTimeScale(TimeScaleType.Cheat);
		float killCamTimeScale = GetTimeScale(TimeScaleType.KillCam);
		return cheatTimeScale * killCamTimeScale;
	}
}
