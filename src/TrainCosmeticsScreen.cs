/*
 * Screen for choosing the room cosmetic shown in each of three train slots, indexed 2 for top, 1
 * for middle and 0 for bottom. Initialize waits until a SaveManager has been injected, then loads
 * the equipped room for each slot into its TrainCosmeticsSelectionUI. Triggering a slot's edit
 * button opens the shared room dialog for that index and disables that button. The dialog's
 * RoomSelectedSignal returns control to HandleRoomSelection, which saves and shows a chosen room,
 * re-enables the button and, outside mouse mode, refocuses it. Hovering a slot shows its room
 * description, and the back button or a close input returns to the main menu.
 */
using LansaLix;
using LansaLix.Logging;
using TMPro;
using UnityEngine;

public sealed class TrainCosmeticsScreen : UIScreen
{
    [Header("Data")]
    [SerializeField]
    [AssertNotNull]
    private AllGameData allGameData = null;

    [Header("Navigation Group")]
    [SerializeField]
    [AssertNotNull]
    private TrainCosmeticsSelectionUI topRoomSelectionUI = null;
    [SerializeField]
    [AssertNotNull]
    private TrainCosmeticsSelectionUI midRoomSelectionUI = null;
    [SerializeField]
    [AssertNotNull]
    private TrainCosmeticsSelectionUI btmRoomSelectionUI = null;
    [SerializeField]
    [AssertNotNull]
    private TrainCosmeticsSelectionUI selectedSelectionUI = null;
    
    [Header("Dialogs")]
    [SerializeField]
    [AssertNotNull]
    private TrainCosmeticRoomSelectionUI roomSelectionDialog = null;

    [Header("Buttons")]
    [SerializeField]
    [AssertNotNull]
    private GameUISelectableButton backButton = null;

    [Header("Messges")]
    [SerializeField]
    [AssertNotNull]
    private TextMeshProUGUI contextMessageText = null;

    [Header("Localization Keys")]
    [SerializeField]
    [LocalizedTextKey]
    private string topRoomCosmeticTypeKey = string.Empty;
    [SerializeField]
    [LocalizedTextKey]
    private string midRoomCosmeticTypeKey = string.Empty;
    [SerializeField]
    [LocalizedTextKey]
    private string btmRoomCosmeticTypeKey = string.Empty;

    private SaveManager saveManager;
    /// <summary>
    /// Rooms currently shown in the top, middle and bottom slots, kept so that hovering can show a
    /// description without asking the save again.
    /// </summary>
    private RoomData topRoomData;
    private RoomData midRoomData;
    private RoomData btmRoomData;
    /// <summary>
    /// Blocks reopening the dialog while it is up. It is cleared only when the dialog reports back
    /// through RoomSelectedSignal.
    /// </summary>
    private bool isRoomSelectionDialogOpen;
    public override ScreenName GetScreenName()
    {
        return ScreenName.TrainCosmetics;
    }

    public override Hud.State GetHudState()
    {
        return Hud.State.Hidden;
    }

    protected override void Start()
    {
        base.Start();

        // The index passed here returns as the dialog's RoomIndex. HandleRoomSelection matches it
        // against the same 2, 1, 0 numbering used with GetCurrentRoomData.
        topRoomSelectionUI.EditCosmeticButtonTriggeredSignal.AddListener((_) => { OpenRoomSelectionDialog(topRoomSelectionUI, 2); });
        midRoomSelectionUI.EditCosmeticButtonTriggeredSignal.AddListener((_) => { OpenRoomSelectionDialog(midRoomSelectionUI, 1); });
        btmRoomSelectionUI.EditCosmeticButtonTriggeredSignal.AddListener((_) => { OpenRoomSelectionDialog(btmRoomSelectionUI, 0); });

        topRoomSelectionUI.EditCosmeticButtonSelectedSignal.AddListener(HandleCosmeticButtonHighlighted);
        midRoomSelectionUI.EditCosmeticButtonSelectedSignal.AddListener(HandleCosmeticButtonHighlighted);
        btmRoomSelectionUI.EditCosmeticButtonSelectedSignal.AddListener(HandleCosmeticButtonHighlighted);
        
        // Every dialog close, picked or dismissed, goes through HandleRoomSelection.
        roomSelectionDialog.RoomSelectedSignal.AddListener(HandleRoomSelection);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        
        // RemoveAllListeners is used because the lambdas added in Start have no stored reference
        // to remove them by.
        topRoomSelectionUI.EditCosmeticButtonTriggeredSignal.RemoveAllListeners();
        midRoomSelectionUI.EditCosmeticButtonTriggeredSignal.RemoveAllListeners();
        btmRoomSelectionUI.EditCosmeticButtonTriggeredSignal.RemoveAllListeners();

        topRoomSelectionUI.EditCosmeticButtonSelectedSignal.RemoveListener(HandleCosmeticButtonHighlighted);
        midRoomSelectionUI.EditCosmeticButtonSelectedSignal.RemoveListener(HandleCosmeticButtonHighlighted);
        btmRoomSelectionUI.EditCosmeticButtonSelectedSignal.RemoveListener(HandleCosmeticButtonHighlighted);
        
        roomSelectionDialog.RoomSelectedSignal.RemoveListener(HandleRoomSelection);
    }

