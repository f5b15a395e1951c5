/*
 * Shows the score for one completed battle and offers it as a tooltip. Set turns the object on and
 * makes it interactable only when the record has a score event. In that case it collects the
 * scoring entries as tooltip lines and rounds the battle score to a whole number. It then picks a
 * sin icon for a regular or titan trial and passes everything to SetUp, which stores
 * scoreEventData and fills the tooltip and labels. SetPyreHeartData chooses the score icon from
 * scoreEventData, so calling it before such a Set leaves the icon unchanged.
 */
using System.Collections.Generic;
using System.Text;
using LansaLix;
using LansaLix.Loading;
using TMPro;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;

public class BattleScoreUI : GameUISelectableWithNavigation, IDataView<CompletedBattleRecord, RunData>, ITooltipProvider
{
	[SerializeField] private bool enableTooltips = true;

	// Tooltip Providing
	public List<TooltipContent> Tooltips { get; } = new();
	public Signal ClearTooltipsSignal { get; } = new();

	public bool TooltipsEnabled => enableTooltips;
	public TooltipSide TooltipSide => TooltipSide.Bottom;

	public float TooltipSidePivot => 0.5f;
	public float TooltipAdditionalOffset => 0;
	public float TooltipDelay => 0;

	[SerializeField] private AllGameData allGameData;

	/// <summary>
	/// Looked up through allGameData on every access, so allGameData must be assigned before any
	/// scoring call.
	/// </summary>
	private ScoringData scoringData => allGameData.GetBalanceData().GetScoringData();

	[Space, SerializeField] private GameObject
		_activeContent; // This represents the content that should appear when this UI is active.

	private PyreHeartData pyreHeartData;

	public GameObject activeContent => _activeContent;

	[SerializeField] private ScoreModifierDisplay _scoreModifierDisplay;

	public ScoreModifierDisplay scoreModifierDisplay => _scoreModifierDisplay;

	// Data
	public CompletedBattleRecord data { get; private set; }
	public ScoreEventData scoreEventData { get; private set; }

	[Space] [SerializeField] private Image scoreIcon;
	[SerializeField] private Image trialIcon;
	[SerializeField] private TMP_Text eventLabel;
	[SerializeField] private TMP_Text scoreLabel;

	public void Clear()
	{
		gameObject.SetActive(false);
		data = null;
	}

	public void Set(CompletedBattleRecord data, RunData runData, int index = 0)
	{
		gameObject.SetActive(true);
		this.data = data;

		// When this is false the rest of the method is skipped, so labels, tooltip and icons keep
		// whatever an earlier Set wrote.
		interactable = data != null && data.HasScoreEvent();

		if (activeContent)
		{
			activeContent.SetActive(interactable);
		}

		if (interactable)
		{
			IReadOnlyList<ScoreEntryUI.Data> entries = scoringData.GetBattleScoreEntries(data);
			// Mathf.RoundToInt rounds to the nearest integer, so a calculated score of 7.6 is
			// shown and passed on as 8.
			int scoreValue = Mathf.RoundToInt(scoringData.CalculateBattleScore(data));
			var textBuilder = new StringBuilder();
			foreach (ScoreEntryUI.Data entry in entries)
			{
				// Each entry becomes one tooltip line, so three entries give three lines.
				textBuilder.AppendLine(entry.ToString());
			}

			// Hidden first so a reused view does not keep a previous record's icon when no sin is
			// found below.
			if (trialIcon)
			{
				trialIcon.enabled = false;
			}

			if (data.WasTrialEnabled())
			{
				// A trial ID with no matching trial data, or trial data without a sin, leaves the
				// icon hidden.
				SinsData sinData = allGameData.FindTrialData(data.trialID)?.Sin;
				if (sinData != null)
				{
					if (trialIcon)
					{
						trialIcon.enabled = true;
						trialIcon.sprite = sinData.GetIcon();
					}
				}
			}
			else if (data.WasTitanTrialEnabled() && trialIcon != null)
			{
				// Titan trials take their sin from the run's scenario at this battle's distance
				// instead of from trial data, and any missing link in the chain leaves the icon
				// hidden.
				Sprite sinIcon = runData.GetDistanceData(data.battleIndex)?.GetScenarioData(data.scenarioIndex)
					?.GetTitanTrialSin().OrNull()
					?.GetIcon();
				if (sinIcon != null)
				{
					trialIcon.enabled = true;
					trialIcon.sprite = sinIcon;
				}
			}

			SetUp(scoringData.GetData(data.scoreEvent), scoreValue, textBuilder.ToString());

			// The same rounded score is shown as an additive modifier when a modifier display is
			// assigned.
			scoreModifierDisplay.OrNull()?.Set(new ScoreModifierData
				{ scoreValue = scoreValue, function = ScoreModifierData.Function.Add });
		}
	}

	/// <summary>
	/// Only toggles visibility and interactivity; it neither stores the event data nor updates
	/// labels or tooltips.
	/// </summary>
	public void Set(ScoreEventData data)
	{
		gameObject.SetActive(true);
		interactable = data != null;

		if (activeContent)
		{
			activeContent.SetActive(interactable);
		}
	}

	public void SetPyreHeartData(PyreHeartData pyreHeartData)
	{
		this.pyreHeartData = pyreHeartData;
		SetPyreHeartIcon();
	}

	private void SetPyreHeartIcon()
	{
		if (scoreEventData == null || pyreHeartData == null)
		{
			return;
		}

		// Normal and hard wins share one sprite, while boss wins and final victory share another.
		// All losses use the defeat sprite, and NONE or any other value falls back to the HUD
		// sprite.
		switch (scoreEventData.scoreEvent)
		{
			case ScoreEvent.NormalBattleWithDamage:
			case ScoreEvent.NormalBattleNoDamage:
			case ScoreEvent.HardBattleWithDamage:
			case ScoreEvent.HardBattleNoDamage:
				if (scoreIcon)
				{
					scoreIcon.sprite = pyreHeartData.GetWinSprite();
				}

				break;
			case ScoreEvent.BossBattleWithDamage:
			case ScoreEvent.BossBattleNoDamage:
			case ScoreEvent.Victory:
				if (scoreIcon)
				{
					scoreIcon.sprite = pyreHeartData.GetBossWinSprite();
				}

				break;
			case ScoreEvent.NormalBattleLoss:
			case ScoreEvent.HardBattleLoss:
			case ScoreEvent.BossBattleLoss:
				if (scoreIcon)
				{
					scoreIcon.sprite = pyreHeartData.GetDefeatSprite();
				}

				break;
			case ScoreEvent.NONE:
			default:
				if (scoreIcon)
				{
					scoreIcon.sprite = pyreHeartData.GetHudSprite();
				}

				break;
		}
	}

	private void SetUp(ScoreEventData scoreData, int score, string tooltipText)
	{
		scoreEventData = scoreData;

		string eventKey = ScoringData.GetScoreEventKey(scoreData);
		string scoreText = LocalizationUtil.FormatNumberWithFunction(score, ScoreModifierData.Function.Add);

		// Cleared first so repeated Set calls leave at most one tooltip entry.
		Tooltips.Clear();

		if (enableTooltips)
		{
			// With a score label present the score is already visible, so the tooltip gets no
			// header; without one, the signed score text becomes the header.
			string headerText = scoreLabel ? null : scoreText;
			Tooltips.Add(new TooltipContent(headerText, tooltipText));
		}

		if (eventLabel != null)
		{
			eventLabel.SetLocKey(eventKey);
		}

		if (scoreLabel != null)
		{
			scoreLabel.SetTextSafe(scoreText);
		}
	}
}
