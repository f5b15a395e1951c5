/*
 * Drives one challenge tile on the challenge map, and the tile's state lives in which child images
 * are active rather than in separate fields. SetIsLocked and SetIsCompleted switch those images on
 * or off, and IsLocked and IsCompleted read the same active flags back. Pointer enter and exit
 * events reach ApplyScreenInput and set the hover flag. Update turns that flag into the hover
 * icon. In navigation input mode, a trigger on the tile's button dispatches
 * NavInputChallengeSelectedSignal with this node as its payload.
 */
using UnityEngine;
using UnityEngine.UI;

using LansaLix;
using System.Collections.Generic;

public sealed class ChallengeNode : MonoBehaviour
{
    [SerializeField] private GameUISelectableButton button;
    [SerializeField] private RectTransform rt;
    [SerializeField] private int indexX;
    [SerializeField] private int indexY;
    [SerializeField] private bool isAlwaysUnlocked = false;

    [SerializeField]
    [DoNotRecurseForUnitTest]
    [AllowEmptyCollectionForUnitTest]
    [NonReorderable]
    private List<ChallengeNode> nodesUnlockedByThisNode = new List<ChallengeNode>();

    [SerializeField]
    [DoNotRecurseForUnitTest]
    private List<ChallengeNode> additionalNodesUnlockedByThisNode = new List<ChallengeNode>();

    public int IndexX => indexX;
    public int IndexY => indexY;
    public bool IsAlwaysUnlocked => isAlwaysUnlocked;
    /// <summary>
    /// Lock state is read from whether lockedRoot is active, so it is only as current as the last
    /// SetIsLocked call.
    /// </summary>
    public bool IsLocked => lockedRoot.gameObject.activeSelf;
    /// <summary>
    /// Completion is read from whether completeIcon is active, which only SetIsCompleted changes
    /// here.
    /// </summary>
    public bool IsCompleted => completeIcon.gameObject.activeSelf;

    [SerializeField] private SpChallengeData challenge;
    [SerializeField, Space]
    private Image challengeIcon;
    [SerializeField]
    private Image lockedRoot;
    [SerializeField]
    private Image hoverIcon;
    [SerializeField]
    private Image completeBg;
    [SerializeField]
    private Image completeIcon;
    [SerializeField]
    private Image connectIconNorth;
    [SerializeField]
    private Image connectIconEast;
    [SerializeField]
    private Image connectIconSouth;
    [SerializeField]
    private Image connectIconWest;
    [SerializeField]
    private SelectionMarkerAnimation selectedAnimation;

    /// <summary>
    /// Dispatched from ApplyScreenInput only when navigation-mode input triggers this node's
    /// button; listeners receive the node itself.
    /// </summary>
    public Signal<ChallengeNode> NavInputChallengeSelectedSignal = new Signal<ChallengeNode>();

    public SpChallengeData Challenge => challenge;
    public IReadOnlyList<ChallengeNode> NodesUnlockedByThisNode => nodesUnlockedByThisNode;
    public IReadOnlyList<ChallengeNode> AdditionalNodesUnlockedByThisNode => additionalNodesUnlockedByThisNode;
    public Image ChallengeIcon => challengeIcon;
    public GameUISelectableButton Button => button;
	
    private bool isSelected;
    private bool isHovered;

    private void Awake()
    {
        // Disabling the component stops Update, so a node with no challenge data never shows its
        // hover icon; the sprite is only assigned when data exists.
        enabled = challenge != null;
        if (challenge != null)
        {
            challengeIcon.sprite = challenge.GetIcon();
        }
        // The selection marker starts hidden and appears only after SetSelected(true).
        selectedAnimation.gameObject.SetActive(false);
    }
    
    private void Update()
    {
        // This is re-evaluated every frame, so switching to navigation input hides the hover icon
        // even while the pointer is still over the tile.
        hoverIcon.gameObject.SetActive(isHovered && !InputManager.Inst.currentInputModeUsesNavigation);
    }

    public void SetSelected(bool setSelected)
    {
        isSelected = setSelected;
        RefreshSelectionDisplay();
    }

    public void SetIsLocked(bool isLocked)
    {
        lockedRoot.gameObject.SetActive(isLocked);
        // The locked overlay and the completion background are always opposite, so an unlocked
        // node shows the background whether or not completeIcon is on.
        completeBg.gameObject.SetActive(!isLocked);
    }

    public void SetIsCompleted(bool isCompleted)
    {
        completeIcon.gameObject.SetActive(isCompleted);
    }

    private void RefreshSelectionDisplay()
    {
        selectedAnimation.gameObject.SetActive(isSelected);
    }

    public bool IsHovered()
    {
        return isHovered;
    }

    public void SetHovered(bool setHovered)
    {
        isHovered = setHovered;
    }

    /// <summary>
    /// Returns true when the input is consumed. Pointer enter or exit on this node's own button
    /// only updates hover and returns true in any input mode.
    /// </summary>
    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (button.IsGameUIComponent(triggeredUI))
        {
            switch (triggeredMappingID)
            {
                case InputManager.Controls.PointerEnter:
                    isHovered = true;
                    return true;
                case InputManager.Controls.PointerExit:
                    isHovered = false;
                    return true;
            }
        }

        // Only navigation-mode triggers select the node here; a pointer-mode trigger falls through
        // and returns false.
        if (InputManager.Inst.currentInputModeUsesNavigation)
        {
            if (button.TryTrigger(mapping, triggeredUI, triggeredMappingID))
            {
                NavInputChallengeSelectedSignal.Dispatch(this);
                return true;    
            }
        }

        return false;
    }
}
