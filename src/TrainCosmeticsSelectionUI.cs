/*
 * Row view for one cosmetic slot, filled by either Initialize overload with a localized header key
 * plus a name and icon from a TrainData or a RoomData. While editable, ApplyScreenInput reports a
 * trigger of its edit button through EditCosmeticButtonTriggeredSignal and a pointer enter through
 * EditCosmeticButtonSelectedSignal. Both signals carry this view, so one listener can serve
 * several rows. A non-editable view ignores all input.
 */
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TrainCosmeticsSelectionUI : NavigationGroup
{
    public Signal<TrainCosmeticsSelectionUI> EditCosmeticButtonTriggeredSignal { get; } = new Signal<TrainCosmeticsSelectionUI>();
    public Signal<TrainCosmeticsSelectionUI> EditCosmeticButtonSelectedSignal { get; } = new Signal<TrainCosmeticsSelectionUI>();
    
    public TextMeshProUGUI CosmeticName
    {
        get
        {
            return this.cosmeticName;
        }
    }

    public TextMeshProUGUI HeaderText
    {
        get
        {
            return this.headerText;
        }
    }

    public GameUISelectableButton EditCosmeticButton
    {
        get
        {
            return this.editCosmeticButton;
        }
    }

    [Header("UI Elements")]
    [SerializeField]
    [AssertNotNull]
    private TextMeshProUGUI cosmeticName = null;
    [SerializeField]
    [AssertNotNull]
    private TextMeshProUGUI headerText = null;
    [SerializeField]
    [AssertNotNull]
    private Image cosmeticIcon = null;
    [SerializeField]
    [AssertNotNull]
    private GameObject warningIndicator = null;
    [SerializeField]
    [AssertNotNull]
    private GameUISelectableButton editCosmeticButton = null;
    
    /// <summary>
    /// Gates every input in ApplyScreenInput. Whichever Initialize overload ran last sets it.
    /// </summary>
    private bool editable;

    /// <summary>
    /// Each overload sets only its own field. The other one keeps whatever value it had before.
    /// </summary>
    private TrainData trainData;
    private RoomData roomData;

    public void Initialize(TrainData trainData, SaveManager saveManager, string typeKey, bool editable)
    {
        this.editable = editable;
        this.trainData = trainData;

        TextMeshProHelper.SetLocKey(headerText, typeKey);
        TextMeshProHelper.SetTextSafe(cosmeticName, this.trainData.GetName(), true);
        cosmeticIcon.sprite = this.trainData.GetTrainSelectionIcon();
        // Both overloads hide the warning indicator, so nothing shown here turns it on.
        warningIndicator.SetActive(false);
    }

    public void Initialize(RoomData roomData, SaveManager saveManager, string typeKey, bool editable)
    {
        this.editable = editable;
        this.roomData = roomData;

        TextMeshProHelper.SetLocKey(headerText, typeKey);
        TextMeshProHelper.SetTextSafe(cosmeticName, this.roomData.GetName(), true);
        // The icon comes from the room's selection icon, not from the room sprite that the picker
        // entries show.
        cosmeticIcon.sprite = this.roomData.GetRoomSelectionIcon();
        warningIndicator.SetActive(false);
    }

    public IGameUIComponent GetDefaultGameSelectable()
    {
        return editCosmeticButton;
    }

    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        // A non-editable row consumes nothing, so the input falls through to the next handler.
        if(!editable)
        {
            return false;
        }
        
        if(editCosmeticButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            EditCosmeticButtonTriggeredSignal.Dispatch(this);
            return true;
        }
        else if(editCosmeticButton.IsGameUIComponent(triggeredUI))
        {
            if(triggeredMappingID == InputManager.Controls.PointerEnter)
            {
                EditCosmeticButtonSelectedSignal.Dispatch(this);
                return true;
            }
            else if(triggeredMappingID == InputManager.Controls.PointerExit)
            {
                return true;
            }
        }

        return false;
    }
}
