/*
 * Shows one selectable card-frame option for a mastery frame type, reading unlock state from the
 * metagame save. Set decides whether the option is locked and swaps between a locked placeholder
 * and a live frame preview. It also stores the save manager and unlock criteria that SetHovered
 * later reuses, so SetSelected and SetHovered expect Set to have run first.
 */
using LansaLix;
using UnityEngine;

public sealed class CardFrameOptionUI : MonoBehaviour, IDataView<MasteryFrameType, SaveManager>, IGameUISubComponent
{
    private const string CountFormatKey = "TextFormat_Divide";

    public MasteryFrameType FrameType { get; private set; }

    [SerializeField, AssertNotNull]
    GameUISelectableButton button;
    public GameUISelectableButton Button => button;

    [SerializeField, AssertNotNull]
    CardFramePreviewUI cardFrameUI;

    [SerializeField, AssertNotNull]
    GameObject selectionIndicator;

    [SerializeField, AssertNotNull]
    GameObject lockedRoot;

    [SerializeField]
    ProgressionObjectiveUI progressionObjectiveUI;

    IUnlockedMasteryCriteria unlockCriteria;
    SaveManager saveManager;
    bool locked;

    public void Set(MasteryFrameType frameType, SaveManager setSaveManager, int index)
    {
        gameObject.SetActive(true);

        FrameType = frameType;
        saveManager = setSaveManager;

        var metagameSave = saveManager.GetMetagameSave();

        unlockCriteria = metagameSave.GetCriteriaForMasteryFrameType(frameType);
        // A frame counts as locked only when it is not yet unlocked and has criteria; a frame
        // whose criteria lookup returns null is treated as unlocked even if the save has no record
        // of it.
        locked = metagameSave.HasUnlockedMasteryFrameType(frameType) == false && unlockCriteria != null;

        lockedRoot.SetActive(locked);
        cardFrameUI.gameObject.SetActive(!locked);
        button.SetState(locked ? GameUISelectableButton.State.Disabled : GameUISelectableButton.State.Default, false);

        if (progressionObjectiveUI != null)
        {
            // The objective panel starts hidden for every option and is revealed only by
            // SetHovered on a locked option.
            progressionObjectiveUI.gameObject.SetActive(false);
        }


        if (locked && unlockCriteria != null)
        {
            // The locked placeholder's MasterySpriteSelector children are pointed at this frame
            // type too, so the locked art matches the frame being earned.
            var masterySpriteSelectors = lockedRoot.GetComponentsInChildren<MasterySpriteSelector>();
            foreach (var msp in masterySpriteSelectors)
                msp.SetMastery(CardType.Monster, false, frameType);

            if (progressionObjectiveUI != null)
            {
                progressionObjectiveUI.Set(unlockCriteria, saveManager);
            }
        }
        else
        {
            cardFrameUI.Set(frameType, true);
        }
    }

    public void Clear()
    {
        gameObject.SetActive(false);

        FrameType = MasteryFrameType.None;
    }

    public void SetSelected(bool selected)
    {
        selectionIndicator.SetActive(selected);

        if (selected == true)
        {
            button.SetState(GameUISelectableButton.State.Activated);
        }
        else
        {
            button.SetState(locked ? GameUISelectableButton.State.Disabled : GameUISelectableButton.State.Default, false);

            // Turning interactable off and back on makes the Selectable refresh its visual
            // transition after the state change.
            button.interactable = false;
            button.interactable = true;
        }
    }

    public void SetHovered(bool hovered)
    {
        if (progressionObjectiveUI != null && unlockCriteria != null && saveManager != null)
        {
            progressionObjectiveUI.Set(unlockCriteria, saveManager);

            // Refreshing the objective on every hover keeps its progress current; re-parenting it
            // under this option and moving it last makes it draw above this option's other
            // children.
            progressionObjectiveUI.gameObject.SetActive(hovered && locked);
            progressionObjectiveUI.transform.SetParent(transform, false);
            progressionObjectiveUI.transform.SetAsLastSibling();
        }
    }
}
