/*
 * Run-opening variant that also lists the souls selected for the run and flies them out as
 * floating rewards on close, alongside the base screen's boss, card and pyre heart sections.
 * Initialize runs the base setup first, then rebuilds the soul views from the save manager. Close
 * builds the soul sequence before handing over to the base close.
 */
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using UnityEngine;
using LansaLix;

public class RunOpeningSoulSaviorScreen : RunOpeningScreen
{
	[Space]
	[SerializeField]
	private GameObject soulsSectionRoot;

	[SerializeField]
	private LayoutGroupReplacementElement soulLayout;

	private List<SoulInfoUI> soulHudInfoUis = new List<SoulInfoUI>();

	private Sequence soulCloseSequence;

	protected override void Initialize()
	{
		base.Initialize();
		soulHudInfoUis.Clear();
		// The result of GetSelectedSouls must be a List of SoulState at runtime, or this cast
		// throws.
		List<SoulState> selectedSouls = (List<SoulState>)saveManager.GetSelectedSouls();
		List<SoulData> souls = selectedSouls.Select((SoulState s) => s.GetSoulData()).ToList();
		soulsSectionRoot.SetActive(!selectedSouls.IsNullOrEmpty());
		if (!souls.IsNullOrEmpty())
		{
			soulLayout.EnableLayoutGroup();
			soulHudInfoUis = soulLayout.PopulateViewList<SoulData, SoulInfoUI>(souls);
		}
	}

	public override void Close()
	{
		soulCloseSequence?.Kill();
		soulCloseSequence = null;
		soulCloseSequence = DOTween.Sequence();
		if (soulsSectionRoot.activeSelf && soulHudInfoUis != null && floatingRewardManager != null)
		{
			soulLayout.DisableLayoutGroup();
			foreach (SoulInfoUI soulInfo in soulHudInfoUis)
			{
				if (soulInfo.gameObject.activeSelf)
				{
					soulCloseSequence.AppendCallback(delegate
					{
						CreateFloatingReward(soulInfo);
					});
					// Souls are spaced 0.15 seconds apart, the same as the cards.
					soulCloseSequence.AppendInterval(0.15f);
				}
			}
		}
		base.Close();
	}

	private void CreateFloatingReward(SoulInfoUI soulInfo)
	{
		floatingRewardManager.CreateFloatingRewardFromObject(new FloatingRewardUI.Data
		{
			type = RewardType.Soul,
			showCount = false
		}, soulInfo.IconRoot.gameObject, delegate
		{
			_ = soulInfo.GetSoulData() != null;
		});
	}

	public override ScreenName GetScreenName()
	{
		return ScreenName.SoulSaviorRunOpening;
	}
}
