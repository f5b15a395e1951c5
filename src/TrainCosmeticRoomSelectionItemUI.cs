/*
 * One entry in the room-cosmetic picker dialog. Set fills it from a RoomData and the save: it
 * shows the room sprite, name, lock overlay and unlock criteria, and greys the sprite when the
 * room is not unlocked. SetActivated switches the name's alternative colour, and it shows the
 * progression objective only for a locked entry. ApplyScreenInput turns a trigger, pointer enter
 * or pointer exit on the entry's button into one of three signals that carry this item, and the
 * owning dialog listens to all three.
 */
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class TrainCosmeticRoomSelectionItemUI : MonoBehaviour, IDataView<RoomData, SaveManager>
{
    public Signal<TrainCosmeticRoomSelectionItemUI> RoomSelectionItemSelectedSignal { get; } = new Signal<TrainCosmeticRoomSelectionItemUI>();
    public Signal<TrainCosmeticRoomSelectionItemUI> RoomSelectionItemHighlightedSignal { get; } = new Signal<TrainCosmeticRoomSelectionItemUI>();
    public Signal<TrainCosmeticRoomSelectionItemUI> RoomSelectionItemUnhighlightedSignal { get; } = new Signal<TrainCosmeticRoomSelectionItemUI>();

    [SerializeField]
    [AssertNotNull]
    private GameUISelectableButton button = null;
    [SerializeField]
    [AssertNotNull]
    private Image cosmeticSpriteImage = null;
    [SerializeField]
    [AssertNotNull]
    private TextMeshProUGUI cosmeticNameText = null;
    [SerializeField]
    [AssertNotNull]
    private ColorSwapper cosmeticTextNameColorSwapper = null;
    [SerializeField]
    [AssertNotNull]
    private GameObject lockedRoot = null;
    [SerializeField]
    [AssertNotNull]
    private ProgressionObjectiveUI progressionObjectiveUI = null;

    [SerializeField]
    [AssertNotNull]
    private Material desaturatedMaterial = null;

    /// <summary>
    /// Null after Clear. The dialog checks it before reading the room's id or description.
    /// </summary>
    public RoomData RoomData
    {
        get;
        private set;
    }

    public IGameUIComponent GetDefaultGameSelectable()
    {
        return button;
    }

    public void Set(RoomData data, SaveManager saveManager, int index)
    {
        // Stored before anything else, because every later line reads the room through this
        // property.
        RoomData = data;
        gameObject.SetActive(true);

        bool roomDataUnlocked = saveManager.GetMetagameSave().HasUnlockedRoomCosmetic(RoomData.GetID());
        cosmeticSpriteImage.sprite = RoomData.GetRoomSprite();
        
        // Only the locked case assigns a material. For an unlocked room, the image's current
        // material is left as it is.
        if(!roomDataUnlocked)
        {
            cosmeticSpriteImage.material = this.desaturatedMaterial;
        }

        TextMeshProHelper.SetTextSafe(cosmeticNameText, RoomData.GetName(), true);
        // The overlay's active state records the lock result, and SetActivated reads it back
        // later.
        lockedRoot.SetActive(!roomDataUnlocked);

        progressionObjectiveUI.Set(RoomData.GetUnlockCriteria(), saveManager);
        // The objective starts hidden. SetActivated shows it only while this item is highlighted
        // and locked.
        progressionObjectiveUI.gameObject.SetActive(false);
    }

    public void Clear()
    {
        gameObject.SetActive(false);
        // Hides the item and drops its room, so any handler that still holds it reads a null
        // RoomData.
        RoomData = null;
    }

    public void SetActivated(bool activated)
    {
        // lockedRoot was set from the unlock check in Set, so it also serves as the lock flag
        // here. An unlocked room never shows its objective, even when activated.
        var showProgressObjective = activated && lockedRoot.activeSelf;

        cosmeticTextNameColorSwapper.SetAlternativeColor(activated);

        progressionObjectiveUI.gameObject.SetActive(showProgressObjective);
    }

    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        // The trigger check runs first, so a trigger is reported as a selection. Pointer enter and
        // exit count only when they hit this item's own button. Returning true stops the dialog's
        // loop over the other items.
        if (button.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            RoomSelectionItemSelectedSignal.Dispatch(this);
            return true;
        }
        else if(button.IsGameUIComponent(triggeredUI) &&
                triggeredMappingID == InputManager.Controls.PointerEnter)
        {
            RoomSelectionItemHighlightedSignal.Dispatch(this);
            return true;
        }
        else if(button.IsGameUIComponent(triggeredUI) &&
                triggeredMappingID == InputManager.Controls.PointerExit)
        {
            RoomSelectionItemUnhighlightedSignal.Dispatch(this);
            return true;
        }

        return false;
    }
}