    protected override bool CanInitialize()
    {
        // Initialization waits until NewProviderAvailable has mapped a SaveManager.
        return base.CanInitialize() && saveManager != null;
    }

    protected override void Initialize()
    {
        Log.Info(LogGroups.Gameflow, "Entered Train Cosmetics Screen");
        base.Initialize();

        // Either early return leaves the slots unfilled and the message text unchanged.
        if(saveManager == null)
        {
            Log.Error(LogGroups.Gameflow, "Save manager should not be null");
            return;
        }

        if(screenManager == null)
        {
            Log.Error(LogGroups.Gameflow, "Screen manager should not be null");
            return;
        }

        topRoomData = this.saveManager.GetCurrentRoomData(2);
        midRoomData = this.saveManager.GetCurrentRoomData(1);
        btmRoomData = this.saveManager.GetCurrentRoomData(0);

        // The top slot is the default focus on entry. After an edit, GetDefaultGameUISelectable
        // returns whichever slot was last opened.
        this.selectedSelectionUI = this.topRoomSelectionUI;

        topRoomSelectionUI.Initialize(topRoomData, saveManager, topRoomCosmeticTypeKey, true);
        midRoomSelectionUI.Initialize(midRoomData, saveManager, midRoomCosmeticTypeKey, true);
        btmRoomSelectionUI.Initialize(btmRoomData, saveManager, btmRoomCosmeticTypeKey, true);

        // The top room's description is shown first, which matches the default focus.
        TextMeshProHelper.SetTextSafe(contextMessageText, topRoomData.GetDescription(), true);
    }

    public override IGameUIComponent GetDefaultGameUISelectable()
    {
        return this.selectedSelectionUI.GetDefaultGameSelectable();
    }

    public override void NewProviderAvailable(IProvider newProvider)
    {
        base.NewProviderAvailable(newProvider);
        // Providers arriving here are how saveManager gets set, and CanInitialize waits on that.
        DepInjector.MapProvider(newProvider, ref this.saveManager);
        DepInjector.MapProvider(newProvider, ref this.allGameData);
    }

    public override void ProviderRemoved(IProvider removeProvider)
    {
        base.ProviderRemoved(removeProvider);
        DepInjector.UnmapProvider(removeProvider, ref this.saveManager);
        DepInjector.UnmapProvider(removeProvider, ref this.allGameData);
    }

    private void OpenRoomSelectionDialog(TrainCosmeticsSelectionUI cosmeticsSelectionUI, int roomIndex)
    {
        // While the dialog is open, further edit triggers do nothing. Without a save manager, the
        // dialog never opens.
        if(saveManager == null || isRoomSelectionDialogOpen)
        {
            return;
        }

        isRoomSelectionDialogOpen = true;

        this.selectedSelectionUI = cosmeticsSelectionUI;
        // The slot's edit button is non-interactable while the dialog is open, and
        // HandleRoomSelection turns it back on.
        this.selectedSelectionUI.EditCosmeticButton.interactable = false;
        roomSelectionDialog.Open(saveManager, roomIndex);
    }

