/*
 * Shows one group of relics in a grid and counts how many the player has discovered. Set lays out
 * the grid, sorts the relics and fills one CompendiumRelicUI per relic, then sets the icon,
 * divider and tooltip. SetUp must follow Set, because it walks the relicUIs list that Set builds.
 * SetUp marks each relic UI locked or undiscovered from the save and refreshes NumRelicsTotal and
 * NumRelicsDiscovered.
 */
using LansaLix;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class CompendiumRelicCollection : MonoBehaviour, IDataView<CompendiumRelicCollection.Data>
{
    public struct Data
    {
        public List<CollectableRelicData> relics;
        public Sprite sprite;
        public string tooltipContent;
        public string tooltipBody;
        public int columnCount;
        public bool isLockedWithoutDlc;
    }

    [SerializeField] private GridLayoutGroup relicRoot;
    [SerializeField] private Image icon;
    [SerializeField] private TooltipProviderComponent tooltipProvider;
    [SerializeField] private GameObject topLine;

    private List<CompendiumRelicUI> relicUIs;

    public int NumRelicsTotal { get; private set; }
    public int NumRelicsDiscovered { get; private set; }

    public IGameUIComponent GetDefaultGameUISelectable()
    {
        return relicUIs.GetValueOrDefault(0)?.SelectableUI;
    }

    public void Set(Data data, int index)
    {
        gameObject.SetActive(true);
        relicRoot.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        relicRoot.constraintCount = data.columnCount;
        // Grid order follows the name from Cheat_GetNameEnglish, not the input order; a null relic
        // list stays null here.
        List<CollectableRelicData> relicsSortedByName = data.relics?.OrderBy(r => r.Cheat_GetNameEnglish()).ToList();
        relicUIs = GameObjectUtil.PopulateViewList<CollectableRelicData, CompendiumRelicUI>(relicRoot, relicsSortedByName);

        if (icon)
        {
            icon.sprite = data.sprite;
        }
        if (topLine)
        {
            // The divider is hidden for the first collection (index 0) and shown for every later
            // one.
            topLine.SetActive(index > 0);
        }

        if (tooltipProvider)
        {
            // The body text is passed only when the group is locked without DLC; otherwise the
            // body is null.
            if (data.isLockedWithoutDlc)
            {
                tooltipProvider.SetTooltipLocalized(data.tooltipContent, data.tooltipBody, TooltipDesigner.TooltipDesignType.Default);
            }
            else
            {
                tooltipProvider.SetTooltipLocalized(data.tooltipContent, null, TooltipDesigner.TooltipDesignType.Default);
            }
        }
    }

    public void Clear()
    {
        gameObject.SetActive(false);
    }

    public void SetUp(StatusEffectManager statusEffectManager, SaveManager saveManager)
    {
        // Counts are reset so repeated SetUp calls don't add up; UIs holding no relic are skipped
        // and left out of both counts.
        NumRelicsTotal = 0;
        NumRelicsDiscovered = 0;
        var balanceData = saveManager.GetAllGameData().GetBalanceData();
        foreach (CompendiumRelicUI relicUI in relicUIs)
        {
            if (relicUI.collectableRelicData == null)
            {
                continue;
            }

            relicUI.SetStatusEffectManager(statusEffectManager);
            CollectableRelicData collectableRelicData = relicUI.collectableRelicData;
            bool relicIsUnlocked = saveManager.IsItemUnlockedInMetagame(collectableRelicData);
            bool relicIsDiscovered = saveManager.GetMetagameSave().HasDiscoveredRelic(collectableRelicData);
            // A relic counts as discovered through a substitution that maps a discovered relic to
            // it. For example, if relic A was discovered and a substitution has RelicToSubstitute
            // A and RelicToSubstituteWith B, then B counts as discovered.
            if (!relicIsDiscovered)
            {
                foreach (var substitution in balanceData.GetCollectableRelicDataSubstitutions())
                {
                    if (substitution.RelicToSubstituteWith == collectableRelicData && saveManager.GetMetagameSave().HasDiscoveredRelic(substitution.RelicToSubstitute))
                    {
                        relicIsDiscovered = true;
                        break;
                    }
                }
            }
            // Both flags are inverted: locked means not unlocked in the metagame, and undiscovered
            // means still undiscovered after substitutions.
            relicUI.SetLocked(!relicIsUnlocked, !relicIsDiscovered);

            NumRelicsTotal += 1;
            if (relicIsDiscovered)
            {
                NumRelicsDiscovered += 1;
            }
        }
    }
}
