/*
 * Fills a run summary panel from a SaveManager and keeps its playtime counter running. Initialize
 * reads the run type and the endless and region flags, then shows, hides and refreshes each
 * sub-widget to match. It also stores the saved run time in runTime. Update then adds frame time
 * to runTime and redraws the playtime label. If Initialize is never called, the counter starts
 * from zero.
 */
using System;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RunInfo : MonoBehaviour
{
	[SerializeField]
	private TMP_Text runTypeLabel;

	[SerializeField]
	private Image shareIcon;

	[Space]
	[SerializeField]
	private ChosenClassesUI classesUI;

	[SerializeField]
	private ChallengeCovenantUI covenantUI;

	[SerializeField]
	private DifficultyTierUI difficultyTierUI;

	[SerializeField]
	private RunDistanceDisplay distanceUI;

	[SerializeField]
	private EndlessRunDistanceDisplay endlessDistanceUI;

	[SerializeField]
	private TMP_Text pointsLabel;

	[SerializeField]
	private TMP_Text playtimeLabel;

	[SerializeField]
	private WinStreakUI winStreakUI;

	[SerializeField]
	private WinStreakUI trueFinalBossWinStreakUI;

	[SerializeField]
	private LayoutGroup bossTargetRoot;

	[SerializeField]
	private BossTargetUI[] soulSaviorBossTargetUis;

	[Space]
	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string classRunKey;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string endlessRunKey;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string soulSaviorRunKey;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string customRunKey;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string dailyChallengeKey;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string spChallengeKey;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string pointsFormatKey;

	/// <summary>
	/// Starts at the saved run time and grows only in frames where the playtime label is live.
	/// </summary>
	private TimeSpan runTime;

	public void Initialize(SaveManager saveManager)
	{
		// The label gets a localization key field, except for run types with no case in
		// GetRunTypeText (such as Share), which get the challenge or share id instead.
		GameObjectUtil.OrNull(runTypeLabel)?.SetTextOrLocKey(GetRunTypeText(saveManager.GetRunType(), saveManager.GetChallengeOrShareId(), saveManager.IsEndlessRun, saveManager.IsRegionRun));
		bool flag = saveManager.GetRunType() == RunType.Share;
		GameObjectUtil.OrNull(shareIcon)?.gameObject.SetActive(flag);
		GameObjectUtil.OrNull(classesUI)?.Initialize(saveManager);
		// Region runs show the difficulty tier in place of the covenant and distance widgets, and
		// every other run type shows the reverse.
		if (saveManager.GetRunType() == RunType.RegionRun)
		{
			GameObjectUtil.OrNull(difficultyTierUI)?.gameObject.SetActive(true);
			GameObjectUtil.OrNull(difficultyTierUI)?.Refresh(saveManager);
			GameObjectUtil.OrNull(covenantUI)?.gameObject.SetActive(false);
			GameObjectUtil.OrNull(distanceUI)?.gameObject.SetActive(false);
		}
		else
		{
			GameObjectUtil.OrNull(difficultyTierUI)?.gameObject.SetActive(false);
			GameObjectUtil.OrNull(covenantUI)?.Refresh(saveManager);
			GameObjectUtil.OrNull(covenantUI)?.gameObject.SetActive(true);
			GameObjectUtil.OrNull(distanceUI)?.Refresh(saveManager);
			GameObjectUtil.OrNull(distanceUI)?.gameObject.SetActive(true);
		}
		if (saveManager.IsEndlessRun)
		{
			GameObjectUtil.OrNull(endlessDistanceUI)?.gameObject.SetActive(true);
			GameObjectUtil.OrNull(endlessDistanceUI)?.Refresh(saveManager);
		}
		else
		{
			GameObjectUtil.OrNull(endlessDistanceUI)?.gameObject.SetActive(false);
		}
		GameObjectUtil.OrNull(pointsLabel)?.gameObject.SetActive(!saveManager.IsEndlessRun);
		// The label text is set even when the label was just hidden for an endless run.
		GameObjectUtil.OrNull(pointsLabel)?.SetTextSafe(string.Format(pointsFormatKey.Localize(null), LocalizationUtil.FormatNumber(saveManager.GetScore())), true);
		runTime = saveManager.GetLatestRunTime();
		if (winStreakUI != null)
		{
			winStreakUI.Refresh(saveManager.GetWinStreakDataForActiveRunType(false));
		}
		if (trueFinalBossWinStreakUI != null)
		{
			// This visibility holds only for the unlock check and is overridden just below when
			// the ascension level does not match.
			trueFinalBossWinStreakUI.gameObject.SetActive(saveManager.IsTrueFinalBossFeatureUnlocked());
			trueFinalBossWinStreakUI.Refresh(saveManager.GetWinStreakDataForActiveRunType(trueFinalBossStreak: true));
			int ascensionLevel = saveManager.GetAscensionLevel();
			// The true final boss streak stays visible only at the last entry of
			// WINSTREAK_BUCKET_START_LEVELS.
			if (ascensionLevel != MetagameSaveData.WINSTREAK_BUCKET_START_LEVELS[^1])
			{
				trueFinalBossWinStreakUI.gameObject.SetActive(value: false);
			}
		}
		if (bossTargetRoot != null)
		{
			bossTargetRoot.gameObject.SetActive(saveManager.IsRegionRun);
			InitializeSoulSaviorBossTargets(saveManager);
		}
	}

	private void Update()
	{
		// While the label is hidden or destroyed, runTime stops advancing, so the counter pauses
		// rather than jumping ahead.
		if (!playtimeLabel.IsDestroyedOrInactive())
		{
			runTime += TimeSpan.FromSeconds(Time.deltaTime);
			playtimeLabel.SetTextSafe(LocalizationUtil.FormatTimeSpan(runTime, true), true);
		}
	}

	private string GetRunTypeText(RunType runType, string sharecode, bool isEndlessRun, bool isRegionRun)
	{
		switch (runType)
		{
		case RunType.Class:
			if (isEndlessRun)
			{
				return endlessRunKey;
			}

			return classRunKey;
		case RunType.RegionRun:
			return soulSaviorRunKey;
		case RunType.MalickaChallenge:
			return spChallengeKey;
		case RunType.Custom:
			return customRunKey;
		case RunType.Daily:
			return dailyChallengeKey;
		default:
			return sharecode;
		}
	}

	private void InitializeSoulSaviorBossTargets(SaveManager saveManager)
	{
		int runLengthWithoutTrueFinalBoss = saveManager.GetRunLengthWithoutTrueFinalBoss();
		// Boss targets are filled only for region runs with a positive run length.
		if (runLengthWithoutTrueFinalBoss <= 0 || !saveManager.IsRegionRun)
		{
			return;
		}
		int targetIndex = 0;
		// Non-boss or null scenarios are skipped, so the slots fill in boss order. For example,
		// with a length of 5 and bosses at 1 and 3, slots 0 and 1 are set and any further slots
		// are left untouched. The loop also stops once every slot is used.
		for (int i = 0; i < runLengthWithoutTrueFinalBoss && targetIndex < soulSaviorBossTargetUis.Length; i++)
		{
			ScenarioData scenarioData = saveManager.GetScenarioData(i);
			if (scenarioData != null && scenarioData.GetDifficulty() == ScenarioDifficulty.Boss)
			{
				soulSaviorBossTargetUis[targetIndex].Set(scenarioData, saveManager.IsTitanTrialEnabled());
				targetIndex++;
			}
		}
	}
}
