/*
 * Counts down a time set by SetNextTime each frame. It shows the remaining fraction as an image
 * fill and the whole seconds left as text.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TimerUI : MonoBehaviour
{
	[SerializeField]
	private Image progress;

	[SerializeField]
	private TMP_Text time;

	private float startTimeRemaining = 1f;

	private float timeRemaining;

	public void SetNextTime(float setTimeRemaining)
	{
		startTimeRemaining = setTimeRemaining;
		timeRemaining = setTimeRemaining;
	}

	private void Update()
	{
		timeRemaining -= Time.deltaTime;
		// Clamped at zero so the fill never goes negative. The text rounds up, so 2.3 seconds
		// shows as 3.
		timeRemaining = Mathf.Max(0f, timeRemaining);
		progress.fillAmount = timeRemaining / startTimeRemaining;
		if (time != null)
		{
			TextMeshProHelper.SetTextSafe(time, Math.Ceiling(timeRemaining).ToString(), localize: true);
		}
	}
}
