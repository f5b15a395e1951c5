/*
 * Fills a summary panel for the saved run of one run type. When no run of that type is saved, it
 * hides itself and shows a placeholder. Otherwise it makes that run type active on the save
 * manager and refreshes the class, covenant, distance, streak, mutator, screenshot and boss target
 * widgets from it. Endless, region and other runs each show a different distance or difficulty
 * widget. The inherited play button is what callers trigger to continue the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public sealed class ContinueGameOption : GameModeOption
{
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
	private WinStreakUI winStreakUI;

	[SerializeField]
	private WinStreakUI trueFinalBossWinStreakUI;

    [SerializeField]
	private LayoutGroup mutatorRoot;

	[SerializeField]
	private LayoutGroup bossTargetRoot;

	[SerializeField]
	private BossTargetUI[] soulSaviorBossTargetUis;

	[SerializeField]
	private GameObject noSavedGamePlaceholder;

	[SerializeField]
	private SpriteSwapper mapScreenshot;

	[SerializeField]
	private Transform endlessModeLabel;

	[SerializeField]
	private Transform soulSaviorModeLabel;

	public void Initialize(SaveManager saveManager, RunType runType)
	{
		bool hasSavedGame = saveManager.HasRun(runType: runType);
		base.gameObject.SetActive(hasSavedGame);
		noSavedGamePlaceholder.SetActive(!hasSavedGame);
		
		if (!hasSavedGame)
		{
			return;
		}
		
		// The streak lookups below are keyed to the active run type, so this switch has to come
		// before the refreshes.
		saveManager.SetActiveRunType(runType);
		GameObjectUtil.OrNull(classesUI)?.Initialize(saveManager);
		GameObjectUtil.OrNull(covenantUI)?.Refresh(saveManager);
		GameObjectUtil.OrNull(difficultyTierUI)?.Refresh(saveManager);
		
		if (saveManager.IsEndlessRun)
		{
			distanceUI.gameObject.SetActive(false);
			endlessDistanceUI.gameObject.SetActive(true);
			GameObjectUtil.OrNull(endlessDistanceUI)?.Refresh(saveManager);
			if (difficultyTierUI != null)
			{
				difficultyTierUI.gameObject.SetActive(false);
			}
		}
		else if (saveManager.IsRegionRun)
		{
			// Region runs also hide the covenant widget, and they show the difficulty tier instead
			// of any distance.
			covenantUI.gameObject.SetActive(false);
			distanceUI.gameObject.SetActive(false);
			endlessDistanceUI.gameObject.SetActive(false);
			if (difficultyTierUI != null)
			{
				difficultyTierUI.gameObject.SetActive(true);
			}
		}
		else
		{
			endlessDistanceUI.gameObject.SetActive(false);
			distanceUI.gameObject.SetActive(true);
			GameObjectUtil.OrNull(distanceUI)?.Refresh(saveManager);
			if (difficultyTierUI != null)
			{
				difficultyTierUI.gameObject.SetActive(false);
			}
		}

		GameObjectUtil.OrNull(winStreakUI)?.Refresh(saveManager.GetWinStreakDataForActiveRunType(false));
		if (trueFinalBossWinStreakUI != null)
		{
			trueFinalBossWinStreakUI.gameObject.SetActive(saveManager.IsTrueFinalBossFeatureUnlocked());
			trueFinalBossWinStreakUI.Refresh(saveManager.GetWinStreakDataForActiveRunType(trueFinalBossStreak: true));
			// The true-final-boss streak stays visible only when the feature is unlocked and the
			// ascension level equals the last entry of WINSTREAK_BUCKET_START_LEVELS. Any other
			// level hides it even after the unlock check above.
			if (saveManager.GetAscensionLevel() != MetagameSaveData.WINSTREAK_BUCKET_START_LEVELS[MetagameSaveData.WINSTREAK_BUCKET_START_LEVELS.Count - 1])
			{
				trueFinalBossWinStreakUI.gameObject.SetActive(false);
			}
		}
		
		// Mutators are listed only when run data exists and the run is not a region run.
		mutatorRoot.gameObject.SetActive(saveManager.GetRunData() != null && !saveManager.GetRunData().RegionRunData.IsRegionRun);
		
		// Select converts each MutatorState to RelicState so the list matches the RelicState item
		// type that PopulateViewList takes.
		IEnumerable<RelicState> mutators = saveManager.GetMutators().Select((MutatorState m) => m);
		
		// Each icon view the populate call returns gets the shared StatusEffectManager instance.
		GameObjectUtil.PopulateViewList<RelicState, RelicIconUI>(parentTransform: mutatorRoot, itemList: mutators.ToList(), canCreate: true, null).ForEach(delegate(RelicIconUI ui)
		{
			ui.SetStatusEffectManager(StatusEffectManager.Instance);
		});
		mapScreenshot.SetSprite(saveManager.GetCurrentDistance());
		endlessModeLabel.gameObject.SetActive(saveManager.IsEndlessRun);
		if (soulSaviorModeLabel != null)
		{
			soulSaviorModeLabel.gameObject.SetActive(saveManager.IsRegionRun);
		}
		if (bossTargetRoot != null)
		{
			bossTargetRoot.gameObject.SetActive(saveManager.IsRegionRun);
			InitializeSoulSaviorBossTargets(saveManager);
		}
	}

	/// <summary>
	/// Fills boss target slots in run order with the boss scenarios of a region run. It skips null
	/// or non-boss scenarios and stops when the slots run out, so bosses at indices 2 and 5 go into
	/// slots 0 and 1. Slots beyond the bosses found are left unchanged.
	/// </summary>
	private void InitializeSoulSaviorBossTargets(SaveManager saveManager)
	{
		int runLengthWithoutTrueFinalBoss = saveManager.GetRunLengthWithoutTrueFinalBoss();
		if (runLengthWithoutTrueFinalBoss <= 0)
		{
			return;
		}
		int num = 0;
		if (saveManager.IsRegionRun)
		{
			for (int i = 0; i < runLengthWithoutTrueFinalBoss && num < soulSaviorBossTargetUis.Count(); i++)
			{
				ScenarioData scenarioData = saveManager.GetScenarioData(i);
				if (scenarioData == null || scenarioData.GetDifficulty() != ScenarioDifficulty.Boss)
				{
					continue;
				}

				soulSaviorBossTargetUis[num].Set(scenarioData, saveManager.IsTitanTrialEnabled());
				num++;
			}
		}
	}
}
