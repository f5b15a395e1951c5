/*
 * Shows a dialog listing every hoard loot level, with one selection item per reward node and a
 * text panel describing the focused level. Open stores the save manager and node list, derives the
 * player's level from the clamped hoard amount, fills the panel, builds the items and subscribes
 * to each item's focus signals. Focus moving onto an item switches the panel to that level, and
 * focus leaving snaps it back to the player's level. Close unsubscribes and dispatches
 * InfoDialogClosedSignal so the owning screen can restore its own controls.
 */
using TMPro;
using System;
using LansaLix;
using System.Linq;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public sealed class DragonsHoardInfoDialog : MonoBehaviour
{
    [SerializeField][AssertNotNull] private ScreenDialog  dialog;
    [SerializeField][AssertNotNull] private GameUISelectableButton closeButton;
    [SerializeField][AssertNotNull] private GameUISelectableButton scrimButton;
    [Header("Messages")]
    [SerializeField][AssertNotNull] private TextMeshProUGUI lootLevelAmount;

    [Header("Localization")]
    [SerializeField] [AssertNotNull] private TextMeshProUGUI currentLootLevelText;
    [SerializeField][LocalizedTextKey] private string   currentLootLevel = string.Empty;
    [SerializeField][AssertNotNull] private List<TextMeshProUGUI> lootLevelDescriptions        = new List<TextMeshProUGUI>();
    [SerializeField][AssertNotNull] private DragonsHoardRewardSelectionItem rewardSelectionItem;

    /// <summary>
    /// Items built by Open, in node order; an item's position in this list plus one is treated as
    /// the loot level it stands for.
    /// </summary>
    private List<DragonsHoardRewardSelectionItem> dragonsHoardRewardSelectionItems = new();
    private List<RewardNodeData> rewardNodeDataList = new();
    private SaveManager            saveManager;
    private int                    currentDragonsHoardAmount;
    /// <summary>
    /// Index of the level whose rewards the panel currently shows; it follows focus.
    /// </summary>
    private int                    currentlySelectedDragonsHoardIndex;
    /// <summary>
    /// Zero-based index of the player's own level, fixed at Open; focus falls back to it.
    /// </summary>
    private int currentDragonsHoardIndex;

    public GameUISelectableButton CloseButton => closeButton;
    public Signal                 InfoDialogClosedSignal { get; } = new();
    
    public void Open(List<RewardNodeData> rewardNodeData, SaveManager setSaveManager)
    {
        dialog.SetActive(true, gameObject);

        saveManager      = setSaveManager;
        rewardNodeDataList = rewardNodeData;

        foreach (RewardNodeData data in rewardNodeDataList)
        {
            // Every node gets the save manager before anything reads its rewards, including the
            // description panel filled a few lines below.
            data.SetSaveManager(saveManager);
        }

        currentDragonsHoardAmount = saveManager.GetDragonsHoardAmount();
        // Clamped so the header never exceeds the cap; for example, amount 7 with cap 5 shows 5.
        currentDragonsHoardAmount = Mathf.Clamp(currentDragonsHoardAmount, 0, saveManager.GetDragonsHoardCap());
        // Level 0 still maps to index 0 so the panel and focus have an item to use: amount 0 gives
        // index 0 and amount 3 gives index 2, while the header shows the amount itself.
        currentDragonsHoardIndex = Mathf.Max(currentDragonsHoardAmount - 1, 0);
        currentlySelectedDragonsHoardIndex = currentDragonsHoardIndex;
        TextMeshProHelper.SetTextSafe(currentLootLevelText, $"{currentLootLevel.Localize()} {currentDragonsHoardAmount}");
        SetSelectedLootLevel(currentDragonsHoardAmount.ToString());
        SetSelectedLootLevelDescriptions(currentlySelectedDragonsHoardIndex);
        
        // The items' order must match rewardNodeData for the index-based lookups in the focus
        // handler and the coroutine to line up.
        dragonsHoardRewardSelectionItems = GameObjectUtil.PopulateViewList<RewardNodeData, DragonsHoardRewardSelectionItem, SaveManager>(
            rewardSelectionItem.transform.parent, rewardNodeData, saveManager);
        foreach (DragonsHoardRewardSelectionItem item in dragonsHoardRewardSelectionItems)
        {
            item.RewardSelectionItemHighlightedOrSelectedSignal.AddListener(OnRewardSelectionItemHighlightedOrSelected);
            item.RewardSelectionNotHighlightedOrSelectedSignal.AddListener(OnRewardSelectionItemNotSelected);
        }

        StartCoroutine(SelectFirstButtonAfterOpen());
    }

    private void Close()
    {
        dialog.SetActive(false, gameObject);
        SoundManager.PlaySfxSignal.Dispatch("UI_Cancel");

        // Removes the listeners added in Open, so each Open and Close pair leaves the items with
        // no handler from this dialog.
        foreach (DragonsHoardRewardSelectionItem item in dragonsHoardRewardSelectionItems)
        {
            item.RewardSelectionItemHighlightedOrSelectedSignal.RemoveListener(
                OnRewardSelectionItemHighlightedOrSelected);
            item.RewardSelectionNotHighlightedOrSelectedSignal.RemoveListener(OnRewardSelectionItemNotSelected);
        }

        InfoDialogClosedSignal.Dispatch();
    }

    /// <summary>
    /// Finds the item by reference in the list. The matched item drives the level label and the
    /// panel, so the item at position 2 shows level 3. Every other item has its lock overlay
    /// recomputed against the cap, which undoes the hide an item applies to itself when it gains
    /// focus.
    /// </summary>
    public void OnRewardSelectionItemHighlightedOrSelected(DragonsHoardRewardSelectionItem selectionItem)
    {
        for (int i = 0; i < dragonsHoardRewardSelectionItems.Count; i++)
        {
            int amount = i + 1;
            if (dragonsHoardRewardSelectionItems[i] == selectionItem)
            {
                currentlySelectedDragonsHoardIndex = i;
                SetSelectedLootLevel(amount.ToString());
                SetSelectedLootLevelDescriptions(i);
            }
            else
            {
                if (saveManager != null)
                {
                    dragonsHoardRewardSelectionItems[i].LockedRoot.SetActive(amount > saveManager.GetDragonsHoardCap());
                }
            }
        }
    }

    public void OnRewardSelectionItemNotSelected(DragonsHoardRewardSelectionItem deselectedItem)
    {
        SetToCurrentDragonsHoardIndex();
    }

    /// <summary>
    /// Runs the focus handler as if the player's own level item were focused; the owning screen
    /// also calls this when the close button gains focus.
    /// </summary>
    public void SetToCurrentDragonsHoardIndex()
    {
        OnRewardSelectionItemHighlightedOrSelected(dragonsHoardRewardSelectionItems[currentDragonsHoardIndex]);
    }
    
    private void SetSelectedLootLevel(string lootAmount)
    {
        TextMeshProHelper.SetTextSafe(lootLevelAmount, lootAmount);
    }

    /// <summary>
    /// Fills the fixed pool of description fields with the node's reward titles in order, then
    /// hides and blanks the rest. With three fields and two rewards, fields 0 and 1 show titles and
    /// field 2 is hidden. index must be valid in rewardNodeDataList.
    /// </summary>
    private void SetSelectedLootLevelDescriptions(int index)
    {
        IReadOnlyList<RewardData> rewardData = rewardNodeDataList[index].GetRewards();
        for (int i = 0; i < lootLevelDescriptions.Count; i++)
        {
            if (i < rewardData.Count())
            {
                lootLevelDescriptions[i].gameObject.SetActive(true);
                    TextMeshProHelper.SetTextSafe(lootLevelDescriptions[i], rewardData.ElementAt(i).RewardTitle);
            }
            else
            {
                lootLevelDescriptions[i].gameObject.SetActive(false);
                TextMeshProHelper.SetTextSafe(lootLevelDescriptions[i], string.Empty);
            }
        }
    }
    
    private IEnumerator SelectFirstButtonAfterOpen()
    {
        // Waits two frames before selecting. Items created in Open run Start, where they subscribe
        // to their button's state signal, on a later frame, so selecting at once could change
        // state before anyone listens.
        yield return null;
        yield return null;

        if (InputManager.Inst.currentInputModeUsesNavigation)
        {
            UIScreen parentScreen = GetComponentInParent<UIScreen>();
            
            // When there is no parent screen, navigation is allowed.
            if (parentScreen == null || parentScreen.AllowUINavigation())
            {
                InputManager.Inst.SelectGameUIComponent(dragonsHoardRewardSelectionItems[currentDragonsHoardIndex].GetDefaultGameUISelectable());
            }
        }
    }

    public bool ApplyScreenInput(CoreInputControlMapping mapping,
        IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        // While hidden, the dialog claims nothing, so the owning screen handles the input.
        if (gameObject.activeSelf == false)
        {
            return false;
        }

        foreach (DragonsHoardRewardSelectionItem item in dragonsHoardRewardSelectionItems)
        {
            // Items get the first chance, but DragonsHoardRewardSelectionItem.ApplyScreenInput
            // returns false, so input always continues past this loop.
            if (item.ApplyScreenInput(triggeredUI, triggeredMappingID))
            {
                return true;
            }
        }

        if ( closeButton.TryTrigger(mapping, triggeredUI, triggeredMappingID)
        ||   scrimButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            Close();
            return true;
        }

        if (InputHelper.IsCloseInput(triggeredMappingID))
        {
            Close();
            return true;
        }
        // Any other input is consumed, so nothing behind the open dialog reacts to it.
        return true;
    }
}
