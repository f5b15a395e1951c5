/*
 * Records a click on a map node by its location and also derives which entry types must follow it,
 * based on the kind of node clicked. The location travels as text through RewardState.Location's
 * own string form and as three signed bytes (distance, branch, index) in binary form. Only the
 * constructor that takes node data fills the follow-up list; the default constructor, text parsing
 * and Deserialize all leave it empty, and Equals and GetHashCode ignore it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using static LansaLix.ManualCoroutine;

public sealed class ReplayEntryClickMapNode : ReplayEntry
{
	RewardState.Location location;
	/// <summary>
	/// Per-instance list; a reward node can add the same type more than once, e.g. two draft
	/// rewards add CardDraftChoice twice.
	/// </summary>
	List<ReplayEntryType> requiredNextEntryTypes = new List<ReplayEntryType>();

	public ReplayEntryClickMapNode() : base(ReplayEntryType.ClickMapNode)
	{
		this.location = null;
	}

	public ReplayEntryClickMapNode(RewardState.Location setLocation, MapNodeData mapNodeData) : base(ReplayEntryType.ClickMapNode)
	{
		this.location = setLocation;
		CreateRequiredNextEntryTypes(mapNodeData);
	}

	public override IReadOnlyList<ReplayEntryType> GetRequiredNextEntryTypes()
	{
		return this.requiredNextEntryTypes;
	}

	public override ScreenName GetRequiredScreen()
	{
		return ScreenName.Map;
	}

	public override bool Equals(object obj)
	{
		return obj is ReplayEntryClickMapNode other
			&& base.Equals(obj)
			&& EqualityComparer<RewardState.Location>.Default.Equals(this.location, other.location);
	}

	public override int GetHashCode()
	{
		return HashCode.Combine(
			base.GetHashCode(),
			this.location
		);
	}

	public override string ToString()
	{
		return $"{this.entryType}-{this.location}";
	}

	public override bool TryInitFromString(string text)
	{
		// The capture takes digits, dots and minus signs after the first dash and hands them to
		// Location.TryCreateFromString, whose own format decides validity.
		var match = Regex.Match(text, @"\w+-([-.0-9]+)");
		if (!match.Success)
		{
			return false;
		}

		if (!RewardState.Location.TryCreateFromString(match.Groups[1].Value, out this.location))
		{
			return false;
		}

		return true;
	}

	public override void Serialize(BinaryWriter writer)
	{
		// Each coordinate is narrowed to one signed byte; Deserialize reads them back in the same
		// distance, branch, index order.
		writer.Write((sbyte)this.location.Distance);
		writer.Write((sbyte)this.location.Branch);
		writer.Write((sbyte)this.location.Index);
	}

	public override void Deserialize(BinaryReader reader)
	{
		int dist = reader.ReadSByte();
		int branch = reader.ReadSByte();
		int index = reader.ReadSByte();
		this.location = new RewardState.Location(dist, branch, index);
		// Binary data holds no node data, so the follow-up list is emptied rather than rebuilt.
		this.requiredNextEntryTypes.Clear();
	}

	/// <summary>
	/// A merchant node allows any of nine merchant actions next, a story event pool requires a
	/// story choice, and a reward node adds one type per reward whose kind is recognised; any other
	/// node data leaves the list empty. Per reward the first matching test wins, and unrecognised
	/// rewards add nothing.
	/// </summary>
	void CreateRequiredNextEntryTypes(MapNodeData mapNodeData)
	{
		this.requiredNextEntryTypes.Clear();
		if (mapNodeData is MerchantData)
		{
			this.requiredNextEntryTypes.Add(ReplayEntryType.MerchantButtonBuyEnhancer);
			this.requiredNextEntryTypes.Add(ReplayEntryType.MerchantButtonBuyCard);
			this.requiredNextEntryTypes.Add(ReplayEntryType.MerchantButtonReroll);
			this.requiredNextEntryTypes.Add(ReplayEntryType.MerchantButtonDuplicate);
			this.requiredNextEntryTypes.Add(ReplayEntryType.MerchantButtonMerge);
			this.requiredNextEntryTypes.Add(ReplayEntryType.MerchantButtonBuyRelic);
			this.requiredNextEntryTypes.Add(ReplayEntryType.MerchantButtonDeployableUpgrade);
			this.requiredNextEntryTypes.Add(ReplayEntryType.ChampionUpgradeChoice);
			this.requiredNextEntryTypes.Add(ReplayEntryType.MerchantButtonPurge);
			return;
		}
		if (mapNodeData is StoryEventPoolData)
		{
			this.requiredNextEntryTypes.Add(ReplayEntryType.StoryChoiceButton);
			return;
		}
		if (mapNodeData is RewardNodeData rewardNodeData)
		{
			foreach (var rewardData in rewardNodeData.GetRewards())
			{
				// Rewards may be a choice, so multiple of these could be required to enter a map node.
				if (rewardData is RelicDraftRewardData)
				{
					this.requiredNextEntryTypes.Add(ReplayEntryType.RelicDraftChoice);
				}
				else if (rewardData is PurgeRewardData)
				{
					this.requiredNextEntryTypes.Add(ReplayEntryType.ChooseCardPurge);
				}
				else if (rewardData is DraftRewardData)
				{
					this.requiredNextEntryTypes.Add(ReplayEntryType.CardDraftChoice);
				}
				else if (rewardData is ChampionUpgradeRewardData)
				{
					this.requiredNextEntryTypes.Add(ReplayEntryType.ChampionUpgradeChoice);
				}
				else if (ReplayManager.IsDuplicatorReward(rewardData))
				{
					this.requiredNextEntryTypes.Add(ReplayEntryType.ChooseCardDuplicate);
				}
			}
		}
	}

	protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
	{
		if (!replayManager.TryGetOpenScreenWithVariant<MapScreen>(ScreenName.Map, ScreenName.SoulSaviorMap, out var screen))
		{
			yield break;
		}

		// Focus on map node.
		yield return new WaitForSeconds(0.5f);

		// FindMapNodeUI looks the button up by location; if the click fails, playback stops
		// without waiting.
		if (!ReplayManager.TryClickButton(screen.FindMapNodeUI(this.location)))
		{
			yield break;
		}
		yield return new WaitForSeconds(ReplayManager.WaitForResponseSecs);
	}
}
