/*
 * Drives one region selection button: the boss name, sin icon and tooltip come from a
 * ScenarioData, along with selected, locked, active and defeated indicators. The indicator setters
 * switch visibility instantly. PlayRegionClearedAnim animates the change from active to defeated
 * with a DOTween sequence. That sequence is kept in clearedSequence, killed on replay or destroy,
 * and exposed to callers through GetClearedSequence. Most setters do nothing when their serialized
 * reference is unassigned.
 */
using System;
using DG.Tweening;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RegionSelectionButton : MonoBehaviour
{
	[SerializeField]
	protected GameUISelectableButton button;

	[SerializeField]
	protected GameObject selectedIndicator;

	[SerializeField]
	protected GameObject additionSelectedIndicator;

	[SerializeField]
	protected GameObject activeRoot;

	[SerializeField]
	protected CanvasGroup activeCanvasGroup;

	[SerializeField]
	protected GameObject lockedIndicatorRoot;

	[SerializeField]
	protected GameObject defeatedIndicatorRoot;

	[SerializeField]
	protected CanvasGroup defeatedCanvasGroup;

	[SerializeField]
	protected GameObject regionClearedVfx;

	[SerializeField]
	protected int regionIndex;

	[SerializeField]
	protected TextMeshProUGUI bossNameLabel;

	[SerializeField]
	protected Image sinIcon;

	[SerializeField]
	protected TooltipProviderComponent tooltipProvider;

	[Header("Animation Settings")]
	[SerializeField]
	protected float clearedDelayDuration;

	[SerializeField]
	protected float activeCanvasGroupFadeDuration;

	[SerializeField]
	protected float defeatedCanvasGroupFadeDuration;

	protected Sequence clearedSequence;

	public GameUISelectableButton Button => button;

	public int RegionIndex => regionIndex;

	public virtual void Setup(RunState runState, ScenarioData scenario)
	{
		if (scenario != null)
		{
			SetTooltips(scenario);
			// A null or empty battle name is shown as an empty string.
			SetBossName((!scenario.GetBattleName().IsNullOrEmpty()) ? scenario.GetBattleName() : string.Empty);
			// The icon comes from the first enemy relic.
			SetSinIcon(scenario.GetEnemyRelicData()[0].GetIcon());
		}
	}

	private void OnDestroy()
	{
		clearedSequence?.Kill();
	}

	public void ClearTooltips()
	{
		if (tooltipProvider != null)
		{
			tooltipProvider.ClearTooltips();
		}
	}

	public void SetTooltips(ScenarioData scenario)
	{
		if (tooltipProvider != null)
		{
			// Relic tooltips come from the first enemy relic. When there is no enemy relic, the
			// list is cleared instead.
			if (scenario.GetEnemyRelicData().Length != 0)
			{
				RelicState enemyRelic = new RelicState(scenario.GetEnemyRelicData()[0]);
				TooltipGenerator.GetRelicTooltips(tooltipProvider.Tooltips, enemyRelic, StatusEffectManager.Instance, null, TooltipGenerator.OptionalFlags.DynamicInfo, null);
			}
			else
			{
				ClearTooltips();
			}
			// The boss title goes in at index 0 so that it comes before any relic entries.
			tooltipProvider.Tooltips.Insert(0, new TooltipContent(scenario.GetBattleName(), scenario.GetBattleDescription(), TooltipDesigner.TooltipDesignType.BossTitle));
		}
	}

	public void SetBossName(string battleName)
	{
		if (bossNameLabel)
		{
			TextMeshProHelper.SetTextSafe(bossNameLabel, battleName);
		}
	}

	public void SetSinIcon(Sprite icon)
	{
		if (sinIcon)
		{
			sinIcon.sprite = icon;
		}
	}

	public virtual void SetSelectedIndicator(bool selected)
	{
		if (selectedIndicator != null)
		{
			selectedIndicator.SetActive(selected);
			additionSelectedIndicator.SetActive(selected);
		}
	}

	public virtual void SetLockedIndicator(bool locked)
	{
		if (lockedIndicatorRoot != null)
		{
			lockedIndicatorRoot.SetActive(locked);
		}
	}

	public virtual void SetRegionDefeatedIndicator(bool defeated)
	{
		if (defeatedIndicatorRoot != null)
		{
			defeatedIndicatorRoot.SetActive(defeated);
			// The alpha is set along with visibility, so a later fade starts from a known value.
			defeatedCanvasGroup.alpha = (defeated ? 1f : 0f);
		}
	}

	public virtual void SetActiveState(bool active)
	{
		if (activeRoot != null)
		{
			activeRoot.SetActive(active);
			activeCanvasGroup.alpha = (active ? 1f : 0f);
		}
	}

	public virtual void PlayRegionClearedAnim()
	{
		// Killing the previous sequence stops two animations from driving the same objects.
		clearedSequence?.Kill();
		clearedSequence = DOTween.Sequence();
		clearedSequence.AppendInterval(clearedDelayDuration);
		if (activeRoot != null && activeCanvasGroup != null && defeatedIndicatorRoot != null && defeatedCanvasGroup != null)
		{
			clearedSequence.AppendCallback(delegate
			{
				regionClearedVfx.SetActive(value: true);
			});
			clearedSequence.AppendCallback(delegate
			{
				defeatedIndicatorRoot.SetActive(value: true);
			});
			// Appended callbacks run once the delay ends. The active fade is inserted at that same
			// time, so the VFX-off callback appended after it fires when the fade finishes. For
			// example, with a delay of 1, an active fade of 0.5 and a defeated fade of 1: the
			// defeated fade runs from 0.5 to 1.5, the VFX turns on at 1 and turns off at 1.5.
			clearedSequence.Insert(clearedDelayDuration, activeCanvasGroup.DOFade(0f, activeCanvasGroupFadeDuration).OnComplete(delegate
			{
				activeRoot.SetActive(value: false);
			}));
			clearedSequence.AppendCallback(delegate
			{
				regionClearedVfx.SetActive(value: false);
			});
			// The defeated fade starts halfway through the delay, so it begins before the active
			// fade.
			clearedSequence.Insert(clearedDelayDuration / 2f, defeatedCanvasGroup.DOFade(1f, defeatedCanvasGroupFadeDuration));
		}
	}

	public Sequence GetClearedSequence()
	{
		return clearedSequence;
	}
}
