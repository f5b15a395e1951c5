/*
 * Binds a map node's data and reward location to a map button. Set instantiates the node's icon
 * prefab and sets its tooltip. RefreshState works out from save state and branch context whether
 * the node can activate, is interactable and is navigable. TryTriggerNode records a replay entry
 * and hands off to the data. canActivate starts false and is set only by RefreshState, so a node
 * cannot trigger before a refresh. Champion upgrade nodes are blocked, with a tooltip and a
 * dialog, while the deck holds no champion card.
 */
using LansaLix;
using LansaLix.Logging;
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class MapNodeUI : MapNodeUIBase
{
    [SerializeField]
    private TooltipProviderComponent tooltipProvider;
    [SerializeField]
    private GameObject placeholderRoot;
    [SerializeField]
    private Transform overridePlacement;
    [SerializeField]
    private TooltipSide overrideTooltipSideWhenShowingAllTooltips = TooltipSide.Top;
    
    private MapNodeIcon icon;

    private MapNodeData data;
    private RewardState.Location location;
    private Camera mapCamera;

    private bool canActivate;
    private bool visited;

    public bool CanActivate => canActivate;
    public bool ActiveAndUnvisited => canActivate && !visited;
    public Transform OverridePlacement => overridePlacement;

    /// <summary>
    /// Unchosen and Unhighlighted stop activation in RefreshState. Highlighted and Shared force a
    /// persistent tooltip while branch choices are shown. The other values get no special handling
    /// here.
    /// </summary>
    public enum BranchState
    {
        NONE,
        Shared,
        Chosen,
        Unchosen,
        Highlighted,
        Unhighlighted,
        Available
    }

    public struct RefreshStateData
    {
        public SaveManager saveManager;
        public bool inActiveSection;
        public bool inFocusedSection;
        public MapScreen.BranchSelection highlightedBranch;
        public BranchState branchState;
        public bool showingBranchChoiceUI;
    }

    #region Setters

    public void Set(MapNodeData data, RewardState.Location location, Camera mapCamera, SaveManager saveManager)
    {
        // Null data hides and clears the node instead of binding it.
        if (data == null)
        {
            Clear();
        }
        else
        {
            gameObject.SetActive(true);
            this.data = data;
            this.location = location;
            this.mapCamera = mapCamera;
            
            if (icon?.gameObject)
            {
                Destroy(icon.gameObject);
            }

            if (data.GetMapIconPrefab() == null)
            {
                Log.Error(LogGroups.Gameplay, $"No map icon prefab for {data.GetTooltipTitle()}");
            }
            else
            {
                // The previous icon is destroyed in finally, so it goes even if creating or
                // placing the new one throws.
                MapNodeIcon oldIcon = icon;
                try
                {
                    icon = Instantiate(data.GetMapIconPrefab());
                    icon.transform.SetParent(transform);
                    icon.transform.localScale = Vector3.one;
                    icon.GetComponent<RectTransform>().anchoredPosition = Vector3.zero;
                    placeholderRoot.OrNull()?.SetActive(false);
                }
                finally
                {
                    if(oldIcon != null)
                    {
                        Destroy(oldIcon.gameObject);
                    }
                }
            }

            if (tooltipProvider)
            {
                tooltipProvider.SetTooltipLocalized(data.GetTooltipTitle(), data.GetTooltipBody(), TooltipDesigner.TooltipDesignType.Default, false);
            }

            SetHovered(false);
        }
    }

    public void Clear()
    {
        gameObject.SetActive(false);
        data = null;
        location = null;
    }

    #endregion

    #region Getters

    public MapNodeData GetData()
    {
        return data;
    }

    public string GetMapNodeDataName()
    {
        return data.name;
    }

    public RewardState.Location GetLocation()
    {
        return location;
    }

    public MapScreen.BranchSelection GetBranch()
    {
        // The location's branch is cast directly to the map screen's enum, so their numeric values
        // must line up; no location gives NoBranch.
        return location != null ? (MapScreen.BranchSelection)location.Branch : MapScreen.BranchSelection.NoBranch;
    }

    #endregion

    public void RefreshState(RefreshStateData stateData, SaveManager saveManager)
    {
        if (data == null)
        {
            gameObject.SetActive(false);
            return;
        }
        else
        {
            gameObject.SetActive(true);
        }

        bool canBeTriggered = data.CanBeTriggered(location, stateData.saveManager);

        // A node fits the branch state only inside the active section and off an unchosen branch.
        // Activation also needs the data's own trigger rule and a branch that is not
        // unhighlighted.
        bool fitsWithBranchingState = stateData.inActiveSection
                                      && stateData.branchState != BranchState.Unchosen;

        canActivate = canBeTriggered
                      && fitsWithBranchingState
                      && stateData.branchState != BranchState.Unhighlighted;
        
        visited = data.HasBeenVisited(location, stateData.saveManager);
        
        icon?.SetState(canActivate, visited);
        
        // Outside the active section the button is always interactable. Inside it, the node must
        // fit the branch state and be activatable.
        bool interactable = !stateData.inActiveSection || (fitsWithBranchingState && canActivate);

        SetButtonInteractable(interactable);
        
        // Inside the active section, navigation is also turned off while branch choices are shown,
        // even when the button is interactable.
        bool canNavigate = interactable && (!stateData.inActiveSection || !stateData.showingBranchChoiceUI);
        ToggleNavigation(canNavigate);

        tooltipProvider.SetTooltipSide(stateData.showingBranchChoiceUI ? overrideTooltipSideWhenShowingAllTooltips : TooltipSide.Right);
        
        if (stateData.showingBranchChoiceUI)
        {
            if (stateData.branchState == BranchState.Highlighted || stateData.branchState == BranchState.Shared)
            {
                UIElementTooltipManager.ForceTooltipSignal.Dispatch(tooltipProvider, UIElementTooltipManager.ForcedDuration.Persistent);
            }
        }

        if (tooltipProvider != null && data != null)
        {             
            // For a champion upgrade node with no champion in the deck, a missing-champion message
            // replaces the body.
            if(IsChampionUpgradeNode() && !HasChampion(saveManager))
            {
                tooltipProvider.SetTooltipLocalized(data.GetTooltipTitle(), "ScreenMap_ChampionUpgrade_ChampionMissing".Localize(), TooltipDesigner.TooltipDesignType.Default, false);
            }
            else
            {
                tooltipProvider.SetTooltipLocalized(data.GetTooltipTitle(), data.GetTooltipBody(), TooltipDesigner.TooltipDesignType.Default, false);
            }
        }
    }

    public void SetVisited()
    {
        visited = true;
        icon?.SetState(canActivate, visited);
    }

    public void SetTemporaryState(bool setEnabled, bool setVisited)
    {
        if (icon != null)
        {
            icon.SetState(setEnabled, setVisited);
        }
    }

    public bool TryTriggerNode(MapSection section, SaveManager saveManager, ScreenManager screenManager, ReplayManager replayManager, Action callback)
    {
        // Hover is cleared even when the trigger fails.
        SetHovered(false);

        if (data != null && canActivate)
        {
            // This path shows a one-button notice and returns false before anything is recorded or
            // triggered.
            if(IsChampionUpgradeNode() && !HasChampion(saveManager))
            {
                screenManager.ShowDialog(new Dialog.Data()
                {
                    content = "ScreenMap_ChampionUpgrade_ChampionMissing".Localize(),
                    button1Text = "DialogNotification_Button".Localize(),
                    defaultIsButton1 = true
                });
                return false;
            }

            Log.Info(LogGroups.Gameflow, "Triggered Map Node of type " + (data.name ?? data.GetType().ToString()));

            replayManager.RecordEntry(new ReplayEntryClickMapNode(section.GetMapNodeUILocation(this), data));

            // The node's viewport position is stored on the location before TriggerNode runs.
            location.CurrentViewportPoint = mapCamera.WorldToViewportPoint(gameObject.transform.position);
            data.TriggerNode(location, saveManager, screenManager, callback);

            return true;
        }

        return false;
    }

    public void SetFrozen(bool frozen, float duration = 0)
    {
        icon?.SetFrozen(frozen, duration);
    }

    public void SetHovered(bool hovered)
    {
        icon?.SetHovered(hovered);
    }
    
    public void DisableInteractionWithoutChangingState()
    {
        icon?.HideEnabledFX();
        SetButtonInteractable(false);
    }

    protected override void SetSelected(bool selected)
    {
        icon?.SetSelected(selected);
    }
    
    private bool IsChampionUpgradeNode()
    {
        if(data != null)
        {
            // The node counts only when it is reward node data with at least one champion upgrade
            // reward.
            if(data as RewardNodeData is RewardNodeData rewardNode)
            {
                foreach(RewardData reward in rewardNode.GetRewards())
                {
                    if(reward as ChampionUpgradeRewardData is ChampionUpgradeRewardData)
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    public bool IsMerchantNode()
    {
        return data != null && data as MerchantData is MerchantData;
    }

    private bool HasChampion(SaveManager saveManager)
    {
        // This is a linear scan for any champion card; an empty deck gives false.
        IReadOnlyList<CardState> deck = saveManager.GetDeckState();
        for (int i = 0, count = deck.Count; i < count; i++)
        {
            CardState card = deck[i];
            if(card.IsChampionCard())
            {
                return true;
            }
        }

        return false;
    }
}
