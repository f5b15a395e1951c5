/*
 * Builds the blessings page of the compendium by sorting every accessible relic into generic,
 * per-class, dragon's hoard and story event groups. Each group becomes a collection entry with its
 * own sprite, tooltip and column count, and one view is spawned per entry in list order. Once the
 * views are set up, their discovered and total counts are summed into the header label and the
 * fill bar. The stored entries are reused later to mark every listed relic as discovered.
 */
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class CompendiumSectionBlessings : CompendiumSection
{
	[SerializeField]
	[AssertNotNull]
	private TextMeshProUGUI countLabel;

	[SerializeField]
	[AssertNotNull]
	private Image countFill;

	[SerializeField]
	[AssertNotNull]
	private Sprite genericRelicSprite;

	[SerializeField]
	[AssertNotNull]
	private Sprite dragonsHoardSprite;

	[SerializeField]
	[AssertNotNull]
	private Sprite storyEventSprite;

	[SerializeField]
	private int maxColumnCountClan;

	[SerializeField]
	private int maxColumnCountGeneric;

	[SerializeField]
	private int maxColumnCountStoryEvent;

	[Space]
	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string countFormatKey = string.Empty;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string clanBlessingsFormatKey = string.Empty;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string genericBlessingsKey = string.Empty;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string dragonsHoardBlessingsKey = string.Empty;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string storyEventBlessingsKey = string.Empty;

	/// <summary>
	/// The dragon's hoard entry is placed directly before the class with this ID.
	/// </summary>
	private const string CLASS_ID_BEFORE_DH_RELICS = "0df83271-5359-48df-9365-e73b7b2d0130";

	private readonly List<CompendiumRelicCollection.Data> collectionDatas = new List<CompendiumRelicCollection.Data>();

	private List<CompendiumRelicCollection> collectionUIs = new List<CompendiumRelicCollection>();

	protected override void InitializeImpl()
	{
		// Without a save manager nothing is rebuilt, and collectionDatas keeps whatever it held
		// before.
		if (saveManager == null)
		{
			return;
		}

		using (GenericPools.GetList(out List<CollectableRelicData> genericRelics))
		using (GenericPools.GetList(out List<CollectableRelicData> storyEventRelics))
		using (GenericPools.GetDictionary(out Dictionary<ClassData, List<CollectableRelicData>> relicsByClass))
		using (GenericPools.GetList(out List<CollectableRelicData> dragonsHoardRelics))
		{
			collectionDatas.Clear();

			foreach (CollectableRelicData relic in saveManager.GetAllGameData().CollectAllAccessibleRelicDatas(saveManager))
			{
				// Relics hidden from the compendium and relics whose required DLC is not installed
				// are left out of every group.
				if (relic.GetHideFromCompendium() || !saveManager.IsDlcInstalled(relic.GetRequiredDLC()))
				{
					continue;
				}

				// The order of these checks decides the group. Story event beats dragon's hoard,
				// which beats a linked class. A champion-rarity relic that matches none of these
				// lands in no group and is never shown.
				if (relic.GetFromStoryEvent())
				{
					storyEventRelics.Add(relic);
				}
				else if (relic.IsDragonsHoardRelic())
				{
					dragonsHoardRelics.Add(relic);
				}
				else if (relic.GetLinkedClass() != null)
				{
					IEnumerableUtility.Add(relicsByClass, relic.GetLinkedClass(), relic);
				}
				else if (relic.GetRarity() != CollectableRarity.Champion)
				{
					genericRelics.Add(relic);
				}
			}

			collectionDatas.Add(new CompendiumRelicCollection.Data
			{
				relics = genericRelics,
				sprite = genericRelicSprite,
				tooltipContent = LocalizationExtensions.Localize(genericBlessingsKey, null),
				columnCount = maxColumnCountGeneric
			});

			using (GenericPools.GetList(out List<ClassData> classDatas))
			{
				// Only classes accepted by IsClassShown are kept, in balance-data order.
				classDatas.AddRange(saveManager.GetBalanceData().GetClassDatas().Where(IsClassShown));

				foreach (ClassData classData in classDatas)
				{
					bool isLockedWithoutDlc = false;
					string tooltipBody = string.Empty;

					// If this class is filtered out, the dragon's hoard entry is never added.
					if (classData.GetID() == CLASS_ID_BEFORE_DH_RELICS)
					{
						collectionDatas.Add(new CompendiumRelicCollection.Data
						{
							relics = dragonsHoardRelics,
							sprite = dragonsHoardSprite,
							tooltipContent = LocalizationExtensions.Localize(dragonsHoardBlessingsKey, null),
							columnCount = maxColumnCountClan
						});
					}

					collectionDatas.Add(new CompendiumRelicCollection.Data
					{
						relics = IEnumerableUtility.GetValueOrDefault(relicsByClass, classData, null),
						sprite = classData.GetIconMedium(),
						tooltipContent = string.Format(LocalizationExtensions.Localize(clanBlessingsFormatKey, null), classData.GetTitle()),
						columnCount = maxColumnCountClan,
						isLockedWithoutDlc = isLockedWithoutDlc,
						tooltipBody = tooltipBody
					});
				}

				collectionDatas.Add(new CompendiumRelicCollection.Data
				{
					relics = storyEventRelics,
					sprite = storyEventSprite,
					tooltipContent = LocalizationExtensions.Localize(storyEventBlessingsKey, null),
					columnCount = maxColumnCountStoryEvent
				});

				collectionUIs = GameObjectUtil.PopulateViewList<CompendiumRelicCollection.Data, CompendiumRelicCollection>(this, collectionDatas, true, null);

				int total = 0;
				int discovered = 0;
				// Each view is set up before its counts are read and added to the totals.
				foreach (CompendiumRelicCollection collectionUI in collectionUIs)
				{
					collectionUI.SetUp(statusEffectManager, saveManager);
					total += collectionUI.NumRelicsTotal;
					discovered += collectionUI.NumRelicsDiscovered;
				}

				TextMeshProHelper.SetTextSafe(countLabel, string.Format(LocalizationExtensions.Localize(countFormatKey, null), discovered, total), true);
				// This guards against division by zero when no relics are listed. For example, 12
				// discovered of 48 gives a fill of 0.25.
				countFill.fillAmount = total > 0 ? (float)discovered / total : 0f;
			}
		}
	}

	public override void DiscoverAllCheat(MetagameSaveData saveData)
	{
		// This walks the entries built by the latest InitializeImpl. Before that runs, the list is
		// empty and nothing is marked.
		foreach (CompendiumRelicCollection.Data data in collectionDatas)
		{
			if (data.relics == null)
			{
				continue;
			}

			foreach (CollectableRelicData relic in data.relics)
			{
				saveData.MarkRelicDiscovered(relic);
			}
		}
	}

	private bool IsClassShown(ClassData classData)
	{
		if (classData == null)
		{
			return false;
		}

		bool isCrew = classData.IsCrew();
		bool isLaunchClan = classData.IsLaunchClan();
		bool crewUnlocked = saveManager.GetMetagameSave().IsFeatureUnlocked(MetagameSaveData.UnlockedFeature.Crew);
		bool dlcClanInstalled = classData.GetRequiredDlc() == DLC.Railforged && saveManager.IsDlcInstalled(DLC.Railforged);
		// A class is shown if it is a non-crew launch clan, if it is crew and the Crew feature is
		// unlocked, or if it requires Railforged and that DLC is installed. For example, a crew
		// class with Crew still locked stays hidden unless it passes the Railforged check.
		return (!isCrew & isLaunchClan || isCrew & crewUnlocked) | dlcClanInstalled;
	}
}
