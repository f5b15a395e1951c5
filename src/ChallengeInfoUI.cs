/*
 * Shows a label naming the kind of run being played, and hides itself for region runs and for
 * plain class runs. Refresh decides visibility through ShouldShow, then picks the label in
 * priority order: an active single-player challenge, a custom run, a daily run, a challenge or
 * share id, and otherwise the fallback key.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class ChallengeInfoUI : MonoBehaviour
{
	[SerializeField]
	private GameObject challengeInfoBg;

	[SerializeField]
	private Image shareIcon;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string dailyChallengeKey = string.Empty;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string customRunKey = string.Empty;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string tfbUnlocksKey = string.Empty;

	[SerializeField]
	private TextMeshProUGUI label;

	[SerializeField]
	private TooltipProviderComponent tooltipProvider;

	public void Refresh(SaveManager saveManager)
	{
		RunType currentRunType = saveManager.GetRunType();
		SpChallengeData activeSpChallenge = saveManager.GetSpChallengeData();
		bool shouldShow = ShouldShow(saveManager);
		base.gameObject.SetActive(shouldShow);
		challengeInfoBg.SetActive(shouldShow);
		if (shouldShow)
		{
			// The share icon is reset on each refresh and turned on only in the challenge-or-share
			// branch.
			shareIcon.gameObject.SetActive(value: false);
			if (activeSpChallenge != null)
			{
				TextMeshProHelper.SetTextSafe(label, activeSpChallenge.GetNameKey().Localize());
			}
			else if (currentRunType == RunType.Custom)
			{
				TextMeshProHelper.SetTextSafe(label, customRunKey.Localize());
			}
			else if (currentRunType == RunType.Daily)
			{
				TextMeshProHelper.SetTextSafe(label, dailyChallengeKey.Localize());
			}
			else if (saveManager.IsChallengeOrShare())
			{
				shareIcon.gameObject.SetActive(value: true);
				TextMeshProHelper.SetTextSafe(label, saveManager.GetChallengeOrShareId());
			}
			else
			{
				TextMeshProHelper.SetTextSafe(label, tfbUnlocksKey.Localize());
			}
			// The tooltip is active only for multiplayer run types.
			tooltipProvider.enabled = RunTypeUtil.IsMultiplayer(currentRunType);
		}
	}

	private static bool ShouldShow(SaveManager saveManager)
	{
		if (saveManager.GetRunType() == RunType.RegionRun)
		{
			return false;
		}
		if (saveManager.GetRunType() != RunType.Class)
		{
			return true;
		}
		// A class run shows the label only once at least one titan trial has been won and the run
		// is not endless.
		if (saveManager.GetNumTitanTrialsWon() > 0 && !saveManager.IsEndlessRun)
		{
			return true;
		}
		return false;
	}
}