    private void HandleRoomSelection()
    {
        // Cleared first, so the dialog can be opened again even if the save manager has since been
        // removed.
        isRoomSelectionDialogOpen = false;

        if(saveManager == null)
        {
            return;
        }

        RoomData selectedRoomData = roomSelectionDialog.SelectedRoomData;
        int roomIndex = roomSelectionDialog.RoomIndex;
        
        // Null means the dialog was dismissed: nothing is saved and the slot keeps its room.
        // Otherwise the branch for the index updates the stored room, the slot view, the
        // description and the equipped cosmetic in the metagame save. For example, RoomIndex 1
        // replaces midRoomData and equips the new id for slot 1.
        if(selectedRoomData != null)
        {
            if(roomIndex == 2)
            {
                topRoomData = selectedRoomData;
                topRoomSelectionUI.Initialize(selectedRoomData, saveManager, topRoomCosmeticTypeKey, true);
                TextMeshProHelper.SetTextSafe(contextMessageText, selectedRoomData.GetDescription(), true);
                saveManager.GetMetagameSave().SetEquippedGlobalRoomCosmetic(roomIndex, selectedRoomData.GetID());
            }
            else if (roomIndex == 1)
            {
                midRoomData = selectedRoomData;
                midRoomSelectionUI.Initialize(selectedRoomData, saveManager, midRoomCosmeticTypeKey, true);
                TextMeshProHelper.SetTextSafe(contextMessageText, selectedRoomData.GetDescription(), true);
                saveManager.GetMetagameSave().SetEquippedGlobalRoomCosmetic(roomIndex, selectedRoomData.GetID());
            }
            else if (roomIndex == 0)
            {
                btmRoomData = selectedRoomData;
                btmRoomSelectionUI.Initialize(selectedRoomData, saveManager, btmRoomCosmeticTypeKey, true);
                TextMeshProHelper.SetTextSafe(contextMessageText, selectedRoomData.GetDescription(), true);
                saveManager.GetMetagameSave().SetEquippedGlobalRoomCosmetic(roomIndex, selectedRoomData.GetID());
            }
        }

        // Runs for both a pick and a dismissal, so the button disabled in OpenRoomSelectionDialog
        // is always re-enabled here.
        if(selectedSelectionUI != null)
        {
            selectedSelectionUI.EditCosmeticButton.interactable = true;
            // In mouse mode, focus is left where the pointer put it. Other modes refocus the slot
            // that opened the dialog, after two frames.
            if(InputManager.Inst.currentInputDeviceMode != InputDeviceType.Mouse)
            {
                StartCoroutine(SelectLastSelectedButton(selectedSelectionUI));
            }
        }
    }

    /// <summary>
    /// Tells which slot was hovered by comparing edit buttons, then shows that slot's stored
    /// description. A slot whose stored room is null leaves the message unchanged.
    /// </summary>
    private void HandleCosmeticButtonHighlighted(TrainCosmeticsSelectionUI cosmeticsSelection)
    {
        if(saveManager == null)
        {
            return;
        }

        if(cosmeticsSelection != null)
        {
            if(cosmeticsSelection.EditCosmeticButton == topRoomSelectionUI.EditCosmeticButton)
            {
                if(topRoomData != null)
                {
                    TextMeshProHelper.SetTextSafe(contextMessageText, topRoomData.GetDescription(), true);
                }
            }
            else if (cosmeticsSelection.EditCosmeticButton == midRoomSelectionUI.EditCosmeticButton)
            {
                if(midRoomData != null)
                {
                    TextMeshProHelper.SetTextSafe(contextMessageText, midRoomData.GetDescription(), true);
                }
            }
            else if (cosmeticsSelection.EditCosmeticButton == btmRoomSelectionUI.EditCosmeticButton)
            {
                if(btmRoomData != null)
                {
                    TextMeshProHelper.SetTextSafe(contextMessageText, btmRoomData.GetDescription(), true);
                }
            }
        }
    }
    
    private System.Collections.IEnumerator SelectLastSelectedButton(TrainCosmeticsSelectionUI selectionUI)
    {
        yield return null; // must wait one frame for UI to set itself visible.
        yield return null; // must wait again if this is the only selectable that gets added/removed, because we must wait for the selectable group itself to be added to InputManager's queue after being cleared.
        // Unlike the dialog's first-item selection, this call passes false as its last argument.
        InputManager.Inst.SelectGameUIComponent(selectionUI.GetDefaultGameSelectable(), true, false);
    }
    
    /// <summary>
    /// Slot buttons are checked before the dialog. While the dialog is open, a slot button that
    /// still triggers does not open it again, and the dialog consumes all other input.
    /// </summary>
    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if(topRoomSelectionUI.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID) ||
           midRoomSelectionUI.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID) ||
           btmRoomSelectionUI.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
        {
            return true;
        }

        if(roomSelectionDialog.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
        {
            return true;
        }

        // The back button and a close input run the same steps: cancel sound, a music mute on
        // platforms that support that feature, then a return to the main menu.
        if (backButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            soundManager.PlaySfx("UI_Cancel");

            if(AppManager.PlatformServices.SupportsFeature(PlatformFeature.MuteMusicOnTransitions))
            {
                this.soundManager.TransitionToSnapshot("Mute", float.MinValue);
            }

            screenManager.ReturnToMainMenu();
            return true;
        }
        else if(InputHelper.IsCloseInput(triggeredMappingID))
        {
            soundManager.PlaySfx("UI_Cancel");

            if (AppManager.PlatformServices.SupportsFeature(PlatformFeature.MuteMusicOnTransitions))
            {
                this.soundManager.TransitionToSnapshot("Mute", float.MinValue);
            }

            screenManager.ReturnToMainMenu();
            return true;
        }

        return false;
    }
}
