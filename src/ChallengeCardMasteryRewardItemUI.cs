/*
 * Shows one mastery frame reward either as a locked placeholder with its unlock objective or as an
 * unlocked frame preview, based on the metagame save. Set reads the save to decide the locked
 * state and then toggles lockedRoot against the frame preview. Pointer enter and exit over the
 * reward selectable raise ItemHighlightedSignal and show or hide the objective panel through
 * SetActivated. Clear hides the item and resets FrameType to None.
 */
using LansaLix;
using TMPro;
using UnityEngine;

public sealed class ChallengeCardMasteryRewardItemUI : MonoBehaviour, IDataView<MasteryFrameType, SaveManager>
{
    public MasteryFrameType FrameType { get; private set; }
    public Signal<ChallengeCardMasteryRewardItemUI> ItemHighlightedSignal { get; } = new Signal<ChallengeCardMasteryRewardItemUI>();

    [SerializeField] [AssertNotNull] private GameUISelectableWithNavigation rewardSelectable = null;
    public GameUISelectableWithNavigation RewardSelectable => rewardSelectable;
    [SerializeField] [AssertNotNull] private GameObject lockedRoot = null;

    [SerializeField] [AssertNotNull] private TextMeshProUGUI textLabel = null;
    [SerializeField] [AssertNotNull] private ProgressionObjectiveUI progressionObjectiveUI = null;
    [SerializeField] [AssertNotNull] private CardFramePreviewUI cardFrameUI;
    
    private IUnlockedMasteryCriteria unlockMasteryCriteria;
    public IUnlockedMasteryCriteria UnlockMasteryCriteria => unlockMasteryCriteria;

    private SaveManager saveManager;
    private bool locked;
    
    public void Set(MasteryFrameType frameType, SaveManager setSaveManager, int index)
    {
        gameObject.SetActive(true);
        FrameType = frameType;
        saveManager = setSaveManager;
        
        MetagameSaveData playerInstanceData = saveManager.GetMetagameSave();
        unlockMasteryCriteria = playerInstanceData.GetCriteriaForMasteryFrameType(frameType);
        // An item counts as locked only when the frame is not yet unlocked and criteria exist, so
        // a frame with no criteria shows as unlocked even if the save lacks it.
        locked = !playerInstanceData.HasUnlockedMasteryFrameType(frameType) && (unlockMasteryCriteria != null);
        
        lockedRoot.SetActive(locked);
        cardFrameUI.gameObject.SetActive(!locked);

        if (progressionObjectiveUI != null)
        {
            // The objective panel starts hidden on every Set and is revealed only by SetActivated
            // on hover.
            progressionObjectiveUI.gameObject.SetActive(false);
        }
        
        if (locked && (unlockMasteryCriteria != null))
        {
            foreach (MasterySpriteSelector spriteSelector in lockedRoot.GetComponentsInChildren<MasterySpriteSelector>())
            {
                // Each sprite selector under the locked root gets the monster card style, with
                // mastery false, for this frame type.
                spriteSelector.SetMastery(CardType.Monster, false, frameType );
            }
            
            if (progressionObjectiveUI != null)
            {
                // The objective is filled here but stays hidden until the item is hovered.
                progressionObjectiveUI.Set(unlockMasteryCriteria, saveManager);
            }
        }
        else
        {
            cardFrameUI.Set(frameType, hideIfNone: true);
        }
        
        // Moving each item to the end makes the items appear in the order Set is called on them.
        transform.SetAsLastSibling();
    }

    public void Clear()
    {
        gameObject.SetActive(false);
        FrameType = MasteryFrameType.None;     
    }

    public void SetActivated(bool activated)
    {
        // lockedRoot.activeSelf reflects the last Set call, so hovering an unlocked item keeps the
        // objective hidden.
        bool remoteViewActivated = activated && lockedRoot.activeSelf;
        progressionObjectiveUI.gameObject.SetActive(remoteViewActivated);
    }

    public bool ApplyScreenInput(IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if ((triggeredUI != null) && triggeredUI.IsGameUIComponent(rewardSelectable))
        {
            switch (triggeredMappingID)
            {
                case InputManager.Controls.PointerEnter:
                    ItemHighlightedSignal.Dispatch(this);
                    SetActivated(true);
                    // Returning true tells the caller this input was consumed.
                    SoundManager.PlaySfxSignal.Dispatch("UI_HighlightVeryLight");
                    return true;

                case InputManager.Controls.PointerExit:
                    SetActivated(false);
                    return true;
            } 
        }

        // Inputs from other components, and other controls on this one, are left for the caller.
        return false;
    }
}
