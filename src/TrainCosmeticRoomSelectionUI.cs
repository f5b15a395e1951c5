/*
 * Dialog listing every room cosmetic whose required DLC is installed, opened for one room slot
 * given by index. Open fills the layout group with item views and subscribes to each item's three
 * signals. After two frames it focuses the first item if the input mode uses navigation.
 * Highlighting an item shows its description and activates only that item. Selecting an unlocked
 * item records it in SelectedRoomData and closes the dialog. Close unsubscribes from the items and
 * dispatches RoomSelectedSignal, so the listener sees the chosen room, or null if the dialog was
 * dismissed.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class TrainCosmeticRoomSelectionUI : MonoBehaviour
{
    public Signal RoomSelectedSignal { get; } = new Signal();
    public RoomData SelectedRoomData { get; private set; }
    /// <summary>
    /// -1 until Open sets it. It is handed back unchanged to whoever listens to RoomSelectedSignal.
    /// </summary>
    public int RoomIndex { get; private set; } = -1;

    [SerializeField]
    private ScreenDialog dialog = null;
    [SerializeField]
    private LayoutGroup roomLayoutGroup = null;

    [SerializeField]
    [AssertNotNull]
    private TrainRoomCosmeticsSortData trainRoomCosmeticsSortData = null;

    [Header("Messges")]
    [SerializeField]
    [AssertNotNull]
    private TextMeshProUGUI contextMessageText = null;

    /// <summary>
    /// Replaced on each Open by the populated view list. Close unsubscribes from exactly this list,
    /// so the subscribe and unsubscribe loops stay paired.
    /// </summary>
    private List<TrainCosmeticRoomSelectionItemUI> trainCosmeticsRoomSelectionItems = new List<TrainCosmeticRoomSelectionItemUI>();
    private SaveManager saveManager;

    public void Open(SaveManager setSaveManager, int setRoomIndex)
    {
        dialog.SetActive(true, this.gameObject);
        // Cleared so that a dismissal without a pick reports null through RoomSelectedSignal.
        SelectedRoomData = null;

        saveManager = setSaveManager;
        RoomIndex = setRoomIndex;

        // A cosmetic is listed only when the save manager reports its required DLC as installed.
        List<RoomData> validCosmetics = trainRoomCosmeticsSortData.TrainRoomCosmeticDatas.Where(roomData => saveManager.IsDlcInstalled(roomData.GetRequiredDLC())).ToList();

        trainCosmeticsRoomSelectionItems = GameObjectUtil.PopulateViewList<RoomData, TrainCosmeticRoomSelectionItemUI, SaveManager>(roomLayoutGroup, validCosmetics, saveManager);

        foreach (TrainCosmeticRoomSelectionItemUI cosmeticItemUI in trainCosmeticsRoomSelectionItems)
        {
            // Each Open adds these three listeners, and Close removes them from the same list.
            cosmeticItemUI.RoomSelectionItemSelectedSignal.AddListener(OnRoomSelectionItemSelected);
            cosmeticItemUI.RoomSelectionItemHighlightedSignal.AddListener(OnRoomSelectionItemHighlighted);
            cosmeticItemUI.RoomSelectionItemUnhighlightedSignal.AddListener(OnRoomSelectionItemUnhighlighted);
        }

        // Focus is deferred to a coroutine because the item views are not yet selectable in this
        // frame.
        StartCoroutine(this.SelectFirstButtonAfterOpen());
    }

    public void Close()
    {
        dialog.SetActive(false, this.gameObject);
        
        foreach (TrainCosmeticRoomSelectionItemUI cosmeticRoomItemUI in trainCosmeticsRoomSelectionItems)
        {
            cosmeticRoomItemUI.RoomSelectionItemSelectedSignal.RemoveListener(OnRoomSelectionItemSelected);
            cosmeticRoomItemUI.RoomSelectionItemHighlightedSignal.RemoveListener(OnRoomSelectionItemHighlighted);
            cosmeticRoomItemUI.RoomSelectionItemUnhighlightedSignal.RemoveListener(OnRoomSelectionItemUnhighlighted);
        }
        
        // Dispatched on both paths. After a pick, SelectedRoomData holds the room. After a
        // dismissal, it is still null from Open.
        RoomSelectedSignal.Dispatch();
        SoundManager.PlaySfxSignal.Dispatch("UI_Cancel");
    }

    private void OnRoomSelectionItemHighlighted(TrainCosmeticRoomSelectionItemUI roomSelectionItem)
    {
        // Stays empty if the highlighted item has been cleared, and an empty string blanks the
        // message text.
        string contextMessage = string.Empty;

        foreach (TrainCosmeticRoomSelectionItemUI itemUI in trainCosmeticsRoomSelectionItems)
        {
            if (itemUI == roomSelectionItem && roomSelectionItem.RoomData != null)
            {
                contextMessage = roomSelectionItem.RoomData.GetDescription();
            }

            // Every item is updated, so only the highlighted one is activated and any previously
            // highlighted one goes back to normal.
            itemUI.SetActivated(itemUI == roomSelectionItem);
        }

        TextMeshProHelper.SetTextSafe(contextMessageText, contextMessage, true);
    }

    private void OnRoomSelectionItemUnhighlighted(TrainCosmeticRoomSelectionItemUI roomSelectionItem)
    {
        // Ignores which item the pointer left: every item is deactivated and the message is
        // cleared.
        foreach (TrainCosmeticRoomSelectionItemUI itemUI in trainCosmeticsRoomSelectionItems)
        {
            itemUI.SetActivated(false);
        }
        
        TextMeshProHelper.SetTextSafe(contextMessageText, string.Empty, true);
    }

    private void OnRoomSelectionItemSelected(TrainCosmeticRoomSelectionItemUI roomSelectionItem)
    {
        if(saveManager != null && roomSelectionItem.RoomData != null)
        {
            bool roomDataUnlocked = saveManager.GetMetagameSave().HasUnlockedRoomCosmetic(roomSelectionItem.RoomData.GetID());

            // A locked room is ignored without feedback, and the dialog stays open.
            if(!roomDataUnlocked)
            {
                return;
            }

            // Set before Close, because Close dispatches the signal whose listener reads this
            // property.
            SelectedRoomData = roomSelectionItem.RoomData;
            Close();
        }
    }

    private IEnumerator SelectFirstButtonAfterOpen()
    {
        yield return null; // must wait one frame for UI to set itself visible.
        yield return null; // must wait again if this is the only selectable that gets added/removed, because we must wait for the selectable group itself to be added to InputManager's queue after being cleared.
        // Focus is moved only for navigation-driven input, and only when the parent screen, if
        // there is one, allows UI navigation.
        if (InputManager.Inst.currentInputModeUsesNavigation)
        {
            var screen = this.GetComponentInParent<UIScreen>();
            if (screen == null || screen.AllowUINavigation())
            {
                InputManager.Inst.SelectGameUIComponent(trainCosmeticsRoomSelectionItems[0].GetDefaultGameSelectable(), true, true);
            }
        }
    }

    /// <summary>
    /// Returns false only when the dialog object is inactive. While the dialog is open, it consumes
    /// every input.
    /// </summary>
    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if(!gameObject.activeSelf)
        {
            return false;
        }
        
        foreach (TrainCosmeticRoomSelectionItemUI itemUI in trainCosmeticsRoomSelectionItems)
        {
            if (itemUI.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
            {
                return true;
            }
        }
        
        // A click whose triggeredUI is null reached no UI component, so it dismisses the dialog
        // just like a close input.
        if(InputHelper.IsCloseInput(triggeredMappingID) || (triggeredUI == null && InputHelper.IsClickInput(triggeredMappingID, mapping)))
        {
            Close();
            return true;
        }
        
        // Any other input is swallowed, so the screen behind cannot react while the dialog is
        // open.
        return true;
    }
}
