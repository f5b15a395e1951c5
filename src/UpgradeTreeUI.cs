/*
 * Shows one upgrade tree of a champion card: a title, a row of level nodes and a preview card. Set
 * builds a preview state for each upgrade level, applying that upgrade to a fresh state of the
 * base card. RefreshDiscovered then reads the save, rebuilds the level nodes and selects a level.
 * Hovering a node calls SetLevel, which shows the preview for that level only if the level counts
 * as discovered. Set must run before RefreshDiscovered, because both rely on the same upgrade
 * list.
 */
using System.Collections.Generic;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class UpgradeTreeUI : MonoBehaviour
{
    [SerializeField, AssertNotNull]
    TextMeshProUGUI titleLabel;

    [SerializeField, LocalizedTextKey]
    string undiscoveredTitleKey = string.Empty;

    [SerializeField, AssertNotNull]
    LayoutGroup upgradeLevelNodeRoot;

    [SerializeField, AssertNotNull]
    CardUI cardUI;

    readonly List<CardUpgradeData> upgradeDatas = new List<CardUpgradeData>();
    readonly List<CardUI.StateParams> upgradedCardStates = new List<CardUI.StateParams>();
    readonly List<bool> discoveryStatuses = new List<bool>();

    List<UpgradeLevelNode> levelNodes = new List<UpgradeLevelNode>();
    /// <summary>
    /// -1 means no level is selected and no preview card is shown.
    /// </summary>
    int currentLevel = -1;

    public IGameUIComponent GetDefaultGameUISelectable()
    {
        // Returns null when no node exists at currentLevel, for example before any level is
        // chosen.
        var levelNode = levelNodes.GetValueOrDefault(currentLevel);
        return levelNode != null ? levelNode.Button : null;
    }

    public void Set(CardUpgradeTreeData.UpgradeTree upgradeTree, CardData cardData, TooltipSide tooltipSide, SaveManager saveManager)
    {
        gameObject.SetActive(true);
        titleLabel.SetLocKey(upgradeTree.GetFirstUpgrade().GetUpgradeTitleKey());
        upgradedCardStates.Clear();
        upgradeDatas.Clear();
        upgradeDatas.AddRange(upgradeTree.GetCardUpgrades());
        foreach (var upgradeData in upgradeDatas)
        {
            var cardUpgradeState = new CardUpgradeState();
            cardUpgradeState.Setup(upgradeData, false, false);
            var cardState = new CardState();
            // Each level starts from a new base-card state, so it shows exactly one upgrade
            // applied, not several stacked together.
            cardState.Setup(cardData, null, true, false);
            cardState.ApplyPermanentUpgrade(cardUpgradeState, null);
            upgradedCardStates.Add
            (
                new CardUI.StateParams
                {
                    cardState = cardState,
                    uiState = CardUI.CardUIState.Screen,
                    saveManager = saveManager
                }
            );
        }

        cardUI.SetTooltipSide(tooltipSide);
    }

    /// <summary>
    /// Returns true if an upgrade at any level has been discovered. 
    /// </summary>
    public bool RefreshDiscovered(MetagameSaveData metagameSave)
    {
        discoveryStatuses.Clear();
        var discovered = false;
        var lowestUndiscovered = -1;
        // Walks from the top level down, so finding any discovered level marks it and every level
        // below it as discovered. For example, with three levels and only level 1 discovered: i=2
        // gives false, i=1 gives true with lowestUndiscovered=1, and i=0 stays true, so the
        // statuses are [true, true, false] and level 1 is selected.
        for (var i = upgradeDatas.Count - 1; i >= 0; i--)
        {
            var discoveredNow = metagameSave.HasDiscoveredChampionUpgrade(upgradeDatas[i]);
            discovered |= discoveredNow;
            discoveryStatuses.Insert(0, discovered);
            if (discovered)
            {
                // Because the walk goes downward, the first discovered index is the highest one,
                // and Max keeps it. The variable therefore ends as the highest level that counts
                // as discovered, or -1 if none does.
                lowestUndiscovered = Mathf.Max(lowestUndiscovered, i);
            }
        }

        levelNodes = GameObjectUtil.PopulateViewList<bool, UpgradeLevelNode>(upgradeLevelNodeRoot, discoveryStatuses);
        SetLevel(lowestUndiscovered);

        if (!discovered)
        {
            // Overrides the first upgrade's title set in Set, so an undiscovered tree does not
            // show its upgrade's name.
            titleLabel.SetLocKey(undiscoveredTitleKey);
        }

        return lowestUndiscovered > -1;
    }

    public void Clear()
    {
        gameObject.SetActive(false);
    }

    void SetLevel(int level)
    {
        currentLevel = level;
        for (var i = 0; i < levelNodes.Count; i++) {
            levelNodes[i].SetSelected(i == level);
        }
        // The card is shown only for an index within the built states that also counts as
        // discovered; otherwise it is hidden.
        var displayCard = upgradedCardStates.HasIndex(level) && discoveryStatuses.GetValueOrDefault(level);
        
        cardUI.SetCardVisibleAndInteractable(displayCard);
        if (displayCard)
            cardUI.ApplyStateToUI(upgradedCardStates[level]);

    }

    public bool ApplyScreenInput(IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (triggeredMappingID == InputManager.Controls.PointerEnter)
        {
            for (var i = 0; i < levelNodes.Count; i++)
            {
                if (levelNodes[i].WasTriggered(triggeredUI))
                {
                    SetLevel(i);
                    return true;
                }
            }
        }

        return false;
    }
}
