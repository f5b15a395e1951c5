/*
 * Displays one hoard loot level in the info dialog: its level number, a marker if it is the
 * player's current level, a lock overlay if it exceeds the cap, and the rewards that level grants.
 * Set receives the node and its list index and builds the reward views. Start hooks the button's
 * state signal, and each state change is rebroadcast as a focused or unfocused signal for the
 * dialog to act on.
 */
using TMPro;
using LansaLix;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class DragonsHoardRewardSelectionItem : MonoBehaviour, IDataView<RewardNodeData, SaveManager>
{
    [SerializeField][AssertNotNull] private GameUISelectableButton selectableButton;
    [SerializeField][AssertNotNull] private LayoutGroup            rewardsContainer;
    [SerializeField][AssertNotNull] private TextMeshProUGUI        dragonsHoardLevel;
    [SerializeField][AssertNotNull] private GameObject currentLootLevelHighlight;
    [SerializeField][AssertNotNull] private GameObject lockedRoot;
    
    private SaveManager              saveManager;
    private int                      lootAmount;
    private List<GrantableRewardData> _tempGrantableRewards       = new List<GrantableRewardData>();
    private List<RewardState>         _dragonsHoardRewardStates   = new List<RewardState>();
    public RewardNodeData RewardNodeData { get; private set; }
    public GameObject LockedRoot => lockedRoot;
    private int RewardNodeDataIndex { get; set; }
    
    public Signal<DragonsHoardRewardSelectionItem> RewardSelectionItemHighlightedOrSelectedSignal { get; } = new();
    public Signal<DragonsHoardRewardSelectionItem> RewardSelectionNotHighlightedOrSelectedSignal { get; } = new();
    
    public IGameUIComponent GetDefaultGameUISelectable()
    {
        return selectableButton;
    }
    
    public void Set(RewardNodeData setData, SaveManager setSaveManager, int index)
    {
        RewardNodeData = setData;
        saveManager = setSaveManager;
        RewardNodeDataIndex = index;
        // Levels count from one, so the item at index 0 shows level 1.
        lootAmount = index + 1;
        TextMeshProHelper.SetTextSafe(dragonsHoardLevel, lootAmount.ToString());

        int currentLootLevel = setSaveManager.GetDragonsHoardAmount();
        // Clamped the same way the dialog clamps it; an amount of 0 highlights no item because
        // every level is at least 1.
        currentLootLevel = Mathf.Clamp(currentLootLevel, 0, setSaveManager.GetDragonsHoardCap());
        currentLootLevelHighlight.SetActive(lootAmount == currentLootLevel);
        // With cap 4, the item at index 4 shows level 5 and is locked.
        lockedRoot.SetActive(lootAmount > setSaveManager.GetDragonsHoardCap());
        
        rewardsContainer.gameObject.SetActive(true);
        // Reward states are rebuilt into a reused list before the reward views are populated from
        // it.
        GatherRewardStates(setData, _dragonsHoardRewardStates);
        GameObjectUtil.PopulateViewList<RewardState, RewardItemUI>(rewardsContainer, _dragonsHoardRewardStates, canCreate: true);
        gameObject.SetActive(true);
    }

    public void Clear()
    {
        // Hides the item and drops the node; the other fields keep their last values until the
        // next Set.
        gameObject.SetActive(false);
        RewardNodeData = null;
    }

    private void Start()
    {
        selectableButton.StateChangedSignal.AddListener(OnSelectableButtonStateChanged);
    }

    private void OnDestroy()
    {
        selectableButton.StateChangedSignal.RemoveListener(OnSelectableButtonStateChanged);
    }

    private void OnSelectableButtonStateChanged()
    {
        if (selectableButton.IsCurrentlySelected() || selectableButton.IsCurrentlyHighlighted())
        {
            RewardSelectionItemHighlightedOrSelectedSignal.Dispatch(this);
            // The lock stays hidden while the item is focused; the dialog restores it on the other
            // items when focus moves.
            lockedRoot.SetActive(false);
        }
        else
        {
            RewardSelectionNotHighlightedOrSelectedSignal.Dispatch(this);
        }
    }

    /// <summary>
    /// Clears toList, expands each reward of the node into its grantable rewards through the reused
    /// temp list, and wraps each one in a RewardState bound to the save manager.
    /// </summary>
    private void GatherRewardStates(RewardNodeData nodeData, List<RewardState> toList)
    {
        toList.Clear();
        foreach (RewardData rewardData in nodeData.GetRewards())
        {
            _tempGrantableRewards.Clear();

            rewardData.GatherGrantableRewards (
                _tempGrantableRewards,
                saveManager,    
                new PregeneratedRewardID ( nodeData, 0, 0, -1 )
            );

            foreach (GrantableRewardData grantableRewardData in _tempGrantableRewards)
            {
                toList.Add( new RewardState (
                    grantableRewardData,
                    saveManager) );
            }
        }
    }

    /// <summary>
    /// Never consumes input, which leaves it to the dialog.
    /// </summary>
    public bool ApplyScreenInput(IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        return false;
    }
}
